/*
 * Holds the two shaping-direction strings, and IsKnown accepts only those exact lowercase values,
 * returning false for null.
 */
namespace Renvino.Typesetting.V2;

/// <summary>LayoutPlanner가 glyph마다 기록하는 shaping 방향.</summary>
public static class GlyphShapingDirections
{
    public const string Vertical = "vertical";
    public const string Horizontal = "horizontal";

    public static bool IsKnown(string? value) => value is Vertical or Horizontal;
}
