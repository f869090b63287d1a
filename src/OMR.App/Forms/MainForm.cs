/*
 * Hosts the main application shell: a role-filtered sidebar, a numbered workflow strip and a title
 * bar, all of which route through Navigate. Navigate creates each screen once, wraps it in a
 * cached RJViewForm and displays it. _navButtons lists the views the current user may open;
 * Navigate ignores any key not in it, and the Ctrl+1…9 shortcuts index into it in menu order.
 * Cached views and forms live until the form is disposed, and closing is refused while a cached
 * ProcessingView reports it is running.
 */
using OMR.App.UI;
using OMR.App.Modern.RJControls;
using OMR.App.Modern.RJForms;
using OMR.App.Views;
using OMR.Core;
using OMR.Core.Entities;
using OMR.Common;
using OMR.Data.Repositories;
using OMR.Reporting;
namespace OMR.App.Forms;
public class MainForm : RJMainForm{
 /// <summary>
 /// Both caches use the view key and replace an entry only when the cached object has been
 /// disposed, so revisiting a screen reuses the same control and its state.
 /// </summary>
 private readonly Panel _sidebar;private Panel _content;private readonly System.Windows.Forms.Label _headerTitle;private Button? _activeButton;private readonly Dictionary<string,RJViewForm> _formCache=new();private readonly Dictionary<string,System.Windows.Forms.UserControl> _viewCache=new();private bool _sidebarCompact;
 /// <summary>
 /// Holds only sidebar buttons that have a view key, in top-to-bottom menu order once BuildSidebar
 /// finishes; the logout button is never added.
 /// </summary>
 private readonly List<(Button Button,string View)> _navButtons=new();private readonly System.Windows.Forms.ToolTip _navigationTips=new();
 /// <summary>
 /// Set only by the logout button and cleared again when closing is cancelled, so code reading it
 /// after the form closes can tell a logout from a plain close.
 /// </summary>
 public bool LogoutRequested{get;private set;}
 public MainForm(){
  Theme.Apply(this);Text="راصد نور — التصحيح الآلي";Icon=BrandAssets.CreateIcon();WindowState=System.Windows.Forms.FormWindowState.Maximized;MinimumSize=new System.Drawing.Size(960,640);KeyPreview=true;
// The sidebar width scales with the font but never drops below 240 pixels: at FontScale 1 it is
// max(240,220)=240, and at 1.25 it is 275.
_sidebar=pnlSideMenu;pnlSide.Width=Math.Max(240,(int)(220*Theme.FontScale));pnlSideMenuHeader.Visible=false;_sidebar.BackColor=Theme.Sidebar;_sidebar.Padding=System.Windows.Forms.Padding.Empty;
// The caption is placed by bounds rather than docked, leaving the left of the title bar for the
// user label at x 45 to 205; its width is the title bar width minus 340, but at least 100.
_headerTitle=lblCaption;_headerTitle.Font=Theme.FontSubtitle;_headerTitle.AutoSize=false;_headerTitle.Dock=System.Windows.Forms.DockStyle.None;_headerTitle.Bounds=new System.Drawing.Rectangle(230,0,Math.Max(100,pnlTitleBar.Width-340),pnlTitleBar.Height);_headerTitle.Anchor=System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Left|System.Windows.Forms.AnchorStyles.Right;_headerTitle.TextAlign=System.Drawing.ContentAlignment.MiddleLeft;_headerTitle.Padding=new System.Windows.Forms.Padding(8);
// The offline suffix appears only when remote authentication exists and its current session
// reports IsOffline; a null service or session shows just the name.
var user=new System.Windows.Forms.Label{Text=UserSession.Current.FullName+(AppServices.RemoteAuth?.Current?.IsOffline==true?" (دون اتصال)":""),Bounds=new System.Drawing.Rectangle(45,0,160,pnlTitleBar.Height),Anchor=System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Left,Font=Theme.FontSmall,ForeColor=System.Drawing.Color.White,TextAlign=System.Drawing.ContentAlignment.MiddleCenter};pnlTitleBar.Controls.Add(user);
var toggle=new UI.ModernButton{Text="",AccessibleName="طي أو توسيع القائمة الجانبية",Width=48,Dock=System.Windows.Forms.DockStyle.Right,IconChar=FontAwesome.Sharp.IconChar.Bars,IconColor=System.Drawing.Color.White,BackColor=Theme.Primary};toggle.Click+=(_,_)=>ToggleSidebar();_navigationTips.SetToolTip(toggle,toggle.AccessibleName);pnlDesktopHeader.Controls.Add(toggle);
  var nav=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Top,AutoSize=true,AutoSizeMode=System.Windows.Forms.AutoSizeMode.GrowAndShrink,FlowDirection=System.Windows.Forms.FlowDirection.LeftToRight,WrapContents=true,BackColor=Theme.SurfaceAlt,Padding=new System.Windows.Forms.Padding(12,4,12,4)};
  // Steps one to three appear only for users who can operate, matching the sidebar's visibility
  // flags, so Navigate's guard accepts every key this strip can send.
  if(UserSession.CanOperate){nav.Controls.Add(UiKit.GhostButton("١  إعداد القالب",(_,_)=>Navigate("templates")));nav.Controls.Add(UiKit.GhostButton("٢  إدخال الأوراق",(_,_)=>Navigate("scan")));nav.Controls.Add(UiKit.GhostButton("٣  التصحيح",(_,_)=>Navigate("processing")));}
  // SetChildIndex fixes the strip's place in the z-order, which decides where it docks among the
  // form's other docked controls.
  nav.Controls.Add(UiKit.GhostButton("٤  المراجعة",(_,_)=>Navigate("review")));nav.Controls.Add(UiKit.GhostButton("٥  النتائج",(_,_)=>Navigate("results")));Controls.Add(nav);Controls.SetChildIndex(nav,1);
// BuildSidebar must run before Navigate, because Navigate ignores keys missing from _navButtons;
// dashboard is visible to every role, so the first screen opens and _content is set before F5 can
// use it.
BuildSidebar();Navigate("dashboard");KeyDown+=OnShortcut;

// AutoEllipsis trims a long data root path instead of wrapping it in the 30-pixel bar.
var path=new System.Windows.Forms.Label{Dock=System.Windows.Forms.DockStyle.Bottom,Height=30,Font=Theme.FontSmall,BackColor=Theme.Surface,ForeColor=Theme.TextMuted,TextAlign=System.Drawing.ContentAlignment.MiddleLeft,Padding=new System.Windows.Forms.Padding(16,0,16,0),Text="مسار البيانات: "+AppPaths.Root,AutoEllipsis=true};
 Controls.Add(path); path.BringToFront();
 }
 /// <summary>
 /// Adds the logo, the scrollable menu and the logout button to the sidebar, filling _navButtons
 /// through NavButton as it goes.
 /// </summary>
 void BuildSidebar() {
     // PictureBox does not dispose its Image, so the handler frees the loaded logo when the box is
     // disposed.
     var logo=new System.Windows.Forms.PictureBox{Image=BrandAssets.Load("brand-logo.jpg"),SizeMode=System.Windows.Forms.PictureBoxSizeMode.Zoom,Dock=System.Windows.Forms.DockStyle.Top,Height=Math.Max(120,(int)(130*Theme.FontScale)),AccessibleName="شعار راصد نور"};logo.Disposed+=(_,_)=>logo.Image?.Dispose();
  // Each visible flag encodes the role rule: CanOperate for the working screens, IsAdmin for
  // administration, and true for dashboard, review and results.
  var items=new List<(string key,string text,string icon,bool visible)>{
   ("dashboard","اللوحة الرئيسية","\uE80F",true),("templates","قوالب الأوراق","\uE70F",UserSession.CanOperate),("exams","الاختبارات والمفاتيح","\uE7BC",UserSession.CanOperate),
   ("scan","المسح والاستيراد","\uE8FE",UserSession.CanOperate),("processing","المعالجة والتصحيح","\uE768",UserSession.CanOperate),("review","المراجعة اليدوية","\uE7B3",true),
   ("results","النتائج والتقارير","\uE9D9",true),("students","الطلاب","\uE716",UserSession.CanOperate),("teachers","المعلمون","\uE77B",UserSession.IsAdmin),
   ("subjects","المواد","\uE8F1",UserSession.IsAdmin),("classes","الفصول","\uE902",UserSession.IsAdmin),("users","المستخدمون","\uE7EF",UserSession.IsAdmin),
   ("audit","سجل التدقيق","\uE81C",UserSession.IsAdmin),("settings","الإعدادات","\uE713",UserSession.IsAdmin)};
  var items_panel=new Panel{Dock=System.Windows.Forms.DockStyle.Fill,AutoScroll=true,BackColor=Theme.Sidebar};
  // Top-docked controls added later dock first and sit nearer the top, so adding the visible items
  // in reverse leaves the first item at the top of the menu.
  foreach(var item in items.Where(i=>i.visible).Reverse())
  { var b=NavButton(item.text,item.key);b.Dock=System.Windows.Forms.DockStyle.Top;items_panel.Controls.Add(b); }
  _navButtons.Reverse(); // Ctrl+1…9 تتبع ترتيب القائمة من الأعلى
  // A null key keeps the logout button out of _navButtons and gives it the default icon from
  // NavigationIcon.
  var btnExit=NavButton("تسجيل الخروج",null);btnExit.Dock=System.Windows.Forms.DockStyle.Bottom;btnExit.ForeColor=System.Drawing.Color.FromArgb(255,170,170);
  // Declining the confirmation changes nothing; otherwise the logout is audited before Close, and
  // OnFormClosing may still cancel it and clear LogoutRequested.
  btnExit.Click+=(s,e)=>{if(!UiKit.Confirm("هل تريد تسجيل الخروج؟","تأكيد"))return;AppServices.Audit.Log("تسجيل خروج");LogoutRequested=true;Close();};
  _sidebar.Controls.Add(items_panel);
  _sidebar.Controls.Add(btnExit); _sidebar.Controls.Add(logo);
   
  
  // The Fill panel must be at the front of the z-order so it docks last and takes only the space
  // left between the Top-docked logo and the Bottom-docked logout button.
  items_panel.BringToFront();
 }
 /// <summary>
 /// Switches between a 72-pixel icon-only rail and the full width, with layout suspended so width,
 /// captions and logo visibility change in one pass; only PictureBoxes directly in the sidebar are
 /// hidden.
 /// </summary>
 private void ToggleSidebar(){_sidebarCompact=!_sidebarCompact;_sidebar.SuspendLayout();pnlSide.Width=_sidebarCompact?72:Math.Max(240,(int)(220*Theme.FontScale));_sidebar.Width=pnlSide.Width;SetNavigationCaption(_sidebar);foreach(var picture in _sidebar.Controls.OfType<System.Windows.Forms.PictureBox>())picture.Visible=!_sidebarCompact;_sidebar.ResumeLayout(true);}
 /// <summary>
 /// Recurses because the menu buttons sit inside the scroll panel, not directly in the sidebar;
 /// captions come back from Tag, where NavButton stored the original text.
 /// </summary>
 private void SetNavigationCaption(System.Windows.Forms.Control parent){
  foreach(System.Windows.Forms.Control control in parent.Controls){
   if(control is UI.ModernButton button){
    button.Text=_sidebarCompact?string.Empty:(string?)button.Tag;
    button.ImageAlign=_sidebarCompact?System.Drawing.ContentAlignment.MiddleCenter:System.Drawing.ContentAlignment.MiddleRight;
    button.Padding=new System.Windows.Forms.Padding(_sidebarCompact?0:14,0,_sidebarCompact?0:14,0);
   }else SetNavigationCaption(control);
  }
 }
 /// <summary>
 /// The default arm covers null and unknown keys, which is how the logout button gets its icon.
 /// </summary>
 private static FontAwesome.Sharp.IconChar NavigationIcon(string? key)=>key switch{
  "dashboard"=>FontAwesome.Sharp.IconChar.House,
  "templates"=>FontAwesome.Sharp.IconChar.CompassDrafting,
  "exams"=>FontAwesome.Sharp.IconChar.FileLines,
  "scan"=>FontAwesome.Sharp.IconChar.Print,
  "processing"=>FontAwesome.Sharp.IconChar.Gears,
  "review"=>FontAwesome.Sharp.IconChar.CheckDouble,
  "results"=>FontAwesome.Sharp.IconChar.ChartBar,
  "students"=>FontAwesome.Sharp.IconChar.UserGraduate,
  "teachers"=>FontAwesome.Sharp.IconChar.ChalkboardUser,
  "subjects"=>FontAwesome.Sharp.IconChar.Book,
  "classes"=>FontAwesome.Sharp.IconChar.School,
  "users"=>FontAwesome.Sharp.IconChar.UsersGear,
  "audit"=>FontAwesome.Sharp.IconChar.ClockRotateLeft,
  "settings"=>FontAwesome.Sharp.IconChar.Sliders,
  _=>FontAwesome.Sharp.IconChar.RightFromBracket
 };
 Button NavButton(string text,string? viewKey) {
  // Tag keeps the caption so compact mode can clear Text and restore it later; the height is the
  // larger of 44 and font height plus 20, e.g. 30+20=50.
  var b=new UI.ModernButton{Text=text,Tag=text,AccessibleName=text,TextAlign=System.Drawing.ContentAlignment.MiddleLeft,Padding=new System.Windows.Forms.Padding(14,0,14,0),FlatStyle=System.Windows.Forms.FlatStyle.Flat,ForeColor=Theme.SidebarText,BackColor=Theme.Sidebar,Font=Theme.FontBase,Height=Math.Max(44,Theme.FontBase.Height+20),Width=_sidebar.Width-22,Cursor=System.Windows.Forms.Cursors.Hand,RightToLeft=System.Windows.Forms.RightToLeft.Yes};
  _navigationTips.SetToolTip(b,text);
  b.IconChar=NavigationIcon(viewKey);
  b.IconColor=Theme.SidebarText;
  b.ImageAlign=System.Drawing.ContentAlignment.MiddleRight;
  b.BorderRadius=0;
  b.FlatAppearance.BorderSize=0;
  b.FlatAppearance.MouseOverBackColor=System.Drawing.Color.FromArgb(45,52,70);
  if(viewKey!=null){_navButtons.Add((b,viewKey));b.Click+=(_,_)=>Navigate(viewKey);} return b;
 }
 /// <summary>
 /// Shows the screen for key, reusing cached instances, then moves the active highlight to its
 /// sidebar button.
 /// </summary>
 public void Navigate(string key){
  // Keys without a registered button, including screens hidden for the user's role, are ignored,
  // which also guarantees the First lookup at the end finds a match.
  if(!_navButtons.Any(n=>n.View==key)) return;
  if(!_viewCache.TryGetValue(key,out var control) || control.IsDisposed){
   // CreateView returns null for keys it does not know, and in that case nothing changes.
   control=CreateView(key); if(control==null)return; control.Dock=System.Windows.Forms.DockStyle.Fill; _viewCache[key]=control;
  }
if(!_formCache.TryGetValue(key, out var viewForm) || viewForm.IsDisposed){
    // The wrapper's title falls back to the main form's Text when the view is not a BaseView.
    viewForm=new RJViewForm(control,(control as BaseView)?.Title??Text,NavigationIcon(key));
    _formCache[key]=viewForm;
}

// عرض شاشتك التشغيلية الخاصة بك من داخل الفورم المعزولة
DisplayChildForm(viewForm);
_content = viewForm.ContentPanel; // الحفاظ على المرجع البصري
_headerTitle.Text=viewForm.Text;

(control as BaseView)?.OnActivated();
  // The previous button's colour is reset first so only one sidebar button is highlighted at a
  // time.
  var active=_navButtons.First(n=>n.View==key).Button; if(_activeButton!=null)_activeButton.BackColor=Theme.Sidebar; active.BackColor=Theme.SidebarActive; _activeButton=active;
 }
 private System.Windows.Forms.UserControl? CreateView(string key)=>key switch
 {"dashboard"=>new DashboardView(this),"students"=>new StudentsView(),"teachers"=>new TeachersView(),"subjects"=>new SubjectsView(),"classes"=>new ClassesView(),
 "templates"=>new TemplatesView(),"exams"=>new ExamsView(),"scan"=>new ScanImportView(),"processing"=>new ProcessingView(),"review"=>new ReviewView(),"results"=>new ResultsView(),"users"=>new UsersView(),"audit"=>new AuditView(),"settings"=>new SettingsView(),
 _=>null};
 void OnShortcut(object? sender,System.Windows.Forms.KeyEventArgs e){
  // KeyPreview lets the form see F5 before the focused child; it reruns OnActivated on the first
  // control of the current content panel when that control is a BaseView.
  if(e.KeyCode==System.Windows.Forms.Keys.F5){(_content.Controls.Count>0?_content.Controls[0] as BaseView:null)?.OnActivated();e.Handled=true;return;}
  // Ctrl+1 to Ctrl+9 map to indices 0 to 8: for a user who neither operates nor administers, the
  // list is dashboard, review, results, so Ctrl+2 gives index 1 and opens review while Ctrl+5 is
  // ignored.
  if(!e.Control)return;int index=-1;if(e.KeyCode>=System.Windows.Forms.Keys.D1 && e.KeyCode<=System.Windows.Forms.Keys.D9)index=(int)e.KeyCode-(int)System.Windows.Forms.Keys.D1;
  if(index>=0 && index<_navButtons.Count){Navigate(_navButtons[index].View);e.Handled=true;}
 }
 protected override void Dispose(bool disposing)
 {
     if (disposing)
     {
         // تنظيف النوافذ المنشأة من الذاكرة لمنع تسريبها عند إغلاق البرنامج
         foreach (var f in _formCache.Values)
         {
             f.Dispose();
         }
         _formCache.Clear();
         foreach (var control in _viewCache.Values)
             control.Dispose();
         _viewCache.Clear();
  // The tooltip component was created by this form and is released with it.
  _navigationTips.Dispose();
     }
     base.Dispose(disposing);
 }
 protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
 {
     // Any close, from the logout button or the window, is refused while a cached processing view
     // reports IsRunning; LogoutRequested is cleared so a cancelled logout is not acted on later.
     if (_viewCache.Values.OfType<ProcessingView>().Any(view => view.IsRunning))
     {
         e.Cancel = true;
         LogoutRequested = false;
  UiKit.Warn("أوقف المعالجة وانتظر اكتمالها قبل إغلاق البرنامج أو تبديل الحساب.","تنبيه");
     }
     base.OnFormClosing(e);
 }
 static string RoleName(UserRole role)=>role==UserRole.Admin?"مشرف":(role==UserRole.Operator?"مصحّح":"مراجع");
}
