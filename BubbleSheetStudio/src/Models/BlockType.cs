/*
 * Kinds of design block: a plain label or one of four grid types.
 */
namespace BubbleSheetStudio.Models;

public enum BlockType
{
    Label,
    NumericDigitGrid,
    DateGrid,
    ChoiceGrid,
    LetterGrid
}
