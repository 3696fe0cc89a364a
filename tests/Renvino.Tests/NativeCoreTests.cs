/*
 * Exercises the native typesetting core through the shared font fixture: probing the ABI, opening
 * faces, shaping in both directions, glyph metrics and 1-bit rendering with a clip, a threshold
 * and dilation, then building render artifacts from layout plans. Sizes are passed as 26.6 values
 * and scales as 16.16 values. Rendered bitmaps are read back bit by bit, most significant bit
 * first, to check where ink falls.
 */
using Renvino.Typesetting.V2;

namespace Renvino.Tests;

public class NativeCoreTests : IClassFixture<UnBatang>
{
    /// <summary>
    /// This is 0.25 in 16.16 fixed point, so each dot covers four design units.
    /// </summary>
    private const int Quarter16_16 = 0x4000;
    private readonly UnBatang _font;

    public NativeCoreTests(UnBatang font) => _font = font;

    /// <summary>
    /// One em written in 26.6 is 64 times UnitsPerEm, so shaping advances come back in design units
    /// times 64.
    /// </summary>
    private int EmPixels26_6 => _font.Profile.UnitsPerEm * 64;

    /// <summary>
    /// Takes the only glyph that shaping gives for a single syllable.
    /// </summary>
    private uint GlyphOf(string text) => _font.Face.Shape(text, EmPixels26_6).Single().GlyphId;

    /// <summary>The glyph at a quarter of a design unit per dot, its baseline origin at (20, 250).</summary>
    private byte[] Render(uint glyphId, int clipLeft = 0, int clipRight = 300, byte threshold = 128, byte dilation = 0) =>
        _font.Face.RenderMono1(
            [new NativeDrawGlyph(glyphId, EmPixels26_6, 20 * 64, 250 * 64, Quarter16_16, 0, 0, Quarter16_16, clipLeft, 0, clipRight, 300)],
            new NativeRasterRequest(300, 300, threshold, dilation));

    /// <summary>
    /// Each row of the 300-dot-wide render is padded to 38 bytes, which is 304 bits. Bit n
    /// therefore sits at x = n % 304 and y = n / 304, and the padding bits are expected to stay
    /// clear.
    /// </summary>
    private static IEnumerable<(int X, int Y)> Ink(byte[] bitmap) =>
        Enumerable.Range(0, bitmap.Length * 8)
            .Where(bit => (bitmap[bit / 8] & (0x80 >> (bit % 8))) != 0)
            .Select(bit => (bit % 304, bit / 304));

    [Fact]
    public void Core_OpensByPathAndProbesItsAbi()
    {
        var info = _font.Core.Probe();
        Assert.Equal(new NativeCoreInfo(2, info.CoreVersion, 24, 20, 48, 12), info);
        Assert.NotEmpty(info.CoreVersion);
        // Opening a core from a path that does not exist returns false with a null core instead of
        // throwing.
        Assert.False(NativeTypesettingCore.TryOpen(out var missing, Path.Combine(AppContext.BaseDirectory, "missing-core.so")));
        Assert.Null(missing);
        // Empty font bytes are an argument error, while bytes that are not a font fail as an
        // invalid operation.
        Assert.Throws<ArgumentException>(() => _font.Core.CreateFace([]));
        Assert.Throws<InvalidOperationException>(() => _font.Core.CreateFace([1, 2, 3, 4]));
    }

    [Fact]
    public void Shape_GivesOneGlyphPerSyllableAndAdvancesByDirection()
    {
        var vertical = _font.Face.Shape("가나", EmPixels26_6);
        // Clusters are UTF-8 byte offsets: each Hangul syllable takes three bytes, so the second
        // one starts at 3.
        Assert.Equal([0u, 3u], vertical.Select(position => position.Cluster));
        Assert.All(vertical, position => Assert.NotEqual(0u, position.GlyphId));
        // Vertical shaping moves each glyph down by one em, which appears as a negative y advance.
        Assert.All(vertical, position => Assert.Equal(-EmPixels26_6, position.YAdvance26_6));

        // Horizontal shaping uses the same glyph but advances along x only.
        var horizontal = _font.Face.Shape("가", EmPixels26_6, vertical: false, enableVerticalFeatures: false).Single();
        Assert.Equal(vertical[0].GlyphId, horizontal.GlyphId);
        Assert.True(horizontal.XAdvance26_6 > 0);
        Assert.Equal(0, horizontal.YAdvance26_6);
        Assert.Empty(_font.Face.Shape("", EmPixels26_6));
    }

