/*
 * Turns a ribbon side's millimeter settings into a micrometer layout spec and hands it to a layout
 * adapter that builds the plan. The adapter is created once and reused by each call.
 */
using Renvino.Domain.Models;
using Renvino.Typesetting.V2;

namespace Renvino.Domain.Typesetting;

public sealed class TypesettingV2ShadowAdapter
{
    private readonly RibbonLayoutAdapter _adapter;

    public TypesettingV2ShadowAdapter(IGlyphMetricsSource metricsSource)
    {
        _adapter = new RibbonLayoutAdapter(metricsSource);
    }

    public LayoutPlan CreatePlan(
        string text,
        RibbonSideSettings settings,
        FontProfile fontProfile,
        string dialect = TypesettingDialects.RenvinoLegacyV1)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Settings are validated before any value is converted.
        settings.EnsureValid();

        // The letter gap is SpacingPercent × 1.8, rounded away from zero. For example, 25 gives 45
        // permille and 2.5 gives 4.5, which rounds to 5.
        return _adapter.CreatePlan(text, dialect, fontProfile, new RibbonLayoutSpec
        {
            TotalWidthUm = MmToUm(settings.TotalWidthMm),
            TotalLengthUm = MmToUm(settings.TotalLengthMm),
            TopMarginUm = MmToUm(settings.TopMarginMm),
            BottomMarginUm = MmToUm(settings.BottomMarginMm),
            LaceLeftUm = MmToUm(settings.LaceLeftMm),
            LaceRightUm = MmToUm(settings.LaceRightMm),
            LetterGapPermille = (int)decimal.Round(
                settings.SpacingPercent * 18m / 10m,
                0,
                MidpointRounding.AwayFromZero),
            CompoundGapPermille = 0,
        });
    }

    /// <summary>
    /// Rounds half away from zero: 12.3455 mm becomes 12345.5 and then 12346 µm.
    /// </summary>
    private static long MmToUm(decimal millimeters)
    {
        return (long)decimal.Round(
            millimeters * 1000m,
            0,
            MidpointRounding.AwayFromZero);
    }
}
