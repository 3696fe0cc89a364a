/*
 * Checks the V2 typesetting path from markup to pixels. A parser turns dialect markup into an AST
 * of flow, run, block and space nodes, each with a relative weight and a source range. A layout
 * planner scales glyph cells and places them in a printable rectangle under a gap policy. A
 * render-artifact factory and a geometry rasterizer turn a plan into a hashed mono1 bitmap. Most
 * planner and raster tests use FixedGlyphMetrics, where every grapheme has the same ink box, so
 * positions can be worked out by hand; one test runs real metrics through the shared UnBatang
 * fixture.
 */
using System.Text.Json;
using Renvino.Typesetting.V2;

namespace Renvino.Tests;

public class ParserTests
{
    /// <summary>
    /// Casts Root to FlowNode, so an AST with any other root type would throw InvalidCastException
    /// here.
    /// </summary>
    private static IReadOnlyList<AstNode> Children(string text, string dialect) =>
        ((FlowNode)TypesettingV2Parser.Parse(text, dialect).Root).Children;

    /// <summary>
    /// Joins the grapheme texts of glyph and horizontal runs. Any other node gives "", so the
    /// comparisons below read text only from runs.
    /// </summary>
    private static string Text(AstNode node) => node switch
    {
        GlyphRunNode run => string.Concat(run.Graphemes.Select(grapheme => grapheme.Text)),
        HorizontalRunNode run => string.Concat(run.Graphemes.Select(grapheme => grapheme.Text)),
        _ => "",
    };

    [Fact]
    public void Parse_LegacyConstructsWithTheirWeights()
    {
        // Legacy markup from left to right: <…> shrinks, a space, {…} enlarges, [a,b] stacks two
        // rows, <[…]> nests a stack in a shrink, and ;…; marks horizontal text.
        var nodes = Children("<주식회사> {축}[대표,이사]<[가,나]>;AB;", TypesettingDialects.RenvinoLegacyV1);

        Assert.Equal(6, nodes.Count);
        var shrink = Assert.IsType<GlyphRunNode>(nodes[0]);
        // The range covers all 6 chars of "<주식회사>", brackets included. The four numbers follow the
        // pattern the grapheme test below shows: UTF-16 start and length, then grapheme start and
        // length.
        Assert.Equal(("주식회사", 600), (Text(shrink), shrink.RelativeWeightPermille));
        Assert.Equal(new SourceRange(0, 6, 0, 6), shrink.SourceRange);
        Assert.Equal(500, Assert.IsType<SpaceNode>(nodes[1]).RelativeWeightPermille);
        Assert.Equal(1300, Assert.IsType<GlyphRunNode>(nodes[2]).RelativeWeightPermille);
        var twoLine = Assert.IsType<CompoundBlockNode>(nodes[3]);
        Assert.Equal(("rows", 700), (twoLine.Orientation, twoLine.RelativeWeightPermille));
        Assert.Equal(["대표", "이사"], twoLine.Children.Select(child => Text(Assert.IsType<HorizontalRunNode>(child))));
        // 420 = 600 × 700 / 1000: a two-row block inside shrink brackets takes the product of both
        // weights.
        Assert.Equal(420, Assert.IsType<CompoundBlockNode>(nodes[4]).RelativeWeightPermille);
        Assert.Equal("AB", Text(Assert.IsType<HorizontalRunNode>(nodes[5])));
    }

    [Fact]
    public void Parse_FixedCellCompatConstructs()
    {
        // Fixed-cell markup: (주) is an atomic group, {가,나} a columns block, [12] and <가> runs with
        // their own weights, *넓게* a fill-width node, and ;AB; horizontal text.
        var nodes = Children("(주){가,나}[12]<가>*넓게*;AB;", TypesettingDialects.FixedCellCompatV1);

        Assert.Equal("주", Text(Assert.IsType<AtomicGroupNode>(nodes[0]).Children.Single()));
        var columns = Assert.IsType<CompoundBlockNode>(nodes[1]);
        Assert.Equal("columns", columns.Orientation);
        Assert.Equal(["가", "나"], columns.Children.Select(Text));
        Assert.Equal(750, Assert.IsType<GlyphRunNode>(nodes[2]).RelativeWeightPermille);
        Assert.Equal(1200, Assert.IsType<GlyphRunNode>(nodes[3]).RelativeWeightPermille);
        Assert.Equal("넓게", Text(Assert.IsType<FillWidthNode>(nodes[4]).Child));
        Assert.Equal("AB", Text(Assert.IsType<HorizontalRunNode>(nodes[5])));
    }

