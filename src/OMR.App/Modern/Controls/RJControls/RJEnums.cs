/*
 * Groups five enums of named choices for buttons, controls, labels, text boxes and text position;
 * none sets explicit values, so each member's integer follows its declaration order from zero.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace OMR.App.Modern.RJControls
{
    public enum ButtonDesign
    {
        Normal,
        IconButton,
        Metro,
        Confirm,
        Cancel,
        Delete,
        Custom
    }
    public enum ControlStyle
    {
        Glass,
        Solid
    }
    public enum LabelStyle
    {
        Normal,
        Description,
        Subtitle,
        Title,
        Title2,
        BarCaption,
        BarText,
        Custom
    }
    public enum TextBoxStyle
    {
        MatteBorder,
        FlaringBorder,
        MatteLine,
        FlaringLine
    }
    /// <summary>
    /// None is declared last, so a default TextPosition is Left (zero), not None.
    /// </summary>
    public enum TextPosition
    {
        Left,
        Right,
        Center,
        Sliding,
        None
    }
}
