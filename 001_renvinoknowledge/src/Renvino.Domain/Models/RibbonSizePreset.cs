/*
 * A named size preset that pairs sender and occasion ribbon dimensions; each side holds its width,
 * total length, top and bottom margins and one lace value.
 */
namespace Renvino.Domain.Models;

public sealed record RibbonSizePreset
{
    public required string Name { get; init; }
    public required RibbonDimensionsPreset Sender { get; init; }
    public required RibbonDimensionsPreset Occasion { get; init; }
}

public sealed record RibbonDimensionsPreset
{
    public decimal TotalWidthMm { get; init; }
    public decimal TotalLengthMm { get; init; }
    public decimal TopMarginMm { get; init; }
    public decimal BottomMarginMm { get; init; }
    public decimal LaceMm { get; init; }
}
