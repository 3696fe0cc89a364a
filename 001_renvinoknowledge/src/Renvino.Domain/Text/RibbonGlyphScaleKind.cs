/*
 * Declares three glyph scaling kinds; Normal is zero, so it is the default value.
 */
namespace Renvino.Domain.Text;

public enum RibbonGlyphScaleKind
{
    Normal,
    Shrink,
    Enlarge
}
