using System.Text.Json.Serialization;

namespace Renvino.Typesetting.V2;

/// <summary>Describes LayoutPlan.</summary>
public sealed record LayoutPlan
{
    /// <summary>Describes LayoutPlanVersion.</summary>
    public string LayoutPlanVersion { get; init; } = "1.0";

    /// <summary>Describes EngineVersion.</summary>
    public required string EngineVersion { get; init; }

    /// <summary>Describes Dialect.</summary>
    public required string Dialect { get; init; }

    /// <summary>Describes LayoutProfileId.</summary>
    public required string LayoutProfileId { get; init; }

    /// <summary>Describes CanvasUm.</summary>
    public required SizeUm CanvasUm { get; init; }

    /// <summary>Describes PrintableRectUm.</summary>
    public required RectUm PrintableRectUm { get; init; }

    /// <summary>Describes GlobalScalePermille.</summary>
    public required int GlobalScalePermille { get; init; }

    /// <summary>Describes GlyphPlacements.</summary>
    public required IReadOnlyList<GlyphPlacement> GlyphPlacements { get; init; }

    /// <summary>Describes NodeBounds.</summary>
    public required IReadOnlyList<LayoutNodeBounds> NodeBounds { get; init; }

    /// <summary>Describes GlyphHitTargets.</summary>
    public required IReadOnlyList<GlyphHitTarget> GlyphHitTargets { get; init; }

    /// <summary>Describes Warnings.</summary>
    public required IReadOnlyList<LayoutWarning> Warnings { get; init; }

    /// <summary>Describes ContentHash.</summary>
    public required string ContentHash { get; init; }
}

/// <summary>Describes GlyphHitTarget.</summary>
public sealed record GlyphHitTarget(GlyphAnchor Anchor, RectUm BoundsUm);

/// <summary>Describes LayoutWarning.</summary>
public sealed record LayoutWarning(string Code, string Message, string? NodeId = null);
