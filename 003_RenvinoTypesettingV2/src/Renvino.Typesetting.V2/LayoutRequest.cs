/*
 * Input for a layout run: four required settings, plus gap policy, em size and gap widths that
 * fall back to defaults.
 */
using System.Text.Json.Serialization;

namespace Renvino.Typesetting.V2;

public sealed record LayoutRequest
{
    public required string LayoutProfileId { get; init; }

    public required SizeUm CanvasUm { get; init; }

    public required RectUm PrintableRectUm { get; init; }

    public required FontProfile FontProfile { get; init; }

    public GapPolicy GapPolicy { get; init; } = GapPolicy.Compact;

    public long NominalEmUm { get; init; } = 10000;

    /// <summary>
    /// The value is in permille, so 100 means one tenth.
    /// </summary>
    public int LetterGapPermille { get; init; } = 100;

    public int CompoundGapPermille { get; init; } = 100;
}
