/*
 * Models for ribbon text and its layout settings. A side document pairs one side's text with a
 * mutable settings object, and its Validate simply forwards to that object. The settings hold
 * millimetre sizes and percentage ratios, with defaults for a 50 × 500 mm ribbon, and derive
 * printable width and content length by subtracting lace and margins. Validate and EnsureValid
 * check those sizes and ratios.
 */
using Renvino.Typesetting.V2;

namespace Renvino.Domain.Models;

public sealed record RibbonPhraseEntry
{
    public required string Id { get; init; }
    public required RibbonPhraseKind Kind { get; init; }
    public required string Text { get; init; }
    public required string Category { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
}

public sealed class RibbonSideDocument
{
    public required RibbonSideKind SideKind { get; init; }
    public string Text { get; set; } = string.Empty;
    public RibbonSideSettings Settings { get; init; } = new();

    public IReadOnlyList<string> Validate() => Settings.Validate();
}

public sealed class RibbonSideSettings
{
    public decimal TotalWidthMm { get; set; } = 50m;
    public decimal TotalLengthMm { get; set; } = 500m;
    public decimal TopMarginMm { get; set; } = 50m;
    public decimal BottomMarginMm { get; set; } = 50m;
    public decimal LaceLeftMm { get; set; } = 11m;
    public decimal LaceRightMm { get; set; } = 11m;
    public decimal FontWidthPercent { get; set; } = 100m;
    public decimal ShrinkPercent { get; set; } = 60m;
    public decimal EnlargePercent { get; set; } = 130m;
    public decimal SpacingPercent { get; set; } = 30m;
    public decimal FillWidthPercent { get; set; } = 0m;
    public string KoreanFontFamily { get; set; } = "Gungsuh";
    public string HanjaFontFamily { get; set; } = "Gungsuh";
    public string LatinFontFamily { get; set; } = "Arial";
    public bool Italic { get; set; }
    public bool Bold { get; set; }
    public bool RotateLayout90 { get; set; }
    public WritingMode WritingMode { get; set; } = WritingMode.Vertical;
    public TwoLineDirection TwoLineDirection { get; set; } = TwoLineDirection.None;
    public AutoFitMode AutoFitMode { get; set; }

    /// <summary>TotalWidthMm에서 좌·우 레이스(실제 출력에서 제외되는 영역)를 뺀 인쇄 가능 폭.</summary>
    public decimal PrintableWidthMm => Math.Max(0m, TotalWidthMm - LaceLeftMm - LaceRightMm);

    /// <summary>TotalLengthMm에서 상·하단 여백을 뺀 본문 영역 길이. 자동맞춤이 배치할 실제 길이.</summary>
    public decimal ContentLengthMm => Math.Max(0m, TotalLengthMm - TopMarginMm - BottomMarginMm);

    /// <summary>
    /// Runs every check and gathers every failing message instead of stopping at the first one, so
    /// an empty list means the settings are valid.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (TotalWidthMm <= 0m) errors.Add("리본 너비는 0보다 커야 합니다.");
        if (TotalLengthMm <= 0m) errors.Add("세로 길이는 0보다 커야 합니다.");
        if (TopMarginMm < 0m || BottomMarginMm < 0m) errors.Add("상단·하단 여백은 음수일 수 없습니다.");
        // With the defaults, 50 + 50 = 100 is below 500, so this passes; equal margins and length
        // would leave ContentLengthMm at 0 and are rejected.
        if (TopMarginMm + BottomMarginMm >= TotalLengthMm) errors.Add("상단·하단 여백의 합은 세로 길이보다 작아야 합니다.");
        if (LaceLeftMm < 0m || LaceRightMm < 0m) errors.Add("레이스 값은 음수일 수 없습니다.");
        // With the defaults, 11 + 11 = 22 is below 50, which leaves a printable width of 28 mm.
        if (LaceLeftMm + LaceRightMm >= TotalWidthMm) errors.Add("좌우 레이스의 합은 리본 너비보다 작아야 합니다.");
        // Zero or negative ratios are rejected together under one shared message.
        if (FontWidthPercent <= 0m || ShrinkPercent <= 0m || EnlargePercent <= 0m || SpacingPercent <= 0m)
            errors.Add("문자 비율 값은 0보다 커야 합니다.");
        // Both ends are inclusive, so -100 and 100 are accepted.
        if (FillWidthPercent is < -100m or > 100m) errors.Add("넓게 강도는 -100부터 100 사이여야 합니다.");
        return errors;
    }

    /// <summary>
    /// Throws one exception whose message lists each error on its own line; it returns normally
    /// when Validate finds nothing.
    /// </summary>
    public void EnsureValid()
    {
        var errors = Validate();
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }
}
