/*
 * Copies the six width, length and margin figures of one side's settings into an immutable value,
 * passing them to the constructor in declaration order.
 */
namespace Renvino.Domain.Models;

public sealed record RibbonLayoutMetrics(
    decimal TotalWidthMm,
    decimal PrintableWidthMm,
    decimal TotalLengthMm,
    decimal ContentLengthMm,
    decimal TopMarginMm,
    decimal BottomMarginMm)
{
    public static RibbonLayoutMetrics From(RibbonSideSettings settings)
        => new(
            settings.TotalWidthMm,
            settings.PrintableWidthMm,
            settings.TotalLengthMm,
            settings.ContentLengthMm,
            settings.TopMarginMm,
            settings.BottomMarginMm);
}
