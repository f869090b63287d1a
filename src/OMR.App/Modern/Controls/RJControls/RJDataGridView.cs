using System;
using System.Windows.Forms;
using OMR.App.Modern.Utils;
using OMR.App.UI;

namespace OMR.App.Modern.RJControls
{
    /// <summary>جدول بزوايا دائرية يأخذ شكل السمة ما لم يكن قابلاً للتخصيص.</summary>
    public class RJDataGridView : DataGridView
    {
        private int _borderRadius;

        /// <summary>عند false يُطبَّق شكل السمة على الجدول عند إنشائه.</summary>
        public bool Customizable { get; set; }

        public int BorderRadius
        {
            get => _borderRadius;
            set { _borderRadius = value; RoundedControl.Clip(this, value); }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            RoundedControl.Clip(this, _borderRadius);
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            if (!Customizable) Theme.Style(this);
        }
    }
}