    [Theory]
    [InlineData("[대표]", TypesettingDialects.RenvinoLegacyV1)]
    [InlineData("<가", TypesettingDialects.RenvinoLegacyV1)]
    [InlineData("<>", TypesettingDialects.RenvinoLegacyV1)]
    [InlineData("가[대표]다", TypesettingDialects.RenvinoLegacyV1)]
    [InlineData("(가)", TypesettingDialects.FixedCellCompatV1)]
    [InlineData("가(가)다", TypesettingDialects.FixedCellCompatV1)]
    [InlineData("<가>", TypesettingDialects.RenvinoStructuredV2)]
    public void Parse_KeepsUnrecognisedOpenersAsLiteralText(string text, string dialect)
    {
        // None of these forms is recognised in its dialect: an unclosed opener, empty brackets, a
        // single-item [..], a dialect without the construct. Each one stays as plain text in a
        // single run at the neutral weight 1000.
        var run = Assert.IsType<GlyphRunNode>(Assert.Single(Children(text, dialect)));
        Assert.Equal(text, Text(run));
        Assert.Equal(1000, run.RelativeWeightPermille);
    }

    [Fact]
    public void Parse_SplitsByGraphemeAndRefusesUnknownDialects()
    {
        var run = Assert.IsType<GlyphRunNode>(Assert.Single(Children("e\u0301가", TypesettingDialects.RenvinoLegacyV1)));
        Assert.Equal(2, run.Graphemes.Count);
        Assert.Equal(new SourceRange(0, 2, 0, 1), run.Graphemes[0].SourceRange);
        Assert.Equal(new SourceRange(2, 1, 1, 1), run.Graphemes[1].SourceRange);

        // An unknown dialect name is an argument-range error; null text is a null-argument error.
        Assert.Throws<ArgumentOutOfRangeException>(() => TypesettingV2Parser.Parse("가", "markdown"));
        Assert.Throws<ArgumentNullException>(() => TypesettingV2Parser.Parse(null!, TypesettingDialects.RenvinoLegacyV1));
    }

    [Fact]
    public void Ast_SerialisesEachNodeWithItsKind()
    {
        var document = TypesettingV2Parser.Parse("[대표,이사] 축", TypesettingDialects.RenvinoLegacyV1);
        // System.Text.Json writes each node with a "kind" discriminator. Deserialising gives back
        // the concrete node types in their original order.
        var json = JsonSerializer.Serialize(document);

        Assert.Contains("\"Root\":{\"kind\":\"flow\"", json);
        Assert.Contains("{\"kind\":\"compoundBlock\"", json);
        Assert.Contains("{\"kind\":\"horizontalRun\"", json);
        Assert.Contains("{\"kind\":\"space\"", json);
        Assert.Contains("{\"kind\":\"glyphRun\"", json);
        var copy = JsonSerializer.Deserialize<TypesettingAstDocument>(json)!;
        Assert.Equal(
            [typeof(CompoundBlockNode), typeof(SpaceNode), typeof(GlyphRunNode)],
            ((FlowNode)copy.Root).Children.Select(node => node.GetType()));
    }
}

public class LayoutPlannerTests : IClassFixture<UnBatang>
{
    /// <summary>
    /// The printable area spans x 5..35 mm and y 10..190 mm of the 40 × 200 mm canvas used by
    /// Request.
    /// </summary>
    private static readonly RectUm Printable = new(5_000, 10_000, 30_000, 180_000);
    private readonly UnBatang _font;

    /// <summary>
    /// xUnit creates one UnBatang for the whole class and disposes it afterwards, so the font file
    /// and native core are loaded once.
    /// </summary>
    public LayoutPlannerTests(UnBatang font) => _font = font;

    private static LayoutRequest Request(GapPolicy policy = GapPolicy.Compact) => new()
    {
        LayoutProfileId = "test",
        CanvasUm = new SizeUm(40_000, 200_000),
        PrintableRectUm = Printable,
        FontProfile = FixedGlyphMetrics.Profile,
        GapPolicy = policy,
    };

    private static LayoutPlan Plan(string text, LayoutRequest request) =>
        new LayoutPlanner(new FixedGlyphMetrics()).CreatePlan(TypesettingV2Parser.Parse(text, TypesettingDialects.RenvinoLegacyV1), request);

