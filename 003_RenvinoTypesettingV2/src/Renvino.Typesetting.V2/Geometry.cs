namespace Renvino.Typesetting.V2;

/// <summary>Width and height in micrometres.</summary>
public sealed record SizeUm(long Width, long Height);

/// <summary>Top-left origin and size in micrometres, y pointing down.</summary>
public sealed record RectUm(long X, long Y, long Width, long Height);

/// <summary>Font design units to micrometres, scale terms in parts per million.</summary>
public sealed record TransformMatrix(long M11Ppm, long M12Ppm, long M21Ppm, long M22Ppm, long DxUm, long DyUm);

/// <summary>The source grapheme a placed glyph comes from.</summary>
public sealed record GlyphAnchor(string NodeId, int GraphemeIndexInNode, SourceRange SourceRange, string Grapheme);
