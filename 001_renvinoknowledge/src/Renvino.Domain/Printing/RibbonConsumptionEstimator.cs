/*
 * Estimates how much ribbon a two-sided document uses and converts between millimetres and printer
 * dots. Vertical conversions apply the profile's feed scale.
 */
using Renvino.Domain.Models;

namespace Renvino.Domain.Printing;

public static class RibbonConsumptionEstimator
{
    /// <summary>
    /// Two 370 mm sides with the 80 mm allowance give 370 + 370 + 80 = 820 mm.
    /// </summary>
    public static decimal EstimateCombinedMm(RibbonDocument document, PrinterProfile profile)
        => document.LogicalTotalLengthMm + profile.EstimatedMachineAllowanceMm;
}

public sealed class RibbonUnitConverter
{
    private readonly PrinterProfile profile;
    public RibbonUnitConverter(PrinterProfile profile) => this.profile = profile;

    public int MmToDotsX(decimal mm) => (int)Math.Round(mm * profile.DpiX / 25.4m, MidpointRounding.AwayFromZero);
    public int MmToDotsY(decimal mm) => (int)Math.Round(mm * profile.DpiY / 25.4m * profile.FeedScaleY, MidpointRounding.AwayFromZero);
    public decimal DotsToMmX(int dots) => dots * 25.4m / profile.DpiX;
    /// <summary>
    /// Rounding in MmToDotsY means a round trip drifts: on the 1.0204 profile, 10 mm becomes 82
    /// dots, which converts back to about 10.06 mm.
    /// </summary>
    public decimal DotsToMmY(int dots) => dots * 25.4m / profile.DpiY / profile.FeedScaleY;
}
