/*
 * Manages user accounts in a grid: adding, editing name, role and active flag, resetting
 * passwords, and deactivating accounts. Deletion only sets the account inactive and never removes
 * the row. Edit and deactivate refuse to leave no active admin, and they stop the signed-in user
 * from disabling or re-roling their own account.
 */
using OMR.App.UI;
using OMR.Common.Security;
using OMR.Core;
using OMR.Core.Entities;

namespace OMR.App.Views;

public class UsersView : CrudViewBase<User>
{
    public override string Title => "إدارة المستخدمين";
    /// <summary>
    /// Shared by the add and edit dialogs. The combo values are enum values cast to int, and they
    /// are cast back to UserRole when read.
    /// </summary>
    private static readonly (object Value, string Text)[] Roles =
    {
        ((int)UserRole.Admin, "مشرف"), ((int)UserRole.Operator, "مصحّح"), ((int)UserRole.Reviewer, "مراجع"),
    };

    public UsersView() : base(allowEdit: true)
    {
        Toolbar.Controls.Add(UiKit.GhostButton("إعادة تعيين كلمة المرور", (s, e) =>
        {
            // The result message from ResetPassword is shown whether the reset succeeds or fails.
            var u = Selected; if (u == null) { UiKit.Warn("حدد مستخدماً أولاً."); return; }
            using var dlg = new FieldDialog("إعادة تعيين كلمة مرور: " + u.Username).AddText("pass", "كلمة المرور الجديدة", required: true);
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            var r = AppServices.Auth.ResetPassword(u.Id, dlg.GetText("pass"));
            if (r.Success) UiKit.Info(r.Message); else UiKit.Error(r.Message);
        }));
    }

    /// <summary>
    /// Any role other than Admin or Operator gets the reviewer label.
    /// </summary>
    private static string RoleName(UserRole r) => r switch { UserRole.Admin => "مشرف", UserRole.Operator => "مصحّح", _ => "مراجع" };

    protected override void ConfigureColumns(DataGridView grid)
    {
        grid.Columns.Add("Username", "اسم المستخدم");
        grid.Columns.Add("FullName", "الاسم الكامل");
        grid.Columns.Add("Role", "الدور");
        grid.Columns.Add("Active", "نشِط");
    }
    protected override List<User> LoadData(string search)
    {
        var all = AppServices.Users.GetAll();
        // A blank search returns every user. Otherwise string.Contains matches case-sensitively on
        // username or full name.
        return string.IsNullOrWhiteSpace(search) ? all : all.Where(u => u.Username.Contains(search) || u.FullName.Contains(search)).ToList();
    }
    protected override object[] GetRow(User u) => new object[] { u.Username, u.FullName, RoleName(u.Role), u.IsActive ? "نعم" : "لا" };

    protected override void OnAdd()
    {
        using var dlg = new FieldDialog("إضافة مستخدم")
            .AddText("username", "اسم المستخدم", required: true)
            .AddText("fullname", "الاسم الكامل", required: true)
            .AddText("pass", "كلمة المرور", required: true)
            .AddCombo("role", "الدور", Roles, (int)UserRole.Operator);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // The duplicate-username check runs before Insert. The audit entry passes a null id
        // because the new user's id is not captured.
        if (AppServices.Users.GetByUsername(dlg.GetText("username")) != null) { UiKit.Warn("اسم المستخدم موجود مسبقاً."); return; }
        AppServices.Users.Insert(new User
        {
            Username = dlg.GetText("username"), FullName = dlg.GetText("fullname"),
            PasswordHash = PasswordHasher.Hash(dlg.GetText("pass")), Role = (UserRole)(int)dlg.GetComboValue("role"),
        });
        AppServices.Audit.Log("إضافة مستخدم", "User", null, dlg.GetText("username")); Reload();
    }

    protected override void OnEdit(User item)
    {
        using var dlg = new FieldDialog("تعديل مستخدم: " + item.Username)
            .AddText("fullname", "الاسم الكامل", item.FullName, required: true)
            .AddCombo("role", "الدور", Roles, (int)item.Role)
            .AddCheck("active", "نشِط", item.IsActive);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        var newRole = (UserRole)(int)dlg.GetComboValue("role");
        var active = dlg.GetCheck("active");
        // لا يجوز تعطيل/تنزيل آخر مشرف نشِط
        if (item.Role == UserRole.Admin && item.IsActive && (newRole != UserRole.Admin || !active) && AppServices.Users.CountAdmins() <= 1)
        { UiKit.Warn("لا يمكن تعطيل آخر مشرف نشِط في النظام."); return; }
        // Editing yourself may still change the full name, but not the role or the active flag.
        if (item.Id == UserSession.Current.Id && (newRole != item.Role || !active)) { UiKit.Warn("لا يمكنك تعطيل حسابك الحالي أو تغيير دوره."); return; }
        // The item is changed only after every check has passed, so a refused edit leaves it
        // untouched.
        item.FullName = dlg.GetText("fullname"); item.Role = newRole; item.IsActive = active;
        AppServices.Users.Update(item);
        AppServices.Audit.Log("تعديل مستخدم", "User", item.Id, item.Username); Reload();
    }

    protected override void OnDelete(User item)
    {
        // The checks run in this order: self, then last admin, then confirmation. A blocked case
        // never shows the confirm prompt.
        if (item.Id == UserSession.Current.Id) { UiKit.Warn("لا يمكنك تعطيل حسابك الحالي."); return; }
        if (item.Role == UserRole.Admin && item.IsActive && AppServices.Users.CountAdmins() <= 1) { UiKit.Warn("لا يمكن تعطيل آخر مشرف نشِط."); return; }
        if (!UiKit.Confirm($"تعطيل المستخدم «{item.Username}»؟")) return;
        AppServices.Users.SetActive(item.Id, false);
        AppServices.Audit.Log("تعطيل مستخدم", "User", item.Id, item.Username); Reload();
    }
}
