/*
 * A dashboard that greets the current user, shows count cards and offers quick navigation buttons
 * to users who can operate. Each activation rebuilds the cards from COUNT queries against the
 * current database and refreshes the license line from the license manager's three flags. The
 * docked controls are stacked top to bottom in the order title, license line, cards and quick
 * actions, with the child-index order deciding the stacking.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Dapper;
using OMR.App.Forms;
using OMR.App.UI;
using OMR.Common.Logging;
using OMR.Core;
using OMR.Recognition;

namespace OMR.App.Views
{
    /// <summary>اللوحة الرئيسية: بطاقات إحصاء وإجراءات سريعة للمدير والموظف.</summary>
    public class DashboardView : BaseView
    {
        /// <summary>
        /// Used only to switch screens by key from the quick-action buttons.
        /// </summary>
        private readonly MainForm _main;
        private readonly FlowLayoutPanel _cards;
        private readonly Label _licenseState;

        public override string Title => "اللوحة الرئيسية";

        public DashboardView(MainForm main)
        {
            _main = main;
            // Reads the active session, so the view can be built only after a user session has
            // started.
            Label title = UiKit.Title("مرحباً، " + UserSession.Current.FullName);
            title.Location = new Point(10, 10);
            _licenseState = UiKit.Muted(string.Empty);
            _licenseState.Location = new Point(12, 52);

            _cards = new FlowLayoutPanel
            {
                Location = new Point(0, 90),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(4)
            };

            FlowLayoutPanel quick = new FlowLayoutPanel
            {
                Location = new Point(0, 310),
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight
            };
            _cards.SizeChanged += delegate { quick.Top = _cards.Bottom + 12; };
            // Operators see four buttons that jump to the templates, exams, scan and processing
            // screens.
            if (UserSession.CanOperate)
            {
                quick.Controls.Add(UiKit.Button("تصميم قالب جديد", Theme.Primary, (s, e) => _main.Navigate("templates")));
                quick.Controls.Add(UiKit.Button("إنشاء اختبار", Theme.Accent, (s, e) => _main.Navigate("exams")));
                quick.Controls.Add(UiKit.Button("مسح / استيراد أوراق", Theme.Success, (s, e) => _main.Navigate("scan")));
                quick.Controls.Add(UiKit.Button("بدء التصحيح", Theme.Warning, (s, e) => _main.Navigate("processing")));
            }

            AutoScroll = true;
            title.Dock = DockStyle.Top;
            _licenseState.Dock = DockStyle.Top;
            _licenseState.MaximumSize = new Size(700, 0);
            _cards.Dock = DockStyle.Top;
            quick.Dock = DockStyle.Top;
            quick.WrapContents = true;
            Controls.Add(title);
            Controls.Add(_licenseState);
            Controls.Add(_cards);
            Controls.Add(quick);
            // Docking lays out the highest child index first, so the title (index 3) sits at the
            // top and the quick actions (index 0) come last.
            Controls.SetChildIndex(quick, 0);
            Controls.SetChildIndex(_cards, 1);
            Controls.SetChildIndex(_licenseState, 2);
            Controls.SetChildIndex(title, 3);
            SizeChanged += delegate
            {
                // Capping the width makes the auto-sized panels wrap their cards and text.
                // Math.Max keeps the cap positive, so a width of 5 gives 1 rather than -5.
                _cards.MaximumSize = new Size(Math.Max(1, Width - 10), 0);
                _licenseState.MaximumSize = new Size(Math.Max(1, Width - 24), 0);
            };
        }

        public override void OnActivated()
        {
            _cards.SuspendLayout();
            while (_cards.Controls.Count > 0) _cards.Controls[0].Dispose();
            try
            {
                // Each count is a scalar COUNT(*) query through Dapper on one connection. The
                // status values are used as literals.
                using (IDbConnection cn = AppServices.Connections.Open())
                {
                    AddCard("الطلاب", cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Students"), Theme.Primary);
                    AddCard("القوالب", cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Templates"), Theme.Accent);
                    AddCard("الاختبارات", cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Exams"), Theme.Success);
                    AddCard("أوراق مصحّحة", cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Sheets WHERE Status IN (1,3)"), Theme.PrimaryDark);
                    AddCard("بانتظار المراجعة", cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Sheets WHERE Status = 2"), Theme.Warning);
                    AddCard("أخطاء تمييز", cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Sheets WHERE Status = 4"), Theme.Danger);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "فشل تحميل إحصائيات اللوحة");
            }
            _cards.ResumeLayout();

            // The license line shows as active only when all three flags are true.
            bool licensed = AsposeLicenseManager.OmrLicensed && AsposeLicenseManager.OcrLicensed && AsposeLicenseManager.PdfLicensed;
            _licenseState.Text = licensed
                ? "الترخيص مفعل"
                : "الترخيص غير مفعل. يرجى التواصل مع الدعم الفني.";
            _licenseState.ForeColor = licensed ? Theme.Success : Theme.Warning;
        }

        private void AddCard(string label, int value, Color color)
        {
            Panel card = UiKit.Card();
            // The width scales with the font but never drops below 210, so a FontScale of 1.25
            // gives 262. The height fits one big line, one base line and 44 pixels of padding.
            card.Size = new Size(Math.Max(210, (int)(210 * Theme.FontScale)), Theme.FontBig.Height + Theme.FontBase.Height + 44);
            card.Margin = new Padding(8);
            Panel stripe = new Panel { BackColor = color, Dock = DockStyle.Right, Width = 5 };
            Label num = new Label
            {
                Text = value.ToString("N0"), Font = Theme.FontBig, ForeColor = Theme.Text,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 12, 0)
            };
            Label lbl = new Label
            {
                Text = label, Font = Theme.FontBase, ForeColor = Theme.TextMuted,
                Dock = DockStyle.Bottom, Height = Theme.FontBase.Height + 6,
                TextAlign = ContentAlignment.TopLeft, Padding = new Padding(12, 0, 12, 0)
            };
            // The last control added docks first, so the stripe takes the right edge, the label
            // the bottom, and the number fills the rest.
            card.Controls.Add(num);
            card.Controls.Add(lbl);
            card.Controls.Add(stripe);
            _cards.Controls.Add(card);
        }
    }
}