    /// <summary>
    /// With FixedGlyphMetrics the ink runs from −800 to 100 font units around the baseline at DyUm.
    /// M22Ppm / 1 000 000 converts units to µm, so these two helpers give the ink's top and bottom
    /// edges.
    /// </summary>
    private static long InkTop(GlyphPlacement placement) => placement.Transform.DyUm - 800 * placement.Transform.M22Ppm / 1_000_000;
    private static long InkBottom(GlyphPlacement placement) => placement.Transform.DyUm + 100 * placement.Transform.M22Ppm / 1_000_000;

    [Fact]
    public void RibbonLayoutAdapter_PlacesShapedGlyphsInsideThePrintableArea()
    {
        var spec = UnBatang.Florap38Spec;
        var adapter = new RibbonLayoutAdapter(_font.Metrics);
        // Real shaping on the 38 × 350 mm ribbon: 10 mm of lace on each side leaves x 10..28 mm,
        // and the 100 mm and 50 mm margins leave y 100..300 mm. Every cell must fit inside both
        // ranges.
        var plan = adapter.CreatePlan("<주식회사> 플로랩", TypesettingDialects.RenvinoLegacyV1, _font.Profile, spec);

        // The space between the words adds no glyph placement.
        Assert.Equal("주식회사플로랩", string.Concat(plan.GlyphPlacements.Select(placement => placement.Grapheme)));
        Assert.All(plan.GlyphPlacements, placement =>
        {
            Assert.Equal(_font.Profile.FontSha256, placement.FontSha256);
            Assert.InRange(placement.CellRectUm.X, 10_000, 28_000 - placement.CellRectUm.Width);
            Assert.InRange(placement.CellRectUm.Y, 100_000, 300_000 - placement.CellRectUm.Height);
        });
        // The shrunk 주 at index 0 is shorter than 플 at index 4, which has normal weight.
        Assert.True(plan.GlyphPlacements[0].CellRectUm.Height < plan.GlyphPlacements[4].CellRectUm.Height);
        // Planning the same input twice gives the same content hash.
        Assert.Equal(plan.ContentHash, adapter.CreatePlan("<주식회사> 플로랩", TypesettingDialects.RenvinoLegacyV1, _font.Profile, spec).ContentHash);
    }

    [Fact]
    public void GapPolicies_PlaceTheSlack()
    {
        // Two 10mm cells with a 1mm gap scale ×3 to the 30mm width; 117mm of the 180mm height is slack.
        Assert.Equal([10_000L, 43_000L], Plan("가나", Request()).GlyphPlacements.Select(placement => placement.CellRectUm.Y));
        // StartGap moves both cells down by 58 500 µm, half of the 117 mm slack, while the 33 mm
        // step between them stays the same.
        Assert.Equal([68_500L, 101_500L], Plan("가나", Request(GapPolicy.StartGap)).GlyphPlacements.Select(placement => placement.CellRectUm.Y));
        // Distributed with two cells keeps the first at the top and ends the last at 190 mm, the
        // printable bottom, so all the slack goes into the one gap.
        Assert.Equal([10_000L, 160_000L], Plan("가나", Request(GapPolicy.Distributed)).GlyphPlacements.Select(placement => placement.CellRectUm.Y));
        // A single cell under Distributed is centred: 10 + (180 − 30) / 2 = 85 mm.
        Assert.Equal(85_000L, Plan("가", Request(GapPolicy.Distributed)).GlyphPlacements.Single().CellRectUm.Y);
    }

