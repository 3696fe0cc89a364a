/*
 * Holds parsed ribbon text as glyph groups, together with its writing mode, two-line direction and
 * optional segments.
 */
using Renvino.Domain.Models;

namespace Renvino.Domain.Text;

public sealed record ParsedRibbonText(
    IReadOnlyList<IReadOnlyList<StyledRibbonGlyph>> Groups,
    WritingMode WritingMode,
    TwoLineDirection TwoLineDirection,
    IReadOnlyList<RibbonTextSegment>? Segments = null)
{
    /// <summary>
    /// The result has no groups, and Segments stays null.
    /// </summary>
    public static ParsedRibbonText Empty(WritingMode writingMode, TwoLineDirection twoLineDirection)
        => new([], writingMode, twoLineDirection);
}
