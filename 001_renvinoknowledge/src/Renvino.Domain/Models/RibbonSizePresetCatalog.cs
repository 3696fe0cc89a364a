/*
 * A fixed, numbered table of ribbon size presets, with lookups for the default preset and for
 * preset names. Each entry is built by Create from content lengths, not total lengths.
 * CreateDimensions adds the top and bottom margins to the content length to get each side's total
 * length. Each entry also keeps a declared combined length, so CalculatedCombinedLengthMm and
 * MatchesDeclaredCombinedLength can check the derived totals against it.
 */
namespace Renvino.Domain.Models;

public sealed record RibbonSizePresetCatalogEntry(
    int Number,
    decimal DeclaredCombinedLengthMm,
    RibbonSizePreset Preset)
{
    /// <summary>
    /// Sums the derived total lengths of both sides. In entry 1, each side is 220 + 100 + 50 = 370,
    /// giving 740.
    /// </summary>
    public decimal CalculatedCombinedLengthMm => Preset.Sender.TotalLengthMm + Preset.Occasion.TotalLengthMm;

    /// <summary>
    /// Entry 18 gives (1500 + 400 + 300) × 2 = 4400, which equals its declared 4400; the same holds
    /// for every built-in entry.
    /// </summary>
    public bool MatchesDeclaredCombinedLength => CalculatedCombinedLengthMm == DeclaredCombinedLengthMm;
}

public static class RibbonSizePresetCatalog
{
    public const string DefaultPresetName = "플로랩 감열 38mm";

    /// <summary>
    /// Recomputed on each access with an exact ordinal name match. Single throws if no entry, or
    /// more than one entry, carries DefaultPresetName.
    /// </summary>
    public static RibbonSizePreset Default => BuiltIn.Single(entry => string.Equals(
        entry.Preset.Name,
        DefaultPresetName,
        StringComparison.Ordinal)).Preset;

    /// <summary>
    /// Null or whitespace returns false. Otherwise the input is trimmed and compared without regard
    /// to case under the current culture, so " 관엽 90MM " would match "관엽 90mm".
    /// </summary>
    public static bool ContainsName(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        BuiltIn.Any(entry => string.Equals(entry.Preset.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Each row gives its number, name and declared combined length, then occasion values followed
    /// by sender values, in the order width, content length, top margin, bottom margin and lace.
    /// </summary>
    public static IReadOnlyList<RibbonSizePresetCatalogEntry> BuiltIn { get; } =
    [
        Create(1, "동양난 45mm", 740m, 45m, 220m, 100m, 50m, 11m, 45m, 220m, 100m, 50m, 11m),
        Create(2, "동양난(2중) 38mm", 700m, 38m, 200m, 100m, 50m, 10m, 38m, 200m, 100m, 50m, 10m),
        Create(3, "동양난(2중) 36mm", 700m, 36m, 200m, 100m, 50m, 10m, 36m, 200m, 100m, 50m, 10m),
        Create(4, "서양난 65mm", 1600m, 65m, 550m, 150m, 100m, 10m, 65m, 550m, 150m, 100m, 10m),
        Create(5, "서양난 55mm", 1400m, 55m, 450m, 150m, 100m, 12m, 55m, 450m, 150m, 100m, 12m),
        Create(6, "꽃(과일)바구니 55mm", 1040m, 55m, 300m, 140m, 80m, 14m, 55m, 300m, 140m, 80m, 14m),
        Create(7, "숯부작 55mm", 750m, 55m, 185m, 95m, 95m, 14m, 55m, 185m, 95m, 95m, 14m),
        Create(8, "꽃다발 45mm", 760m, 45m, 220m, 110m, 50m, 10m, 45m, 220m, 110m, 50m, 10m),
        Create(9, "꽃다발 38mm", 700m, 38m, 220m, 110m, 20m, 11m, 38m, 220m, 110m, 20m, 11m),
        Create(10, "관엽 90mm", 1600m, 90m, 500m, 200m, 100m, 16m, 90m, 500m, 200m, 100m, 16m),
        Create(11, "관엽 100mm", 1720m, 100m, 520m, 220m, 120m, 18m, 100m, 520m, 220m, 120m, 18m),
        Create(12, "플로랩 감열 38mm", 700m, 38m, 200m, 100m, 50m, 10m, 38m, 200m, 100m, 50m, 10m),
        Create(13, "플로랩 감열 45mm", 740m, 45m, 220m, 100m, 50m, 11m, 45m, 220m, 100m, 50m, 11m),
        Create(14, "플로랩 감열 55mm", 1040m, 55m, 300m, 140m, 80m, 12m, 55m, 300m, 140m, 80m, 12m),
        Create(15, "플로랩 감열 65mm", 1500m, 65m, 500m, 150m, 100m, 13m, 65m, 500m, 150m, 100m, 13m),
        Create(16, "플로랩 감열 80mm", 1660m, 80m, 550m, 180m, 100m, 14m, 80m, 550m, 180m, 100m, 14m),
        Create(17, "플로랩 감열 90mm", 1900m, 90m, 590m, 180m, 180m, 15m, 90m, 590m, 180m, 180m, 15m),
        Create(18, "플로랩 감열 161mm", 4400m, 161m, 1500m, 400m, 300m, 21m, 161m, 1500m, 400m, 300m, 21m)
    ];

    /// <summary>
    /// Occasion parameters come before sender parameters here, which is the reverse of the property
    /// order in RibbonSizePreset; swapping them would silently exchange the two sides.
    /// </summary>
    private static RibbonSizePresetCatalogEntry Create(
        int number,
        string name,
        decimal declaredCombinedLengthMm,
        decimal occasionWidthMm,
        decimal occasionContentLengthMm,
        decimal occasionTopMarginMm,
        decimal occasionBottomMarginMm,
        decimal occasionLaceMm,
        decimal senderWidthMm,
        decimal senderContentLengthMm,
        decimal senderTopMarginMm,
        decimal senderBottomMarginMm,
        decimal senderLaceMm)
    {
        var occasion = CreateDimensions(
            occasionWidthMm,
            occasionContentLengthMm,
            occasionTopMarginMm,
            occasionBottomMarginMm,
            occasionLaceMm);
        var sender = CreateDimensions(
            senderWidthMm,
            senderContentLengthMm,
            senderTopMarginMm,
            senderBottomMarginMm,
            senderLaceMm);

        // The declared combined length is stored as given and is not checked here;
        // MatchesDeclaredCombinedLength compares it later.
        return new RibbonSizePresetCatalogEntry(
            number,
            declaredCombinedLengthMm,
            new RibbonSizePreset { Name = name, Sender = sender, Occasion = occasion });
    }

    /// <summary>
    /// Turns a content length into a total length. For example, 200 content + 100 top + 50 bottom
    /// gives TotalLengthMm 350, while the margins and lace are copied unchanged.
    /// </summary>
    private static RibbonDimensionsPreset CreateDimensions(
        decimal widthMm,
        decimal contentLengthMm,
        decimal topMarginMm,
        decimal bottomMarginMm,
        decimal laceMm) => new()
        {
            TotalWidthMm = widthMm,
            TotalLengthMm = contentLengthMm + topMarginMm + bottomMarginMm,
            TopMarginMm = topMarginMm,
            BottomMarginMm = bottomMarginMm,
            LaceMm = laceMm
        };
}
