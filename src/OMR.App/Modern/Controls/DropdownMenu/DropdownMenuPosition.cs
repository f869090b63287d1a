/*
 * Declares the four named placements for a dropdown menu, with TopRight as the zero default.
 */
namespace OMR.App.Modern;

public enum DropdownMenuPosition
{
    TopRight,
    BottomRight,
    LeftTop,
    LeftBottom
}
