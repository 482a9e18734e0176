namespace BaseTemplate.Overlay;

/// <summary>Toast severity; picks the accent colour of the toast row.</summary>
public enum ToastKind
{
    Info,
    Success,
    Warn,
    Error,
}
