/*
 * Tests for the icon rasterizer and the SVG path reader. Sprite writes markup to a temporary SVG
 * file and loads it. Alpha renders one icon at 24 pixels in white and reads back a pixel's alpha.
 * Points returns a parsed path's points, so path cases can check exact coordinates. The cases
 * cover the embedded sprite, absolute and relative commands, smooth curves, arcs, rejected paths,
 * and how catalog symbols are named, filled, stroked, scaled and skipped.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using BaseTemplate.Overlay.Icons;
using Xunit;

namespace BaseTemplate.Tests;

public class IconTests
{
    private static IconRasterizer Sprite(string symbols)
    {
        // The file is deleted before the rasterizer is returned, so the constructor has to read
        // all it needs up front; the GUID name gives each call its own file.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".svg");
        File.WriteAllText(path, $"<svg xmlns=\"http://www.w3.org/2000/svg\">{symbols}</svg>");
        try
        {
            return new IconRasterizer(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static int Alpha(IconRasterizer icons, string name, int x, int y)
    {
        using var bitmap = icons.RenderBitmap(name, 24, Color.White);
        return bitmap.GetPixel(x, y).A;
    }

    private static PointF[] Points(string data)
    {
        // Build returns null for a path it rejects; the throw carries the path text, so a failing
        // case names its input.
        using var path = SvgPathReader.Build(data) ?? throw new InvalidOperationException(data);
        return path.PathPoints;
    }

    private static void Near(PointF expected, PointF actual)
    {
        Assert.InRange(actual.X, expected.X - 0.01f, expected.X + 0.01f);
        Assert.InRange(actual.Y, expected.Y - 0.01f, expected.Y + 0.01f);
    }

    [Fact]
    public void EmbeddedSpriteDrawsIntoBufferAndBitmap()
    {
        using var icons = IconRasterizer.FromAssembly();
        Assert.Equal(["placeholder"], icons.Names);
        Assert.True(icons.Contains("Placeholder"));

        var bgra = new byte[24 * 24 * 4];
        // 0xFF112233 lands as B 0x33, G 0x22, R 0x11, A 0xFF at (12,12), byte offset (12·24+12)·4
        // = 1200, while the corner pixel stays transparent.
        icons.Draw(bgra, 24, 24, "placeholder", 0, 0, 24, 0xFF112233);
        int center = (12 * 24 + 12) * 4;
        Assert.Equal(new byte[] { 0x33, 0x22, 0x11, 0xFF }, bgra.Skip(center).Take(4));
        Assert.Equal(0, bgra[3]);

        var untouched = new byte[24 * 24 * 4];
        // An unknown name draws nothing and leaves every byte zero.
        icons.Draw(untouched, 24, 24, "missing", 0, 0, 24, 0xFF112233);
        Assert.All(untouched, b => Assert.Equal(0, b));

        using var bitmap = icons.RenderBitmap("placeholder", 24, Color.FromArgb(255, 0x11, 0x22, 0x33));
        Assert.Equal(Color.FromArgb(255, 0x11, 0x22, 0x33).ToArgb(), bitmap.GetPixel(12, 12).ToArgb());
        Assert.Equal(0, bitmap.GetPixel(0, 0).A);
    }

    [Fact]
    public void PathCommandsAreAbsoluteOrRelativeWithHorizontalAndVerticalLines()
    {
        // m, l and z are relative here: 10,10 then 15,10 then 15,15; closing adds no point, so
        // 15,15 stays last.
        Assert.Equal(new PointF(15, 15), Points("m10 10 l5 0 l0 5 z").Last());
        Assert.Equal(new PointF(6, 7), Points("M0 0 H10 V5 h-4 v2").Last());
        // After z, relative coordinates start from the figure's start.
        Assert.Equal(new PointF(11, 11), Points("M10 10 L20 10 L20 20 Z l1 1").Last());
        // Pairs after a move are implicit lines; "10-5" is two numbers.
        Assert.Equal(new PointF(10, -5), Points("M0 0 10-5").Last());
    }

    [Fact]
    public void SmoothCurvesReflectThePreviousControlOfTheirOwnFamily()
    {
        // S after C mirrors (10,10) through (10,0).
        Assert.Contains(new PointF(10, -10), Points("M0 0 C0 10 10 10 10 0 S20 -10 20 0"));
        // S after a line starts its curve at the current point.
        Assert.Equal(new PointF(10, 0), Points("M0 0 L10 0 S20 -10 20 0")[2]);
        // T after Q mirrors (5,10) to (15,-10), which becomes cubic controls two thirds along.
        var quadratic = Points("M0 0 Q5 10 10 0 T20 0");
        // With q = (15,−10), the controls are start + 2/3·(q − start) = (10 + 10/3, −20/3) and end
        // + 2/3·(q − end) = (20 − 10/3, −20/3).
        Near(new PointF(13.333f, -6.667f), quadratic[quadratic.Length - 3]);
        Near(new PointF(16.667f, -6.667f), quadratic[quadratic.Length - 2]);
    }

    [Fact]
    public void ArcsAreFlattenedOnTheScaledUpCircle()
    {
        // Radius 1 cannot reach (10,0), so it grows to 5; the sweep flag bends it through y = -5.
        var arc = Points("M0 0 A1 1 0 0 1 10 0");
        // Every flattened point lies within 0.01 of the circle of radius 5 around the chord's
        // midpoint (5,0).
        Assert.All(arc, p => Assert.InRange(Math.Sqrt((p.X - 5) * (p.X - 5) + p.Y * p.Y), 4.99, 5.01));
        Assert.InRange(arc.Min(p => p.Y), -5.01f, -4.99f);
        Near(new PointF(10, 0), arc.Last());
        Assert.InRange(Points("M0 0 A1 1 0 0 0 10 0").Max(p => p.Y), 4.99f, 5.01f);
        // A zero radius turns the arc into a straight line, so the end point is exact rather than
        // near.
        Assert.Equal(new PointF(10, 0), Points("M0 0 A0 5 0 0 1 10 0").Last());
    }

    [Fact]
    public void MalformedPathIsDroppedWhole()
    {
        // Each input is refused as a whole: a line with no y, numbers after Z with no command,
        // numbers with no opening move, and blank text.
        Assert.Null(SvgPathReader.Build("M0 0 L5"));
        Assert.Null(SvgPathReader.Build("M0 0 Z 1 1"));
        Assert.Null(SvgPathReader.Build("10 10"));
        Assert.Null(SvgPathReader.Build(" "));
    }

    [Fact]
    public void CatalogStripsThePrefixIgnoresCaseAndSkipsUndrawableSymbols()
    {
        using var icons = Sprite(
            "<symbol id=\"i-Star\"><rect width=\"24\" height=\"24\"/></symbol>" +
            "<symbol id=\"plain\"><circle r=\"4\" cx=\"12\" cy=\"12\"/></symbol>" +
            "<symbol id=\"i-broken\"><path d=\"M0 0 L5\"/><rect width=\"0\" height=\"4\"/></symbol>");

        // The test sorts before comparing, and ordinal order puts "Star" before "plain"; the i-
        // prefix is stripped while an id without it stays as it is.
        Assert.Equal(["Star", "plain"], icons.Names.OrderBy(n => n, StringComparer.Ordinal));
        Assert.True(icons.Contains("star"));
        // Lookup ignores case but only knows the stripped name; "broken" is absent because neither
        // its malformed path nor its zero-width rect can be drawn.
        Assert.False(icons.Contains("i-Star"));
        Assert.False(icons.Contains("broken"));
    }

    [Fact]
    public void CatalogShapesInheritFillAndStrokeFromTheirGroups()
    {
        using var icons = Sprite(
            "<symbol id=\"i-filled\"><rect x=\"4\" y=\"4\" width=\"16\" height=\"16\"/></symbol>" +
            "<symbol id=\"i-outline\"><g fill=\"none\" stroke=\"#fff\" stroke-width=\"2\">" +
            "<rect x=\"4\" y=\"4\" width=\"16\" height=\"16\"/></g></symbol>" +
            "<symbol id=\"i-refilled\"><g fill=\"none\"><rect fill=\"red\" x=\"4\" y=\"4\" width=\"16\" height=\"16\"/></g></symbol>");

        Assert.Equal(255, Alpha(icons, "filled", 12, 12));
        // A group with fill none and a white 2-wide stroke leaves the centre empty but inks the
        // edge at x = 4.
        Assert.Equal(0, Alpha(icons, "outline", 12, 12));
        Assert.True(Alpha(icons, "outline", 4, 12) > 0);
        // The rect's own fill overrides the group's none.
        Assert.Equal(255, Alpha(icons, "refilled", 12, 12));
    }

    [Fact]
    public void CatalogScalesByViewBoxAndFallsBackTo24()
    {
        const string half = "<rect width=\"12\" height=\"24\"/>";
        using var icons = Sprite(
            $"<symbol id=\"i-default\">{half}</symbol>" +
            $"<symbol id=\"i-bad\" viewBox=\"0 0 -12 24\">{half}</symbol>" +
            $"<symbol id=\"i-narrow\" viewBox=\"0 0 12 24\">{half}</symbol>");

        // Without a viewBox the box is 24 units, so the 12-wide rect covers only the left half; a
        // negative viewBox width falls back to 24 as well.
        Assert.Equal((255, 0), (Alpha(icons, "default", 6, 12), Alpha(icons, "default", 18, 12)));
        Assert.Equal(0, Alpha(icons, "bad", 18, 12));
        // With a 12-unit-wide viewBox those 12 units span all 24 pixels, so column 18 is covered.
        Assert.Equal(255, Alpha(icons, "narrow", 18, 12));
    }

    [Fact]
    public void SpriteWithoutDrawableSymbolsIsRefused()
    {
        // The only symbol's path is a lone M0, and a rect in a group outside any symbol does not
        // count, so loading throws; Sprite still deletes its file in finally.
        Assert.Throws<InvalidDataException>(() => Sprite("<symbol id=\"i-x\"><path d=\"M0\"/></symbol><g><rect width=\"4\" height=\"4\"/></g>"));
    }
}