    [Fact]
    public void Shape_UsesTheFontsVerticalFormsOnlyWhenAsked()
    {
        // The vertical quotation mark changes glyph only when vertical features are on. Without
        // them it keeps the horizontal glyph.
        var withForms = _font.Face.Shape("“", EmPixels26_6, vertical: true, enableVerticalFeatures: true).Single();
        var withoutForms = _font.Face.Shape("“", EmPixels26_6, vertical: true, enableVerticalFeatures: false).Single();
        var horizontal = _font.Face.Shape("“", EmPixels26_6, vertical: false, enableVerticalFeatures: false).Single();
        Assert.NotEqual(withoutForms.GlyphId, withForms.GlyphId);
        Assert.Equal(horizontal.GlyphId, withoutForms.GlyphId);
    }

    [Fact]
    public void GlyphMetrics_BoundTheRenderedInkAndHoldTheMassCentre()
    {
        var glyph = GlyphOf("가");
        var metrics = _font.Face.GetGlyphMetrics(glyph);
        // Y points down, so the top of the ink above the baseline is negative.
        Assert.True(metrics.BoundsTop < 0 && metrics.BoundsTop < metrics.BoundsBottom);
        Assert.InRange(metrics.MassCenterX, metrics.BoundsLeft, metrics.BoundsRight);

        var ink = Ink(Render(glyph)).ToArray();
        // At a quarter scale from origin (20, 250), ink edges must fall near 20 + bounds / 4 and
        // 250 + bounds / 4. The far edges allow two dots of slack.
        Assert.InRange(ink.Min(dot => dot.X), 20 + metrics.BoundsLeft / 4 - 1, 20 + metrics.BoundsLeft / 4 + 1);
        Assert.InRange(ink.Max(dot => dot.X), 20 + metrics.BoundsRight / 4 - 2, 20 + metrics.BoundsRight / 4);
        Assert.InRange(ink.Min(dot => dot.Y), 250 + metrics.BoundsTop / 4 - 1, 250 + metrics.BoundsTop / 4 + 1);
        Assert.InRange(ink.Max(dot => dot.Y), 250 + metrics.BoundsBottom / 4 - 2, 250 + metrics.BoundsBottom / 4);
        // A glyph id that does not exist makes the metrics call throw.
        Assert.Throws<InvalidOperationException>(() => _font.Face.GetGlyphMetrics(uint.MaxValue));
    }

    [Fact]
    public void RenderMono1_InksOnlyInsideTheClip()
    {
        var glyph = GlyphOf("가");
        var whole = Ink(Render(glyph)).ToHashSet();
        var clipped = Ink(Render(glyph, clipLeft: 100, clipRight: 200)).ToHashSet();

        Assert.NotEmpty(clipped);
        // The clip right edge is exclusive, so a clip of 100 to 200 keeps columns 100 to 199, and
        // exactly the dots of the whole render that lie there.
        Assert.All(clipped, dot => Assert.InRange(dot.X, 100, 199));
        Assert.Equal(whole.Where(dot => dot.X is >= 100 and < 200).ToHashSet(), clipped);
        // A raster width of 0 is refused.
        Assert.Throws<ArgumentException>(() => _font.Face.RenderMono1([], new NativeRasterRequest(0, 1, 128)));
    }

    [Fact]
    public void RenderMono1_ThresholdAndDilationGrowTheInk()
    {
        var glyph = GlyphOf("가");
        var strict = Ink(Render(glyph, threshold: 1)).ToHashSet();
        var normal = Ink(Render(glyph, threshold: 128)).ToHashSet();
        var loose = Ink(Render(glyph, threshold: 255)).ToHashSet();
        var dilated = Ink(Render(glyph, dilation: 1)).ToHashSet();

        // Threshold 0 gives no ink, and each higher threshold gives strictly more ink: 1 is a
        // subset of 128, which is a subset of 255.
        Assert.Empty(Ink(Render(glyph, threshold: 0)));
        Assert.True(strict.IsProperSubsetOf(normal));
        Assert.True(normal.IsProperSubsetOf(loose));
        Assert.True(normal.IsProperSubsetOf(dilated));
        // Dilation by 1 only adds dots within one step, diagonals included, of the undilated ink.
        Assert.All(dilated, dot => Assert.Contains(normal, near => Math.Abs(near.X - dot.X) <= 1 && Math.Abs(near.Y - dot.Y) <= 1));
    }
}

