/*
 * Declares immutable value-equality records holding glyph placement data and a node's identifier
 * with its bounds.
 */
namespace Renvino.Typesetting.V2;

/// <summary>
/// GlyphId is nullable, so a placement may carry a grapheme without any glyph id.
/// </summary>
public sealed record GlyphPlacement(
    GlyphAnchor Anchor,
    string FontId,
    string FontSha256,
    string ShapingDirection,
    int? GlyphId,
    string Grapheme,
    RectUm CellRectUm,
    TransformMatrix Transform,
    RectUm ClipRectUm);

public sealed record LayoutNodeBounds(
    string NodeId,
    RectUm BoundsUm);
