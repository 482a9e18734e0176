namespace BaseTemplate.Overlay;

/// <summary>A place the overlay is shown: a layered window or a vendor overlay.</summary>
public interface IOverlaySink : IDisposable
{
    string Name { get; }
    bool IsAvailable { get; }
    /// <summary>The last failure message, empty after a success.</summary>
    string LastError { get; }
    int Width { get; }
    int Height { get; }

    void Start();
    void SetVisible(bool visible);
}