public class NativeRenderArtifactTests : IClassFixture<UnBatang>
{
    /// <summary>
    /// The artifacts are built at 203 dots per inch on both axes, in 1-bit form with set bits as
    /// ink.
    /// </summary>
    private static readonly RasterProfile Raster = new("xp-203", 203, 203, "mono1", "oneIsBlack", 180);
    private readonly UnBatang _font;

    public NativeRenderArtifactTests(UnBatang font) => _font = font;

    /// <summary>
    /// Plans use the legacy dialect and the fixture's 38 mm spec, so the artifact size matches the
    /// example job's bitmap.
    /// </summary>
    private LayoutPlan Plan(string text) =>
        new RibbonLayoutAdapter(_font.Metrics).CreatePlan(text, TypesettingDialects.RenvinoLegacyV1, _font.Profile, UnBatang.Florap38Spec);

    private RenderArtifact Build(LayoutPlan plan, FontProfile? profile = null) =>
        new NativeRenderArtifactBuilder(_font.Face, _font.Metrics).Build(plan, profile ?? _font.Profile, Raster);

    [Fact]
    public void Build_InksEachGlyphInItsCellAndNowhereElse()
    {
        var plan = Plan("祝開業");
        var artifact = Build(plan);
        var metadata = artifact.Metadata;
        // Each cell is converted from micrometres to dots at 203 dpi, with exclusive right and
        // bottom edges.
        var cells = plan.GlyphPlacements.Select(placement => (
            Left: RenderArtifactFactory.UmToDots(placement.CellRectUm.X, 203),
            Top: RenderArtifactFactory.UmToDots(placement.CellRectUm.Y, 203),
            Right: RenderArtifactFactory.UmToDots(placement.CellRectUm.X + placement.CellRectUm.Width, 203),
            Bottom: RenderArtifactFactory.UmToDots(placement.CellRectUm.Y + placement.CellRectUm.Height, 203))).ToArray();
        // A dot is ink when its bit is set in its row at StrideBytes per row, most significant bit
        // first.
        var ink = Enumerable.Range(0, metadata.PixelHeight)
            .SelectMany(y => Enumerable.Range(0, metadata.PixelWidth).Select(x => (X: x, Y: y)))
            .Where(dot => (artifact.BitmapBytes[dot.Y * metadata.StrideBytes + dot.X / 8] & (0x80 >> (dot.X % 8))) != 0)
            .ToArray();

        // Each glyph must leave ink in its own cell and nowhere outside the cells, with no clips
        // and no fallbacks counted.
        Assert.Equal((304, 2797), (metadata.PixelWidth, metadata.PixelHeight));
        Assert.All(cells, cell => Assert.Contains(ink, dot => dot.X >= cell.Left && dot.X < cell.Right && dot.Y >= cell.Top && dot.Y < cell.Bottom));
        Assert.All(ink, dot => Assert.Contains(cells, cell => dot.X >= cell.Left && dot.X < cell.Right && dot.Y >= cell.Top && dot.Y < cell.Bottom));
        Assert.Equal((0, 0), (metadata.Diagnostics.ClipCount, metadata.Diagnostics.FallbackCount));

        // Building the same text again must give the same bitmap hash and content hash.
        var again = Build(Plan("祝開業"));
        Assert.Equal(metadata.BitmapSha256, again.Metadata.BitmapSha256);
        Assert.Equal(metadata.ContentHash, again.Metadata.ContentHash);
    }

    [Fact]
    public void Build_CountsMissingGlyphsAndRefusesAnotherFont()
    {
        // A private-use character with no glyph in the font is counted once as a fallback.
        var plan = Plan("祝\uE000");
        Assert.Equal(1, Build(plan).Metadata.Diagnostics.FallbackCount);

        // A plan made for a font with a different hash is refused. So is a plan whose recorded
        // glyph id differs from what the font gives.
        var exception = Assert.Throws<InvalidOperationException>(() => Build(plan, _font.Profile with { FontSha256 = "other" }));
        Assert.StartsWith("LayoutPlan font와 렌더 font가 다릅니다", exception.Message);
        var recorded = plan with { GlyphPlacements = [plan.GlyphPlacements[0] with { GlyphId = 1 }] };
        Assert.Throws<InvalidOperationException>(() => Build(recorded));
    }
}
