namespace Renvino.Typesetting.V2;

/// <summary>
/// Ink bounds of one glyph in font design units, y pointing down
/// (BoundsTop is the top of the ink), and the horizontal centre of its ink area.
/// </summary>
public readonly record struct GlyphMetrics(
    int BoundsLeft,
    int BoundsTop,
    int BoundsRight,
    int BoundsBottom,
    int MassCenterX);

/// <summary>
/// Frozen measurement contract of one font file: identity, fixed cell,
/// optical centring, vertical forms and raster dilation.
/// </summary>
public sealed record FontProfile
{
    /// <summary>
    /// The renderer compares FontId and FontSha256 ordinally with each placement and refuses a
    /// mismatch.
    /// </summary>
    public required string FontId { get; init; }
    public required string FontSha256 { get; init; }
    /// <summary>
    /// Shaping and rendering request UnitsPerEm * 64 in 26.6, one pixel per design unit. Metrics
    /// therefore come back in design units.
    /// </summary>
    public required int UnitsPerEm { get; init; }
    public required FontCellProfile Cell { get; init; }
    public required OpticalCenterProfile OpticalCenter { get; init; }
    /// <summary>
    /// The vertical feature is applied only when shaping vertically.
    /// </summary>
    public required VerticalFormsProfile VerticalForms { get; init; }
    /// <summary>
    /// Dilation is looked up by DpiX as an invariant string such as "203". A missing key means no
    /// dilation, and values outside 0..255 throw at render.
    /// </summary>
    public required FontRasterProfile Raster { get; init; }
}

/// <summary>Fixed glyph cell and its safe padding, in millionths of an em.</summary>
public sealed record FontCellProfile(
    int WidthEmMillionths,
    int HeightEmMillionths,
    int SafePaddingEmMillionths);

/// <summary>
/// Weights of the bounds centre and the mass centre (summing to 1000), the largest
/// horizontal shift in millionths of an em, and whether ink is kept inside the cell.
/// </summary>
public sealed record OpticalCenterProfile(
    int BoundsWeightPermille,
    int MassWeightPermille,
    int MaximumShiftEmMillionths,
    bool ClampInkToCell);

/// <summary>Whether vertical shaping turns on the font's vertical forms.</summary>
public sealed record VerticalFormsProfile(bool UseVertFeature);

/// <summary>Dilation in dots, keyed by the DPI as an invariant string.</summary>
public sealed record FontRasterProfile(IReadOnlyDictionary<string, int> DilationDotsByDpi);
