/*
 * Immutable records holding a finished layout: versions, dialect, profile id, canvas and printable
 * rect, a permille global scale, glyph placements, node bounds, hit targets, warnings and a
 * content hash.
 */
using System.Text.Json.Serialization;

namespace Renvino.Typesetting.V2;

public sealed record LayoutPlan
{
    /// <summary>
    /// This is the only property with a default; all the others are required.
    /// </summary>
    public string LayoutPlanVersion { get; init; } = "1.0";

    public required string EngineVersion { get; init; }

    public required string Dialect { get; init; }

    public required string LayoutProfileId { get; init; }

    public required SizeUm CanvasUm { get; init; }

    public required RectUm PrintableRectUm { get; init; }

    public required int GlobalScalePermille { get; init; }

    public required IReadOnlyList<GlyphPlacement> GlyphPlacements { get; init; }

    public required IReadOnlyList<LayoutNodeBounds> NodeBounds { get; init; }

    public required IReadOnlyList<GlyphHitTarget> GlyphHitTargets { get; init; }

    public required IReadOnlyList<LayoutWarning> Warnings { get; init; }

    public required string ContentHash { get; init; }
}

public sealed record GlyphHitTarget(GlyphAnchor Anchor, RectUm BoundsUm);

/// <summary>
/// NodeId defaults to null, so a warning need not name a node.
/// </summary>
public sealed record LayoutWarning(string Code, string Message, string? NodeId = null);
