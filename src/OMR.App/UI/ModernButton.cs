/*
 * Preconfigures RJButton with the app's custom design: 8-pixel rounded corners, the bold theme
 * font, right-to-left text and the icon placed before the text.
 */
using OMR.App.Modern.RJControls;
using System.Windows.Forms;

namespace OMR.App.UI
{
    public sealed class ModernButton : RJButton
    {
        public ModernButton()
        {
            Design = ButtonDesign.Custom;
            BorderRadius = 8;
            Font = Theme.FontBold;
            RightToLeft = RightToLeft.Yes;
            TextImageRelation = TextImageRelation.ImageBeforeText;
            IconSize = 22;
        }
    }
}