    [Fact]
    public void FitEnds_MovesTheOuterInkOntoThePrintableEdges()
    {
        var plan = Plan("가나다", Request(GapPolicy.FitEnds));

        Assert.Equal(Printable.Y, InkTop(plan.GlyphPlacements[0]));
        Assert.Equal(Printable.Y + Printable.Height, InkBottom(plan.GlyphPlacements[^1]));
        // The two gaps between neighbouring ink boxes are equal.
        Assert.Equal(
            InkTop(plan.GlyphPlacements[1]) - InkBottom(plan.GlyphPlacements[0]),
            InkTop(plan.GlyphPlacements[2]) - InkBottom(plan.GlyphPlacements[1]));
        // The outer cells move onto the edges and clip to the printable area; the middle one, its ink centred
        // with rounding on both signs, already sits evenly between them and keeps its own cell.
        Assert.Equal([Printable, plan.GlyphPlacements[1].CellRectUm, Printable], plan.GlyphPlacements.Select(placement => placement.ClipRectUm));
        // Hit targets keep the full cell rectangles, not the clipped ones.
        Assert.Equal(plan.GlyphPlacements.Select(placement => placement.CellRectUm), plan.GlyphHitTargets.Select(target => target.BoundsUm));

        // The 5mm space scales ×3 to 15mm and weighs 15 000 against 1 000 for a gap with nothing between.
        var spaced = Plan("가 나다", Request(GapPolicy.FitEnds)).GlyphPlacements;
        var spaceGap = InkTop(spaced[1]) - InkBottom(spaced[0]);
        // Precision 1 compares the ratio rounded to one decimal, which leaves room for rounding in
        // whole µm.
        Assert.Equal(15.0, spaceGap / (double)(InkTop(spaced[2]) - InkBottom(spaced[1])), 1);

        // Spaces and two-line blocks keep their bounds as the compact plan names them.
        Assert.Equal(
            Plan("가 [나,다]", Request()).NodeBounds.Select(bounds => bounds.NodeId),
            Plan("가 [나,다]", Request(GapPolicy.FitEnds)).NodeBounds.Select(bounds => bounds.NodeId));
    }

    [Fact]
    public void Planner_LaysHorizontalRunsAndTwoLineBlocksAcrossOneItem()
    {
        // 가 is shaped vertically. ;AB; gives two horizontal glyphs side by side on one row, and
        // [대,표] gives two horizontal glyphs stacked in rows at the same X.
        var plan = Plan("가;AB;[대,표]", Request());
        var placements = plan.GlyphPlacements;

        Assert.Equal(["vertical", "horizontal", "horizontal", "horizontal", "horizontal"], placements.Select(placement => placement.ShapingDirection));
        Assert.Equal(placements[1].CellRectUm.Y, placements[2].CellRectUm.Y);
        Assert.True(placements[2].CellRectUm.X > placements[1].CellRectUm.X);
        Assert.True(placements[4].CellRectUm.Y > placements[3].CellRectUm.Y);
        Assert.Equal(placements[3].CellRectUm.X, placements[4].CellRectUm.X);
        // The plan names the bounds of the flow root "root".
        Assert.Contains(plan.NodeBounds, bounds => bounds.NodeId == "root");
    }

    [Fact]
    public void EmptyText_GivesAnEmptyPlan()
    {
        // Empty text plans no placements, keeps the scale at 1000 permille and hashes the same
        // each time, while a single space hashes differently.
        var plan = Plan("", Request());
        Assert.Empty(plan.GlyphPlacements);
        Assert.Empty(plan.NodeBounds);
        Assert.Equal(1000, plan.GlobalScalePermille);
        Assert.Equal(plan.ContentHash, Plan("", Request()).ContentHash);
        Assert.NotEqual(plan.ContentHash, Plan(" ", Request()).ContentHash);
    }

