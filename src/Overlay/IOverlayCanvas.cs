namespace BaseTemplate.Overlay;

/// <summary>Horizontal anchor of drawn text: x is the left edge or the centre.</summary>
public enum TextAlign
{
    Left,
    Center,
}

/// <summary>A drawing surface for one overlay frame. Colours are 0xAARRGGBB.</summary>
public interface IOverlayCanvas
{
    int Width { get; }
    int Height { get; }

    void FillRect(int x, int y, int w, int h, uint argb);

    /// <summary>Draws the border inside x..x+w, y..y+h.</summary>
    void StrokeRect(int x, int y, int w, int h, uint argb, int thickness = 1);

    void Text(string text, float x, float y, float size, uint argb,
        TextAlign align = TextAlign.Left, bool outline = false, uint outlineArgb = 0xFF000000);
}
