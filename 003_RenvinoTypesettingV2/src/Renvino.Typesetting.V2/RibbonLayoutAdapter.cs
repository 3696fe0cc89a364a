/*
 * Turns ribbon text into a layout plan. The adapter validates the spec, parses the text in the
 * given dialect, and maps the spec onto a layout request whose printable rectangle starts at the
 * left lace and top margin. It then passes the syntax tree and request to a planner built once
 * from the metrics source. The spec record derives its printable size and profile id from its raw
 * dimensions.
 */
using System.Text.Json.Serialization;

namespace Renvino.Typesetting.V2;

/// <summary>
/// 구조 리본 V2 텍스트를 기존 캔버스/인레이스 좌표계 안에 고정 슬롯 대신 계획 상자로 배치한다.
/// </summary>
public sealed class RibbonLayoutAdapter
{
    private readonly LayoutPlanner _planner;
    public RibbonLayoutAdapter(IGlyphMetricsSource metricsSource) => _planner = new LayoutPlanner(metricsSource);

    public LayoutPlan CreatePlan(
        string text,
        string dialect,
        FontProfile fontProfile,
        RibbonLayoutSpec spec)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(fontProfile);
        ArgumentNullException.ThrowIfNull(spec);
        // Validation runs before parsing, so a bad spec throws InvalidOperationException before
        // any text is processed.
        spec.Validate();

        var ast = TypesettingV2Parser.Parse(text, dialect);
        // The rectangle origin is (LaceLeftUm, TopMarginUm): total width 1000 with laces 100 and
        // 150 gives x 100 and width 750.
        var request = new LayoutRequest
        {
            LayoutProfileId = spec.StableProfileId,
            CanvasUm = new SizeUm(spec.TotalWidthUm, spec.TotalLengthUm),
            PrintableRectUm = new RectUm(
                spec.LaceLeftUm,
                spec.TopMarginUm,
                spec.PrintableWidthUm,
                spec.PrintableHeightUm),
            FontProfile = fontProfile,
            GapPolicy = spec.GapPolicy,
            LetterGapPermille = spec.LetterGapPermille,
            CompoundGapPermille = spec.CompoundGapPermille
        };
        return _planner.CreatePlan(ast, request);
    }
}

/// <summary>
/// 리본 기준선에서 가운데를 제거한 "왼쪽 레이스 + 캔버스 + 오른쪽 레이스" 전체 폭, 전체 길이, 여백,
/// 양쪽 레이스 크기와 간격 비율을 보존한다.
/// </summary>
public sealed record RibbonLayoutSpec
{
    public required long TotalWidthUm { get; init; }
    public required long TotalLengthUm { get; init; }
    public required long TopMarginUm { get; init; }
    public required long BottomMarginUm { get; init; }
    public required long LaceLeftUm { get; init; }
    public required long LaceRightUm { get; init; }
    public int LetterGapPermille { get; init; } = 100;
    public int CompoundGapPermille { get; init; } = 100;
    public GapPolicy GapPolicy { get; init; } = GapPolicy.Compact;

    /// <summary>
    /// Both sizes are recomputed on each read; Validate requires them to be positive.
    /// </summary>
    public long PrintableWidthUm => TotalWidthUm - LaceLeftUm - LaceRightUm;
    public long PrintableHeightUm => TotalLengthUm - TopMarginUm - BottomMarginUm;

    /// <summary>
    /// Specs with equal values give equal ids; for example, 1000, 5000, 10, 20, 100, 150 and
    /// defaults give "renvino-ribbon-v2:1000:5000:10:20:100:150:100:100:compact".
    /// </summary>
    public string StableProfileId =>
        string.Join(':', "renvino-ribbon-v2", TotalWidthUm, TotalLengthUm, TopMarginUm, BottomMarginUm,
            LaceLeftUm, LaceRightUm, LetterGapPermille, CompoundGapPermille, GapPolicy.ToString().ToLowerInvariant());

    /// <summary>
    /// The checks run in order, and the first failure throws.
    /// </summary>
    public void Validate()
    {
        if (TotalWidthUm <= 0 || TotalLengthUm <= 0) throw new InvalidOperationException("리본 전체 크기는 0보다 커야 합니다.");
        if (TopMarginUm < 0 || BottomMarginUm < 0 || LaceLeftUm < 0 || LaceRightUm < 0) throw new InvalidOperationException("리본 여백은 음수일 수 없습니다.");
        if (PrintableWidthUm <= 0 || PrintableHeightUm <= 0) throw new InvalidOperationException("리본 인쇄 가능 영역은 0보다 커야 합니다.");
        if (LetterGapPermille < 0 || CompoundGapPermille < 0) throw new InvalidOperationException("V2 간격 비율은 음수일 수 없습니다.");
    }
}