    [Fact]
    public void Planner_RefusesInvalidRequests()
    {
        var ast = TypesettingV2Parser.Parse("가", TypesettingDialects.RenvinoLegacyV1);
        var planner = new LayoutPlanner(new FixedGlyphMetrics());
        // A zero canvas width, a zero printable height, a zero nominal em and zero units per em
        // are argument-range errors. An unaccepted optical centre, an unknown dialect and a
        // non-flow root are invalid-operation errors.
        Assert.Throws<ArgumentOutOfRangeException>(() => planner.CreatePlan(ast, Request() with { CanvasUm = new SizeUm(0, 1) }));
        Assert.Throws<ArgumentOutOfRangeException>(() => planner.CreatePlan(ast, Request() with { PrintableRectUm = Printable with { Height = 0 } }));
        Assert.Throws<ArgumentOutOfRangeException>(() => planner.CreatePlan(ast, Request() with { NominalEmUm = 0 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => planner.CreatePlan(ast, Request() with { FontProfile = FixedGlyphMetrics.Profile with { UnitsPerEm = 0 } }));
        Assert.Throws<InvalidOperationException>(() => planner.CreatePlan(ast, Request() with
        {
            FontProfile = FixedGlyphMetrics.Profile with { OpticalCenter = new OpticalCenterProfile(600, 600, 0, false) },
        }));
        Assert.Throws<InvalidOperationException>(() => planner.CreatePlan(ast with { Dialect = "markdown" }, Request()));
        // The root must be the flow node itself; passing its first child in its place is refused.
        Assert.Throws<InvalidOperationException>(() => planner.CreatePlan(ast with { Root = ((FlowNode)ast.Root).Children[0] }, Request()));
    }

    [Fact]
    public void RibbonLayoutSpec_RefusesImpossibleRibbons()
    {
        // Zero margins and zero lace make a valid spec.
        var spec = new RibbonLayoutSpec { TotalWidthUm = 38_000, TotalLengthUm = 350_000, TopMarginUm = 0, BottomMarginUm = 0, LaceLeftUm = 0, LaceRightUm = 0 };
        spec.Validate();
        Assert.Equal("리본 전체 크기는 0보다 커야 합니다.", Assert.Throws<InvalidOperationException>((spec with { TotalWidthUm = 0 }).Validate).Message);
        Assert.Equal("리본 여백은 음수일 수 없습니다.", Assert.Throws<InvalidOperationException>((spec with { LaceLeftUm = -1 }).Validate).Message);
        // 19 + 19 mm of lace on a 38 mm ribbon leaves no printable width.
        Assert.Equal("리본 인쇄 가능 영역은 0보다 커야 합니다.", Assert.Throws<InvalidOperationException>((spec with { LaceLeftUm = 19_000, LaceRightUm = 19_000 }).Validate).Message);
        Assert.Equal("V2 간격 비율은 음수일 수 없습니다.", Assert.Throws<InvalidOperationException>((spec with { LetterGapPermille = -1 }).Validate).Message);
    }
}

public class RenderArtifactTests
{
    private static readonly RasterProfile Raster = new("test-203", 203, 203, "mono1", "oneIsBlack", 128);

    private static LayoutPlan Plan(string text = "가", long printableTop = 5_000, GapPolicy policy = GapPolicy.Compact) =>
        new LayoutPlanner(new FixedGlyphMetrics()).CreatePlan(TypesettingV2Parser.Parse(text, TypesettingDialects.RenvinoLegacyV1), new LayoutRequest
        {
            LayoutProfileId = "test",
            CanvasUm = new SizeUm(40_000, 50_000),
            PrintableRectUm = new RectUm(5_000, printableTop, 30_000, 40_000),
            FontProfile = FixedGlyphMetrics.Profile,
            GapPolicy = policy,
        });

    /// <summary>
    /// mono1 rows are MSB first: the bit for x is 0x80 &gt;&gt; (x mod 8) in byte x / 8 of row y,
    /// and with oneIsBlack a set bit is black.
    /// </summary>
    private static bool IsBlack(RenderArtifact artifact, int x, int y) =>
        (artifact.BitmapBytes[y * artifact.Metadata.StrideBytes + x / 8] & (0x80 >> (x & 7))) != 0;

    [Fact]
    public void GeometryRaster_OutlinesEachCellAndIsMarkedNotForPrint()
    {
        var plan = Plan();
        var artifact = ContractGeometryRasterizer.Rasterize(plan, Raster);

        // 40 × 50 mm at 203 dpi gives 319.7 × 399.6, rounded to 320 × 400 dots, and 320 dots pack
        // into 40 bytes per row.
        Assert.Equal((320, 400, 40), (artifact.Metadata.PixelWidth, artifact.Metadata.PixelHeight, artifact.Metadata.StrideBytes));
        Assert.Equal([ContractGeometryRasterizer.NonPrintWarning], artifact.Metadata.Diagnostics.Warnings);
        var cell = plan.GlyphPlacements.Single().CellRectUm;
        // Converts the cell's top-left corner to dots with the same conversion the rasterizer's
        // pixels must match.
        int left = RenderArtifactFactory.UmToDots(cell.X, 203), top = RenderArtifactFactory.UmToDots(cell.Y, 203);
        // The corner and the dot 10 along the top edge are inked, the dot 10 down and 10 in is
        // not, and the dot just left of the cell is white: only the outline is drawn.
        Assert.True(IsBlack(artifact, left, top));
        Assert.True(IsBlack(artifact, left + 10, top));
        Assert.False(IsBlack(artifact, left + 10, top + 10));
        Assert.False(IsBlack(artifact, left - 1, top));
        Assert.Equal(plan.ContentHash, artifact.Metadata.LayoutPlanHash);

        // FitEnds lifts the first cell above a canvas without a top margin; its outline is cut at row 0.
        var lifted = Plan("가나", 0, GapPolicy.FitEnds);
        Assert.True(lifted.GlyphPlacements[0].CellRectUm.Y < 0);
        // The cell starts above the canvas, yet row 0 at its left edge is still inked, so the
        // outline is clipped rather than dropped.
        Assert.True(IsBlack(ContractGeometryRasterizer.Rasterize(lifted, Raster), RenderArtifactFactory.UmToDots(lifted.GlyphPlacements[0].CellRectUm.X, 203), 0));
    }

    [Fact]
    public void Factory_HashesDeterministicallyAndSerialisesCamelCase()
    {
        var plan = Plan();
        var bitmap = new byte[40 * 400];
        bitmap[0] = 0x80;
        // 40 × 400 = 16 000 bytes, the exact mono1 length, with only pixel (0, 0) set.
        var artifact = RenderArtifactFactory.Create(plan, Raster, bitmap, new RenderDiagnostics(0, 0, []));

        // The diagnostics are copied across before comparing, so equality covers every other
        // metadata field of the two builds.
        Assert.Equal(artifact.Metadata, RenderArtifactFactory.Create(plan, Raster, bitmap, new RenderDiagnostics(0, 0, [])).Metadata with { Diagnostics = artifact.Metadata.Diagnostics });
        Assert.Equal("ra-" + artifact.Metadata.ContentHash[..16], artifact.Metadata.ArtifactId);
        // The threshold is part of the hash even when the bitmap is unchanged.
        Assert.NotEqual(artifact.Metadata.ContentHash, RenderArtifactFactory.Create(plan, Raster with { Threshold = 129 }, bitmap, new RenderDiagnostics(0, 0, [])).Metadata.ContentHash);
        bitmap[0] = 0;
        // Clearing the caller's array after Create does not change the artifact's bitmap.
        Assert.Equal(0x80, artifact.BitmapBytes[0]);

        var json = RenderArtifactJson.SerializeMetadata(artifact.Metadata);
        // The JSON uses camelCase names with a space after each colon.
        Assert.Contains($"\"artifactId\": \"{artifact.Metadata.ArtifactId}\"", json);
        Assert.Contains("\"pixelFormat\": \"mono1\"", json);
        Assert.Throws<ArgumentNullException>(() => RenderArtifactJson.SerializeMetadata(null!));
    }

    [Theory]
    [InlineData(1, "mono1", "oneIsBlack", 128, 203, "mono1 bitmap 길이가 올바르지 않습니다. expected=16000, actual=16001")]
    [InlineData(0, "gray8", "oneIsBlack", 128, 203, "현재 V2 계약 구현은 mono1만 지원합니다.")]
    [InlineData(0, "mono1", "zeroIsBlack", 128, 203, "현재 V2 계약 구현은 oneIsBlack만 지원합니다.")]
    [InlineData(0, "mono1", "oneIsBlack", 256, 203, "threshold는 0~255여야 합니다.")]
    [InlineData(0, "mono1", "oneIsBlack", 128, 0, "raster DPI는 0보다 커야 합니다.")]
    public void Factory_RefusesBitmapsOutsideTheContract(int extraBytes, string format, string polarity, int threshold, int dpiY, string message)
    {
        // Each row changes one thing from the valid 16 000-byte mono1 case; the first row adds a
        // single extra byte.
        var profile = new RasterProfile("test", 203, dpiY, format, polarity, threshold);
        var exception = Assert.Throws<InvalidOperationException>(() =>
            RenderArtifactFactory.Create(Plan(), profile, new byte[16_000 + extraBytes], new RenderDiagnostics(0, 0, [])));
        Assert.Equal(message, exception.Message);
    }

    [Fact]
    public void UmToDots_RoundsHalfUpAndRefusesNegatives()
    {
        // 25 400 µm is one inch, 203 dots. 63 µm is 0.503 dots and rounds to 1; 62 µm is 0.496
        // dots and rounds to 0.
        Assert.Equal(203, RenderArtifactFactory.UmToDots(25_400, 203));
        Assert.Equal(1, RenderArtifactFactory.UmToDots(63, 203));
        Assert.Equal(0, RenderArtifactFactory.UmToDots(62, 203));
        // A negative length and a zero DPI are both refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => RenderArtifactFactory.UmToDots(-1, 203));
        Assert.Throws<ArgumentOutOfRangeException>(() => RenderArtifactFactory.UmToDots(1, 0));
    }
}
