/*
 * Read-only grid of recent audit entries: add, edit and delete do nothing. Each load fetches up to
 * 500 entries from the audit log, filtered by the search text unless it is blank.
 */
using System.Collections.Generic;
using OMR.Core.Entities;

namespace OMR.App.Views
{
    public class AuditView : CrudViewBase<AuditEntry>
    {
        public override string Title => "سجل التدقيق";

        public AuditView() : base(allowEdit: false) { }

        protected override void ConfigureColumns(System.Windows.Forms.DataGridView grid)
        {
            grid.Columns.Add("Time", "الوقت");
            grid.Columns.Add("User", "المستخدم");
            grid.Columns.Add("Action", "الإجراء");
            grid.Columns.Add("Details", "التفاصيل");
            // A fill weight of 220 against the default of 100 gives Details the widest share of
            // the grid.
            grid.Columns["Details"].FillWeight = 220;
        }

        protected override List<AuditEntry> LoadData(string search) =>
            AppServices.AuditLog.GetRecent(500, string.IsNullOrWhiteSpace(search) ? null : search);

        protected override object[] GetRow(AuditEntry a) =>
            new object[] { a.Timestamp.ToString("yyyy/MM/dd HH:mm:ss"), a.Username, a.Action, a.Details };

        protected override void OnAdd() { }
        protected override void OnEdit(AuditEntry item) { }
        protected override void OnDelete(AuditEntry item) { }
    }
}
