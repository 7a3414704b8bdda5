namespace BubbleSheetStudio.Rendering;

/// <summary>
/// A single rendered bubble's position — either one option's bubble in a ChoiceGrid row, or one
/// digit's bubble within a specific column of a digit grid. Carries enough — its center and
/// radius — to draw an outline around it, and for the scanner to match a photographed form's
/// bubbles back to the design.
/// </summary>
public record BubblePosition(
    string BlockId,
    int ColumnIndex,        // which column this bubble sits in
    int RowIndex,           // which line within the block this bubble sits on
    string Value,
    double CenterXMm,
    double CenterYMm,
    double RadiusMm);
