/*
 * Applies the theme's grid style to RJDataGridView, with customization on and 10-pixel rounded
 * corners.
 */
using System.Windows.Forms;
using OMR.App.Modern.RJControls;

namespace OMR.App.UI
{
    public sealed class ModernGrid : RJDataGridView
    {
        public ModernGrid()
        {
            Customizable = true;
            BorderRadius = 10;
            RowsDefaultCellStyle = new DataGridViewCellStyle();
            Theme.Style(this);
        }
    }
}
