/*
 * Holds a fixed list of ribbon size presets and picks the default from it by name. Each preset is
 * built from a width, a content length, top and bottom margins and a lace value, and gets the same
 * dimensions for its sender side and its occasion side.
 */
namespace Renvino.Domain.Models;

public static class BuiltInRibbonPresetCatalog
{
    /// <summary>
    /// Single throws if no preset carries the default name, or if more than one does, so that name
    /// must match exactly one entry in All.
    /// </summary>
    public static RibbonSizePreset Default => All.Single(preset => preset.Name == RibbonSizePresetCatalog.DefaultPresetName);

    private static RibbonSizePreset Create(
        string name,
        decimal widthMm,
        decimal contentLengthMm,
        decimal topMarginMm,
        decimal bottomMarginMm,
        decimal laceMm)
    {
        // Total length adds both margins to the content length: the first entry gives 220 + 100 +
        // 50 = 370 mm.
        var dimensions = new RibbonDimensionsPreset
        {
            TotalWidthMm = widthMm,
            TotalLengthMm = contentLengthMm + topMarginMm + bottomMarginMm,
            TopMarginMm = topMarginMm,
            BottomMarginMm = bottomMarginMm,
            LaceMm = laceMm
        };

        return new RibbonSizePreset
        {
            Name = name,
            Sender = dimensions,
            Occasion = dimensions
        };
    }

    /// <summary>
    /// Arguments run width, content length, top margin, bottom margin, lace.
    /// </summary>
    public static IReadOnlyList<RibbonSizePreset> All { get; } =
    [
        Create("동양난 45mm", 45m, 220m, 100m, 50m, 11m),
        Create("동양난(2중) 38mm", 38m, 200m, 100m, 50m, 10m),
        Create("동양난(2중) 36mm", 36m, 200m, 100m, 50m, 10m),
        Create("서양난 65mm", 65m, 550m, 150m, 100m, 10m),
        Create("서양난 55mm", 55m, 450m, 150m, 100m, 12m),
        Create("꽃(과일)바구니 55mm", 55m, 300m, 140m, 80m, 14m),
        Create("숯부작 55mm", 55m, 185m, 95m, 95m, 14m),
        Create("꽃다발 45mm", 45m, 220m, 110m, 50m, 10m),
        Create("꽃다발 38mm", 38m, 220m, 110m, 20m, 11m),
        Create("관엽 90mm", 90m, 500m, 200m, 100m, 16m),
        Create("관엽 100mm", 100m, 520m, 220m, 120m, 18m),

        Create("플로랩 감열 38mm", 38m, 200m, 100m, 50m, 10m),
        Create("플로랩 감열 45mm", 45m, 220m, 100m, 50m, 11m),
        Create("플로랩 감열 55mm", 55m, 300m, 140m, 80m, 12m),
        Create("플로랩 감열 65mm", 65m, 500m, 150m, 100m, 13m),
        Create("플로랩 감열 80mm", 80m, 550m, 180m, 100m, 14m),
        Create("플로랩 감열 90mm", 90m, 590m, 180m, 180m, 15m),
        Create("플로랩 감열 161mm", 161m, 1500m, 400m, 300m, 21m)
    ];
}
