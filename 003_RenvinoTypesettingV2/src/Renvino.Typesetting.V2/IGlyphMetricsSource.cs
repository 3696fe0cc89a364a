namespace Renvino.Typesetting.V2;

/// <summary>
/// Measurement source passed by the caller. Supplies the metrics of one
/// grapheme in a font profile for a shaping direction.
/// </summary>
public interface IGlyphMetricsSource
{
    /// <summary>
    /// The grapheme is a string because one cluster can span several UTF-16 chars.
    /// </summary>
    GlyphMetrics GetMetrics(FontProfile profile, string grapheme, string shapingDirection);
}
