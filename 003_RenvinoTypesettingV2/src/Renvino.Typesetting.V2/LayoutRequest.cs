using System.Text.Json.Serialization;

namespace Renvino.Typesetting.V2;

/// <summary>Describes LayoutRequest.</summary>
public sealed record LayoutRequest
{
    /// <summary>Describes LayoutProfileId.</summary>
    public required string LayoutProfileId { get; init; }

    /// <summary>Describes CanvasUm.</summary>
    public required SizeUm CanvasUm { get; init; }

    /// <summary>Describes PrintableRectUm.</summary>
    public required RectUm PrintableRectUm { get; init; }

    /// <summary>Describes FontProfile.</summary>
    public required FontProfile FontProfile { get; init; }

    /// <summary>Describes GapPolicy.</summary>
    public GapPolicy GapPolicy { get; init; } = new();

    /// <summary>Describes NominalEmUm.</summary>
    public long NominalEmUm { get; init; } = 10000;

    /// <summary>Describes LetterGapPermille.</summary>
    public int LetterGapPermille { get; init; } = 100;

    /// <summary>Describes CompoundGapPermille.</summary>
    public int CompoundGapPermille { get; init; } = 100;
}
