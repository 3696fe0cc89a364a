/*
 * Enumerations that select a ribbon side, phrase kind, two-line direction, auto-fit mode,
 * character-tool entry kind and writing mode for ribbon layout.
 */
using Renvino.Typesetting.V2;

namespace Renvino.Domain.Models;

public enum RibbonSideKind
{
    Sender,
    Occasion
}

public enum RibbonPhraseKind
{
    Sender,
    Occasion
}

public enum TwoLineDirection
{
    None,
    LeftToRight,
    RightToLeft
}

public enum AutoFitMode
{
    AutoFit,
    FixedSize,
    Manual
}

public enum CharacterToolEntryKind
{
    SpecialCharacter,
    JobTitle,
    ShrinkPhrase
}

public enum WritingMode
{
    Vertical,
    Horizontal,
    Rotated
}
