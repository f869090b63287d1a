/*
 * Loads a template's designer project from its JSON, lets the user lay out elements on a page
 * measured in millimetres, and writes the result back to the template entity. Toolbox buttons,
 * canvas mouse drags, keyboard shortcuts and two property grids all change the shared _project,
 * and the undoable ones push a full JSON snapshot onto the undo stack first. Painting maps
 * millimetres to pixels through _zoom and a fixed 20-pixel page offset, and hit testing maps back
 * through ToMm. External projects, which are scanned sheets with a background image, get reading
 * regions drawn by dragging; other projects get elements dropped at a fixed spot. Save serializes
 * the project into the entity, clears history and resets the snapshot that the closing prompt
 * compares against.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OMR.App.Modern;
using OMR.App.UI;
using OMR.Common;
using OMR.Core.Designer;
using OMR.Common.Logging;
using OMR.Common.Utils;

namespace OMR.App.Forms
{
    /// <summary>
    /// Professional template designer: mixed-direction ToolStrip command bars, property inspector,
    /// explicit zoom control, keyboard-safe workflow and RTL-aware rendering.
    /// </summary>
    public class TemplateDesignerForm : RJDialogForm
    {
        /// <summary>
        /// The entity whose ProjectJson seeds _project; Save and Generate copy the edited project
        /// and page settings back into it.
        /// </summary>
        private readonly Core.Entities.Template _template;
        /// <summary>
        /// Not readonly because Undo and Redo replace it with a freshly deserialized copy, so
        /// element references held before a history jump no longer belong to the current project.
        /// </summary>
        private TemplateProject _project;
        /// <summary>
        /// Grid that Snap rounds to, and also the plain arrow-key nudge distance.
        /// </summary>
        private const double SnapStepMm = 1;
        /// <summary>
        /// Spacing of the drawn grid lines only; snapping uses SnapStepMm independently.
        /// </summary>
        private const double GridStepMm = 5;
        /// <summary>
        /// Holds references to elements of the current _project; a resize uses _selection[0] and
        /// only runs when exactly one element is selected.
        /// </summary>
        private readonly List<TemplateElement> _selection = new List<TemplateElement>();
        /// <summary>
        /// Whole-project JSON snapshots rather than per-change deltas, so undo restores by
        /// deserializing; PushUndo caps the depth.
        /// </summary>
        private readonly Stack<string> _undo = new Stack<string>();
        private readonly Stack<string> _redo = new Stack<string>();

        /// <summary>
        /// Pixels per millimetre; 3 is what the zoom box shows as 100%, and SetZoom clamps the
        /// value to 0.25–12.
        /// </summary>
        private float _zoom = 3f;
        private bool _showGrid = true;
        private bool _snap = true;

        /// <summary>
        /// Set on mouse down, consulted by mouse move, and reset to None on mouse up or by
        /// CancelDrawing.
        /// </summary>
        private DragMode _drag = DragMode.None;
        private Point _dragStart;
        /// <summary>
        /// Start point kept in both pixels, for the rubber rectangle, and millimetres, for move and
        /// resize deltas.
        /// </summary>
        private PointF _dragStartMm;
        /// <summary>
        /// Index into the array returned by Handles, 0–7 clockwise from the top-left corner, or -1
        /// when no resize is in progress.
        /// </summary>
        private int _resizeHandle = -1;
        private Rectangle _rubberRect;
        /// <summary>
        /// Element Id mapped to its rectangle at drag start; move and resize apply the total mouse
        /// delta to these originals each time, so snapping error does not build up across
        /// mouse-move events.
        /// </summary>
        private Dictionary<string, RectangleF> _dragOriginals;
        private string _dragUndo; // the project before a move or resize, pushed to undo on release only if the drag changed it
        /// <summary>
        /// Raised while HighlightLayer selects a list row, so the list's SelectedIndexChanged
        /// handler does not collapse a Ctrl multi-selection into one element.
        /// </summary>
        private bool _suppressLayerEvent;

        private enum DragMode { None, Move, Resize, Rubber, Create }

        private readonly Panel _canvasHost;
        private readonly DoubleBufferedPanel _canvas;
        private readonly PropertyGrid _properties;
        private readonly ListBox _layers;
        private readonly Label _statusLabel;
        private Image _backgroundImage;
        /// <summary>
        /// Element made by a toolbox button in external mode and not yet placed; while it is
        /// non-null, a press on the page starts a Create drag instead of selection.
        /// </summary>
        private TemplateElement _pendingElement;
        private TabControl _inspector;
        private PropertyGrid _pageProperties;
        private Label _workflowHint;
        private readonly ToolTip _toolTips = new ToolTip();
        /// <summary>
        /// Project JSON as of opening or the last save; FormClosing prompts only when the current
        /// serialization differs.
        /// </summary>
        private string _savedSnapshot;
        /// <summary>
        /// True while the zoom should follow the host size, so the host Resize handler refits;
        /// choosing a zoom percentage or fitting to width clears it.
        /// </summary>
        private bool _fitPage;
        /// <summary>
        /// Re-entry guard for FitPage, which changes AutoScroll and the zoom box and can be called
        /// again from the host Resize handler.
        /// </summary>
        private bool _fitting;
        private ToolStripComboBox _zoomDisplay;
        /// <summary>
        /// Set while FitPage rewrites the zoom box so its SelectedIndexChanged handler ignores the
        /// change.
        /// </summary>
        private bool _settingZoom;

        public TemplateDesignerForm(Core.Entities.Template template)
        {
            _template = template;
            // Falls back to an empty project named after the template when the stored JSON yields
            // null.
            _project = JsonHelper.Deserialize<TemplateProject>(template.ProjectJson) ?? new TemplateProject { Name = template.Name };
            Theme.Apply(this);
            Text = "مصمّم القوالب — " + template.Name;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(960, 640);
            KeyPreview = true;

            var sidebar = new Panel { Dock = DockStyle.Right, Width = 340, BackColor = Theme.Surface, Padding = new Padding(8) };
            var toolboxLabel = UiKit.Muted(_project.IsExternal ? "مناطق القراءة (ارسمها فوق الورقة):" : "إضافة عنصر:");
            toolboxLabel.Dock = DockStyle.Top;
            var toolbox = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 4, 0, 4)
            };
            toolbox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            toolbox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var colPrimary = Theme.Primary;
            var colGreen = Theme.Success;
            var colPurple = Color.FromArgb(123, 31, 162);
            var colOrange = Theme.Warning;
            var colTeacher = Color.FromArgb(230, 145, 56);
            var colRed = Theme.Danger;
            var colGrey = Color.FromArgb(69, 90, 100);
            var colTeal = Theme.Accent;
            var colSlate = Color.FromArgb(96, 125, 139);
            var colNeutral = Color.FromArgb(84, 110, 122);
            // External templates get reading-region tools with right-to-left options and presets
            // for fractional score rows; other templates get layout tools for sheets the program
            // generates.
            if (_project.IsExternal)
            {
                AddTool(toolbox, "اختيار من متعدد", colPrimary, () => new BubbleBlockElement { Width = 80, Height = 120, QuestionCount = 15, OptionsCount = 4, ArabicLabels = true, RtlOptions = true });
                AddTool(toolbox, "صح / خطأ", colGreen, () => new BubbleBlockElement { Width = 40, Height = 120, QuestionCount = 15, OptionsCount = 2, CustomLabelsCsv = "ص,خ", RtlOptions = true });
                AddTool(toolbox, "مزاوجة", colPurple, () => new BubbleBlockElement { Width = 120, Height = 90, QuestionCount = 10, OptionsCount = 11, ArabicLabels = true, RtlOptions = true });
                AddTool(toolbox, "درجات المعلم (مقالي)", colOrange, () => new ScoreBubbleElement { Width = 120, Height = 8 });
                AddTool(toolbox, "درجات إضافية (كسور)", colTeacher, () => new ScoreBubbleElement { Width = 26, Height = 8, ValuesCsv = "0.75,0.5,0.25" });
                AddTool(toolbox, "قيمة منطقية (غياب)", colRed, () => new BooleanElement { Width = 8, Height = 8 });
                AddTool(toolbox, "باركود (Code39/QR)", colGrey, () => new BarcodeElement { Width = 55, Height = 15 });
                AddTool(toolbox, "شبكة رقم الطالب", colTeal, () => new IdGridElement { Width = 60, Height = 60 });
                AddTool(toolbox, "حقل اسم (OCR)", colSlate, () => new TextFieldElement { Width = 90, Height = 10 });
            }
            else
            {
                AddTool(toolbox, "مجموعة أسئلة", colPrimary, () => new BubbleBlockElement { Width = 80, Height = 120, QuestionCount = 15 });
                AddTool(toolbox, "QR / باركود", colGrey, () => new BarcodeElement { Width = 24, Height = 30 });
                AddTool(toolbox, "شبكة رقم الطالب", colTeal, () => new IdGridElement { Width = 60, Height = 60 });
                AddTool(toolbox, "نص", colNeutral, () => new LabelElement { Width = 60, Height = 10 });
                AddTool(toolbox, "حقل معلومات", colSlate, () => new TextFieldElement { Width = 90, Height = 10 });
                AddTool(toolbox, "إجابة كتابية", colGreen, () => new WriteInElement { Width = 90, Height = 30 });
                // AddImageElement returns null when its file dialog is cancelled, and the click
                // handler then adds nothing.
                AddTool(toolbox, "صورة / شعار", colPurple, AddImageElement);
                AddTool(toolbox, "خط", colNeutral, () => new LineElement { Width = 80, Height = 1 });
                AddTool(toolbox, "صندوق", colNeutral, () => new BoxElement { Width = 60, Height = 40 });
                AddTool(toolbox, "درجات المعلم (مقالي)", colOrange, () => new ScoreBubbleElement { Width = 120, Height = 8 });
            }

            var propsLabel = UiKit.Muted("خصائص العنصر المحدد (أو الصفحة):");
            propsLabel.Dock = DockStyle.Top;
            _properties = new PropertyGrid
            {
                Dock = DockStyle.Fill,
                ToolbarVisible = false,
                HelpVisible = true,
                PropertySort = PropertySort.Categorized,
                Font = Theme.FontBase,
                ViewBackColor = Theme.Surface,
                ViewForeColor = Theme.Text,
                HelpBackColor = Theme.SurfaceAlt,
                HelpForeColor = Theme.Text
            };
            // Edits go through RecordPropertyChange to gain an undo entry; when the grid shows the
            // project itself (nothing selected), the page size may have changed, so the canvas is
            // refitted or re-zoomed before repainting.
            _properties.PropertyValueChanged += (s, e) =>
            {
                RecordPropertyChange(_properties, e);
                if (_properties.SelectedObject == _project)
                {
                    if (_fitPage) FitPage();
                    else SetZoom(_zoom);
                }
                SyncAndRepaint();
            };
            var layersLabel = UiKit.Muted("العناصر (الطبقات):");
            layersLabel.Dock = DockStyle.Bottom;
            _layers = new ListBox
            {
                Dock = DockStyle.Bottom,
                Height = 150,
                Font = Theme.FontSmall,
                BackColor = Theme.Surface,
                ForeColor = Theme.Text,
                RightToLeft = RightToLeft.Yes
            };
            // Picking a row replaces the whole selection with that row's element and shows it in
            // the property grid.
            _layers.SelectedIndexChanged += (s, e) =>
            {
                if (_suppressLayerEvent) return;
                var item = _layers.SelectedItem as LayerItem;
                if (item != null)
                {
                    _selection.Clear();
                    _selection.Add(item.Element);
                    _properties.SelectedObject = item.Element;
                    _canvas.Invalidate();
                }
            };

            // Designer inspector: compact multiline tabs.
            _inspector = new TabControl
            {
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.Yes,
                Font = Theme.FontBase,
                Multiline = true,
                RightToLeftLayout = true,
                Padding = new Point(8, 7)
            };
            var toolboxTab = InspectorPage("مناطق القراءة");
            var inspectTab = InspectorPage("الخصائص");
            var layersTab = InspectorPage("الطبقات");
            var pageTab = InspectorPage("الصفحة");
            var toolboxPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            toolboxPanel.Controls.Add(toolbox);
            toolboxPanel.Controls.Add(toolboxLabel);
            toolboxTab.Controls.Add(toolboxPanel);
            inspectTab.Controls.Add(_properties);
            _layers.Dock = DockStyle.Fill;
            _layers.ItemHeight = Math.Max(28, Theme.FontBase.Height + 10);
            layersTab.Controls.Add(_layers);
            _pageProperties = new PropertyGrid
            {
                Dock = DockStyle.Fill,
                SelectedObject = _project,
                ToolbarVisible = false,
                HelpVisible = true,
                Font = Theme.FontBase,
                ViewBackColor = Theme.Surface,
                ViewForeColor = Theme.Text
            };
            // This grid always shows the project, so every edit re-applies the zoom to resize the
            // canvas for a possibly changed paper size.
            _pageProperties.PropertyValueChanged += (sender, change) =>
            {
                RecordPropertyChange(_pageProperties, change);
                SetZoom(_zoom);
                SyncAndRepaint();
            };
            pageTab.Controls.Add(_pageProperties);
            _inspector.TabPages.AddRange(new[] { toolboxTab, inspectTab, layersTab, pageTab });
            sidebar.Controls.Add(_inspector);

            var topBar = new Panel { Dock = DockStyle.Top, Height = 116, BackColor = Theme.Surface };
            var commands = CommandBar();
            commands.Items.Add(Command("حفظ", (sender, args) => Save(false), Theme.Primary));
            commands.Items.Add(Command("توليد / تجهيز", (sender, args) => Generate(), Theme.Success));
            commands.Items.Add(Command("معاينة", (sender, args) => Preview()));
            commands.Items.Add(Command("فحص القالب", (sender, args) => ValidateTemplate()));
            if (_project.IsExternal)
                commands.Items.Add(Command("اكتشاف الفقاعات", (sender, args) => AutoDetectBubbles(), Theme.Warning));
            commands.Items.Add(new ToolStripSeparator());
            commands.Items.Add(Command("تراجع", (sender, args) => Undo()));
            commands.Items.Add(Command("إعادة", (sender, args) => Redo()));

            var designCommands = CommandBar();
            designCommands.Items.Add(Command("تحديد", (sender, args) => CancelDrawing()));
            designCommands.Items.Add(Command("نسخ", (sender, args) => CopySelection()));
            designCommands.Items.Add(Command("لصق", (sender, args) => PasteClipboard()));
            designCommands.Items.Add(Command("حذف", (sender, args) => DeleteSelection()));
            designCommands.Items.Add(Command("للأمام", (sender, args) => ReorderSelection(true)));
            designCommands.Items.Add(Command("للخلف", (sender, args) => ReorderSelection(false)));
            designCommands.Items.Add(new ToolStripSeparator());
            designCommands.Items.Add(Command("ملاءمة الصفحة", (sender, args) => FitPage()));
            designCommands.Items.Add(Command("ملاءمة العرض", (sender, args) => FitPage(true)));
            _zoomDisplay = new ToolStripComboBox { AutoSize = false, Width = 78, DropDownStyle = ComboBoxStyle.DropDownList };
            _zoomDisplay.Items.AddRange(new object[] { "50%", "75%", "100%", "125%", "150%", "200%" });
            _zoomDisplay.SelectedIndex = 2;
            // A manual choice leaves fit mode and turns scrolling back on; the percentage is taken
            // relative to 3 px/mm, so "150%" gives 3 × 150 / 100 = 4.5.
            _zoomDisplay.SelectedIndexChanged += (sender, args) =>
            {
                if (_settingZoom || _zoomDisplay.SelectedItem == null) return;
                _fitPage = false;
                _canvasHost.AutoScroll = true;
                SetZoom(3f * int.Parse(_zoomDisplay.SelectedItem.ToString().TrimEnd('%')) / 100f);
            };
            designCommands.Items.Add(_zoomDisplay);
            var gridButton = Command("الشبكة", (sender, args) => { _showGrid = !_showGrid; _canvas.Invalidate(); });
            // The grid starts on for generated sheets and off for external ones, and _showGrid is
            // synced to the button so the two start in agreement.
            gridButton.CheckOnClick = true; gridButton.Checked = !_project.IsExternal; _showGrid = gridButton.Checked;
            designCommands.Items.Add(gridButton);
            var snapButton = Command("المحاذاة", (sender, args) => _snap = !_snap);
            snapButton.CheckOnClick = true; snapButton.Checked = true;
            designCommands.Items.Add(snapButton);

            _workflowHint = new Label
            {
                Dock = DockStyle.Fill,
                Font = Theme.FontSmall,
                ForeColor = Theme.TextMuted,
                Padding = new Padding(12, 4, 12, 0),
                AutoEllipsis = true,
                Text = _project.IsExternal
                    ? "١ الصفحة   ←   ٢ ارسم مناطق القراءة   ←   ٣ اضبط الخصائص   ←   ٤ تحقق واحفظ"
                    : "أضف العناصر من اللوحة اليمنى • اسحب لتحريكها • Ctrl+S للحفظ • إعداد الورق في تبويب الصفحة"
            };
            // Docked controls are laid out starting from the last one added, so the main command
            // bar sits at the very top, the design bar below it, and the hint label fills what
            // remains.
            topBar.Controls.Add(_workflowHint);
            topBar.Controls.Add(designCommands);
            topBar.Controls.Add(commands);

            _canvasHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, RightToLeft = RightToLeft.No, BackColor = Theme.Background };
            _canvas = new DoubleBufferedPanel { BackColor = Theme.Background };
            _canvas.Paint += CanvasPaint;
            _canvas.MouseDown += CanvasMouseDown;
            _canvas.MouseMove += CanvasMouseMove;
            _canvas.MouseUp += CanvasMouseUp;
            _canvasHost.Controls.Add(_canvas);

            _statusLabel = new Label
            {
                Dock = DockStyle.Bottom,
                AutoSize = false,
                AutoEllipsis = true,
                Height = Math.Max(30, Theme.FontSmall.Height + 12),
                BackColor = Theme.Surface,
                ForeColor = Theme.TextMuted,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 10, 0),
                Font = Theme.FontSmall
            };

            // The sidebar is added last, so it takes the full height on the right; the top bar and
            // status label span only the remaining width, and the canvas host fills the middle.
            Controls.Add(_canvasHost);
            Controls.Add(_statusLabel);
            Controls.Add(topBar);
            Controls.Add(sidebar);
            KeyDown += OnKey;
            // Prompts only when the serialized project differs from the last saved snapshot;
            // Cancel keeps the form open, and a failed save is logged, reported and also cancels
            // the close.
            FormClosing += (s, e) =>
            {
                if (JsonHelper.Serialize(_project) == _savedSnapshot) return;
                DialogResult choice = RJMessageBox.Show(this, "هل تريد حفظ التغييرات قبل الإغلاق؟", "تغييرات غير محفوظة",
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                if (choice == DialogResult.Cancel) { e.Cancel = true; return; }
                if (choice == DialogResult.Yes)
                {
                    try { Save(true); }
                    catch (Exception ex) { Log.Error(ex, "فشل حفظ القالب"); UiKit.Error("تعذر الحفظ: " + ex.Message, "خطأ"); e.Cancel = true; }
                }
            };
            // The background is loaded before the first zoom so the first paint has it; the
            // snapshot is taken after setup so an unedited designer counts as unchanged.
            LoadBackgroundImage();
            SetZoom(_zoom);
            RefreshLayers();
            _properties.SelectedObject = _project;
            _savedSnapshot = JsonHelper.Serialize(_project);
            // Fitting waits for Shown because FitPage returns early while the host is under 80
            // pixels in either direction, as it is before layout.
            Shown += (sender, args) => FitPage();
            // Only page-fit mode follows the window; width fit and manual zoom keep their value.
            _canvasHost.Resize += (sender, args) => { if (_fitPage) FitPage(); };
        }

        private static TabPage InspectorPage(string title)
        {
            return new TabPage(title) { BackColor = Theme.Surface, ForeColor = Theme.Text, Padding = new Padding(6), AutoScroll = true };
        }

        private static ToolStrip CommandBar()
        {
            return new ToolStrip
            {
                Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, AutoSize = false, Height = 40,
                RightToLeft = RightToLeft.Yes, Font = Theme.FontBase, BackColor = Theme.Surface, ForeColor = Theme.Text,
                CanOverflow = true, Padding = new Padding(6, 2, 6, 2)
            };
        }

        /// <summary>
        /// In the dark theme the given accent colour is ignored and every command uses the theme
        /// text colour.
        /// </summary>
        private static ToolStripButton Command(string title, EventHandler handler, Color? color = null)
        {
            var button = new ToolStripButton(title)
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                AutoToolTip = false,
                ToolTipText = title,
                AccessibleName = title,
                ForeColor = Theme.Dark ? Theme.Text : color ?? Theme.Text,
                Padding = new Padding(8, 3, 8, 3)
            };
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Zoom is the host size minus a 60-pixel margin divided by the page size; for example a
        /// 900×700 host and a 210×297 mm page give zoomX = 840 / 210 = 4 and zoomY = 640 / 297 ≈
        /// 2.15, so page fit uses 2.15 and shows round(2.15 / 3 × 100) = 72%. Page fit turns
        /// scrolling off and follows resizes; width fit uses zoomX, keeps scrolling and does not
        /// follow resizes.
        /// </summary>
        private void FitPage(bool widthOnly = false)
        {
            if (_fitting || _canvasHost.ClientSize.Width < 80 || _canvasHost.ClientSize.Height < 80) return;
            _fitting = true;
            _canvasHost.AutoScroll = widthOnly;
            _fitPage = !widthOnly;
            // The scroll position is reset both before and after SetZoom because resizing the
            // canvas can move it.
            _canvasHost.AutoScrollPosition = Point.Empty;
            float zoomX = (_canvasHost.ClientSize.Width - 60f) / (float)_project.PageWidthMm;
            float zoomY = (_canvasHost.ClientSize.Height - 60f) / (float)_project.PageHeightMm;
            SetZoom(widthOnly ? zoomX : Math.Min(zoomX, zoomY));
            _canvasHost.AutoScrollPosition = Point.Empty;
            _settingZoom = true;
            string actualZoomLabel = Math.Round(_zoom / 3f * 100f) + "%";
            // The box starts with six fixed percentages; each fit inserts its exact value at the
            // top and, from the second fit on, first removes the previous one, so at most one
            // extra entry exists.
            if (_zoomDisplay.Items.Count > 6) _zoomDisplay.Items.RemoveAt(0);
            _zoomDisplay.Items.Insert(0, actualZoomLabel);
            _zoomDisplay.SelectedIndex = 0;
            _zoomDisplay.ToolTipText = "التكبير الحالي: " + actualZoomLabel;
            _settingZoom = false;
            _fitting = false;
            _statusLabel.Text = string.Format("{0} • {1} × {2} مم • تكبير {3}%", _project.PaperSize, _project.PageWidthMm, _project.PageHeightMm, Math.Round(_zoom / 3f * 100f));
        }

        /// <summary>
        /// Serves Escape, the select command and history jumps: it drops any pending tool and drag,
        /// releases mouse capture and restores the normal cursor.
        /// </summary>
        private void CancelDrawing()
        {
            _pendingElement = null;
            _drag = DragMode.None;
            _canvas.Capture = false;
            _canvas.Cursor = Cursors.Default;
            _canvas.Invalidate();
            _workflowHint.Text = "اختر منطقة لضبط خصائصها • مناطق القراءة لا تغير الصورة الأصلية • Ctrl+S للحفظ";
        }

        /// <summary>
        /// By the time this event fires the grid has already written the new value, so the method
        /// writes OldValue back into every selected object, pushes an undo snapshot of that earlier
        /// state, then writes the new value again. The new value is read from the first target and
        /// applied to all of them.
        /// </summary>
        private void RecordPropertyChange(PropertyGrid grid, PropertyValueChangedEventArgs change)
        {
            // Nothing is recorded when the change has no property descriptor or the grid shows
            // nothing.
            if (change.ChangedItem.PropertyDescriptor == null || grid.SelectedObject == null) return;
            // مع تحديد عدة عناصر يُعاد كل عنصر بواصف خاصيته هو، لا بواصف الصف المشترك
            var targets = grid.SelectedObjects.Select(o => (o, property: System.ComponentModel.TypeDescriptor.GetProperties(o)[change.ChangedItem.PropertyDescriptor.Name])).ToArray();
            object newValue = targets[0].property.GetValue(targets[0].o);
            foreach (var (o, property) in targets) property.SetValue(o, change.OldValue);
            PushUndo();
            foreach (var (o, property) in targets) property.SetValue(o, newValue);
        }

        protected override void Dispose(bool disposing)
        {
            // The owned background bitmap and tooltip component are released only on explicit
            // disposal.
            if (disposing) { _backgroundImage?.Dispose(); _toolTips.Dispose(); }
            base.Dispose(disposing);
        }

        private void LoadBackgroundImage()
        {
            // The previous bitmap is disposed before any early return, so a project that is no
            // longer external or whose file is gone ends up with no background.
            _backgroundImage?.Dispose();
            _backgroundImage = null;

            // Only external projects with an existing background file get an image; a load failure
            // is logged as a warning and leaves the canvas without a background.
            if (!_project.IsExternal || string.IsNullOrEmpty(_project.BackgroundImagePath) || !System.IO.File.Exists(_project.BackgroundImagePath))
                return;
            try
            {
                // اجعل الصورة مستقلة عن الملف. نسخة معزولة تتيح تبديل الخلفية أو حذفها أثناء العمل دون ثبات العرض على قفل الملف.
                using (var stream = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(_project.BackgroundImagePath)))
                using (var original = Image.FromStream(stream))
                    _backgroundImage = new Bitmap(original);
            }
            catch (Exception ex) { Log.Warn("تعذّر تحميل خلفية القالب: {Error}", ex.Message); }
        }

        // ------------------------------------------------------------------------------ Toolbox

        private void AddTool(TableLayoutPanel toolbox, string text, Color color, Func<TemplateElement> factory)
        {
            var button = new ModernButton
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.SurfaceAlt,
                ForeColor = Theme.Dark ? Theme.Text : color,
                Font = Theme.FontSmall,
                Dock = DockStyle.Fill,
                Height = Math.Max(68, Theme.FontBase.Height * 2 + 20),
                AccessibleName = text,
                Margin = new Padding(3),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false,
                TextAlign = ContentAlignment.MiddleCenter
            };
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = color;
            button.FlatAppearance.MouseOverBackColor = Theme.Dark ? Theme.Background : ControlPaint.Light(color, 0.85f);
            _toolTips.SetToolTip(button, _project.IsExternal
                ? "اختر الأداة ثم اسحب مستطيلاً فوق منطقة القراءة. Esc للإلغاء."
                : "إضافة العنصر ثم ضبطه من تبويب الخصائص.");
            // Buttons fill a two-column grid: each even index opens a new row, so index 4 starts
            // row 2 in column 0 and index 5 joins it in column 1.
            int index = toolbox.Controls.Count;
            if (index % 2 == 0)
            {
                toolbox.RowCount++;
                toolbox.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(74, Theme.FontBase.Height * 2 + 26)));
            }
            toolbox.Controls.Add(button, index % 2, index / 2);
            // In external mode the element is only held as pending and placed later by a Create
            // drag. Otherwise an undo snapshot is pushed before the change, and the element gets a
            // unique name, a spot at 20,20 mm, the top z-order and, for question blocks, numbering
            // after all existing questions.
            button.Click += (s, e) =>
            {
                TemplateElement element = factory();
                if (element == null) return;
                if (_project.IsExternal)
                {
                    _pendingElement = element;
                    _canvas.Cursor = Cursors.Cross;
                    _workflowHint.Text = "ارسم منطقة «" + text + "» فوق الورقة بالسحب • Esc لإلغاء الأداة";
                    return;
                }
                PushUndo();
                element.Name = _project.NextName(NamePrefix(element));
                element.X = 20; element.Y = 20;
                // One above the highest z-order; the empty case is handled separately because Max
                // throws on an empty sequence.
                element.ZOrder = _project.Elements.Count == 0 ? 0 : _project.Elements.Max(x0 => x0.ZOrder) + 1;
                if (element is BubbleBlockElement bb) bb.StartNumber = _project.TotalQuestions + 1;
                _project.Elements.Add(element);
                Select(element);
                SyncAndRepaint();
            };
        }

        /// <summary>
        /// Gives the type-specific prefix handed to NextName; BoxElement and any type not tested
        /// here get the last prefix.
        /// </summary>
        private static string NamePrefix(TemplateElement e)
        {
            if (e is BubbleBlockElement) return "مجموعة";
            if (e is BarcodeElement) return "رمز";
            if (e is IdGridElement) return "شبكة";
            if (e is LabelElement) return "نص";
            if (e is TextFieldElement) return "حقل";
            if (e is WriteInElement) return "كتابة";
            if (e is ImageElement) return "صورة";
            if (e is LineElement) return "خط";
            if (e is ScoreBubbleElement) return "درجات";
            if (e is BooleanElement) return "منطقي";
            return "صندوق";
        }

        /// <summary>
        /// Keeps a reference to the chosen file path; the file is read again from that path
        /// whenever the element is painted.
        /// </summary>
        private TemplateElement AddImageElement()
        {
            using (var dialog = new OpenFileDialog { Filter = "صور|*.png;*.jpg;*.jpeg;*.bmp" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                return new ImageElement { ImagePath = dialog.FileName, Width = 30, Height = 30 };
            }
        }

        // ------------------------------------------------------------------------------ Canvas rendering

        private void SetZoom(float zoom)
        {
            // The canvas is the page at the clamped zoom plus 40 pixels, matching the 20-pixel
            // page offset on each side; an A4 page at zoom 3 gives 670×931. It is centred
            // horizontally when narrower than the host, otherwise placed at 0 so the host scrolls.
            _zoom = Math.Max(0.25f, Math.Min(12f, zoom));
            _canvas.Size = new Size((int)(_project.PageWidthMm * _zoom) + 40, (int)(_project.PageHeightMm * _zoom) + 40);
            _canvas.Location = new Point(Math.Max(0, (_canvasHost.ClientSize.Width - _canvas.Width) / 2), 0);
            _canvas.Invalidate();
        }

        /// <summary>
        /// All millimetre-to-pixel conversions go through this rectangle, whose origin is 20 pixels
        /// in from the canvas corner.
        /// </summary>
        private RectangleF PageRect => new RectangleF(20, 20, (float)(_project.PageWidthMm * _zoom), (float)(_project.PageHeightMm * _zoom));

        private RectangleF ToScreen(TemplateElement e)
        {
            return new RectangleF(PageRect.X + (float)(e.X * _zoom), PageRect.Y + (float)(e.Y * _zoom), (float)(e.Width * _zoom), (float)(e.Height * _zoom));
        }

        /// <summary>
        /// Inverse of ToScreen: at zoom 3 the pixel (80,50) maps to ((80−20)/3, (50−20)/3) =
        /// (20,10) mm; points off the page give negative or oversized values.
        /// </summary>
        private PointF ToMm(Point screen)
        {
            return new PointF((screen.X - PageRect.X) / _zoom, (screen.Y - PageRect.Y) / _zoom);
        }

        /// <summary>
        /// Layers are painted back to front: shadow, white page, background stretched to the page,
        /// border, margin guide for generated sheets, grid, visible elements by ascending z-order,
        /// selection outlines with handles, and finally the rubber or create rectangle.
        /// </summary>
        private void CanvasPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            RectangleF page = PageRect;
            using (var shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0))) g.FillRectangle(shadow, page.X + 4, page.Y + 4, page.Width, page.Height);
            g.FillRectangle(Brushes.White, page);
            if (_backgroundImage != null) g.DrawImage(_backgroundImage, page);
            g.DrawRectangle(Pens.Gray, page.X, page.Y, page.Width, page.Height);

            if (!_project.IsExternal && _project.MarginMm > 0)
            {
                float m = (float)(_project.MarginMm * _zoom);
                using (var pen = new Pen(Color.FromArgb(120, 25, 118, 210)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    g.DrawRectangle(pen, page.X + m, page.Y + m, page.Width - 2 * m, page.Height - 2 * m);
            }
            if (_showGrid)
            {
                using (var pen = new Pen(Color.FromArgb(28, 0, 0, 160)))
                {
                    // Lines start one step in and stop before the page edge, so none is drawn over
                    // the border.
                    for (double x = GridStepMm; x < _project.PageWidthMm; x += GridStepMm) g.DrawLine(pen, page.X + (float)(x * _zoom), page.Y, page.X + (float)(x * _zoom), page.Bottom);
                    for (double y = GridStepMm; y < _project.PageHeightMm; y += GridStepMm) g.DrawLine(pen, page.X, page.Y + (float)(y * _zoom), page.Right, page.Y + (float)(y * _zoom));
                }
            }

            foreach (TemplateElement element in _project.Elements.Where(el => el.Visible).OrderBy(el => el.ZOrder))
                DrawElement(g, element);

            foreach (TemplateElement element in _selection)
            {
                RectangleF r = ToScreen(element);
                using (var pen = new Pen(Theme.Primary, 1.6f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                foreach (RectangleF h in Handles(r)) g.FillRectangle(Brushes.White, h);
                using (var pen = new Pen(Theme.Primary))
                    foreach (RectangleF h in Handles(r)) g.DrawRectangle(pen, h.X, h.Y, h.Width, h.Height);
            }
            if (_drag == DragMode.Rubber || _drag == DragMode.Create)
            {
                using (var pen = new Pen(Theme.Accent) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot }) g.DrawRectangle(pen, _rubberRect);
            }
        }

        /// <summary>
        /// Each element type gets a preview drawn in its screen rectangle; a type not matched by
        /// any case is not drawn.
        /// </summary>
        private void DrawElement(Graphics g, TemplateElement element)
        {
            RectangleF r = ToScreen(element);
            switch (element)
            {
                case BubbleBlockElement b: DrawBubbleBlock(g, b, r); break;
                case BarcodeElement barcode:
                    // On external sheets a barcode is only a translucent reading region over the
                    // scanned image; on generated sheets a checker square of the smaller side
                    // stands in for the code.
                    if (_project.IsExternal)
                    {
                        using (var fill = new SolidBrush(Color.FromArgb(28, 156, 39, 176))) g.FillRectangle(fill, r);
                        using (var border = new Pen(Color.FromArgb(156, 39, 176), 1.6f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                            g.DrawRectangle(border, r.X, r.Y, r.Width, r.Height);
                        DrawRtlText(g, "باركود: " + barcode.Caption, Theme.FontSmall, r.X, r.Y, r.Width, r.Height, 1);
                    }
                    else
                    {
                        using (var hatch = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.SmallCheckerBoard, Color.Black, Color.White))
                            g.FillRectangle(hatch, r.X, r.Y, Math.Min(r.Width, r.Height), Math.Min(r.Width, r.Height));
                        DrawRtlText(g, barcode.Caption, Theme.FontSmall, r.X, r.Bottom - 14, r.Width, 14, 1);
                    }
                    break;
                case IdGridElement grid: DrawIdGrid(g, grid, r); break;
                case LabelElement label:
                {
                    // Converts points to pixels using about 2.83 points per millimetre; 12 pt at
                    // zoom 3 gives 12 × 3 / 2.83 ≈ 12.7 px, with a floor of 6 px.
                    float px = (float)(label.FontSizePt * _zoom / 2.83);
                    using (var font = new Font("Segoe UI", Math.Max(6, px), label.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
                        DrawRtlText(g, label.Text, font, r.X, r.Y, r.Width, r.Height, label.Alignment);
                    break;
                }
                case TextFieldElement field:
                {
                    DrawRtlText(g, field.Label, Theme.FontSmall, r.X, r.Y, r.Width, r.Height / 2, 0);
                    g.DrawLine(Pens.Black, r.X + 4, r.Bottom - 3, r.Right - 4, r.Bottom - 3);
                    if (field.ReadWithOcr)
                    {
                        using (var pen = new Pen(Theme.Accent) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    }
                    break;
                }
                case WriteInElement write:
                {
                    DrawRtlText(g, write.Label, Theme.FontSmall, r.X, r.Y, r.Width, 16, 0);
                    for (int i = 1; i <= write.LinesCount; i++)
                    {
                        // Lines are spaced evenly below a 16-pixel label band; at a height of 90
                        // px with 3 lines they fall at about Y+38.7, Y+63.3 and Y+88, and a count
                        // of zero draws none.
                        float y = r.Y + 16 + (r.Height - 16) * i / write.LinesCount - 2;
                        g.DrawLine(Pens.Black, r.X + 4, y, r.Right - 4, y);
                    }
                    break;
                }
                case ImageElement image:
                {
                    if (!string.IsNullOrEmpty(image.ImagePath) && System.IO.File.Exists(image.ImagePath))
                    {
                        // The file is opened on every paint and disposed straight away; a load
                        // failure shows a red outline, and a missing file shows a grey
                        // placeholder.
                        try { using (var img = Image.FromFile(image.ImagePath)) g.DrawImage(img, r); }
                        catch (Exception) { g.DrawRectangle(Pens.Red, r.X, r.Y, r.Width, r.Height); }
                    }
                    else { g.DrawRectangle(Pens.Gray, r.X, r.Y, r.Width, r.Height); DrawRtlText(g, "صورة", Theme.FontSmall, r.X, r.Y, r.Width, r.Height, 1); }
                    break;
                }
                case LineElement line:
                    // Thickness in millimetres becomes pixels with a 1-pixel floor; a horizontal
                    // line runs along the top edge, otherwise along the left edge.
                    using (var pen = new Pen(Color.Black, Math.Max(1f, (float)(line.ThicknessMm * _zoom)))) {
                        if (line.Horizontal) g.DrawLine(pen, r.X, r.Y, r.Right, r.Y); else g.DrawLine(pen, r.X, r.Y, r.X, r.Bottom);
                    }
                    break;
                case BoxElement box:
                    using (var pen = new Pen(Color.Black, Math.Max(1f, (float)(box.BorderMm * _zoom)))) g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    break;
                case ScoreBubbleElement scoreRow:
                    DrawScoreBubbles(g, scoreRow, r);
                    break;
                case BooleanElement boolean:
                    // The circle is 80% of the smaller side and centred, and the caption below is
                    // widened by 20 pixels each side so short boxes still show it.
                    float size = Math.Min(r.Width, r.Height) * 0.8f;
                    using (var pen = new Pen(Theme.Danger, 2))
                        g.DrawEllipse(pen, r.X + (r.Width - size) / 2, r.Y + (r.Height - size) / 2, size, size);
                    DrawRtlText(g, boolean.Purpose == BooleanPurpose.Absence ? "غياب" : "نعم/لا", Theme.FontSmall, r.X - 20, r.Bottom, r.Width + 40, 14, 1);
                    break;
            }
        }

        /// <summary>
        /// Columns share the width equally and the diameter is the smaller of 72% of the height and
        /// 80% of a column; with no values only an orange outline is drawn. With RtlOrder, value i
        /// is placed in mirrored column Count−1−i, so for three values the first lands in the
        /// rightmost slot.
        /// </summary>
        private void DrawScoreBubbles(Graphics g, ScoreBubbleElement scoreRow, RectangleF rect)
        {
            using (var fill = new SolidBrush(Color.FromArgb(24, 245, 124, 0))) g.FillRectangle(fill, rect);
            var values = scoreRow.Values;
            if (values.Count == 0) { g.DrawRectangle(Pens.Orange, rect.X, rect.Y, rect.Width, rect.Height); return; }
            float columnWidth = rect.Width / values.Count;
            float diameter = Math.Min(rect.Height * 0.72f, columnWidth * 0.8f);
            if (diameter < 2) diameter = 2;
            using (var font = new Font("Segoe UI", Math.Max(5, diameter * 0.45f), GraphicsUnit.Pixel))
            using (var border = new Pen(Color.FromArgb(200, 120, 60, 0)))
            {
                for (int i = 0; i < values.Count; i++)
                {
                    // الصف المقالي يُقرأ من اليمين.
                    int index = scoreRow.RtlOrder ? values.Count - 1 - i : i;
                    float x = rect.X + index * columnWidth + (columnWidth - diameter) / 2;
                    float y = rect.Y + (rect.Height - diameter) / 2;
                    g.DrawEllipse(border, x, y, diameter, diameter);
                    // Labels appear only above 8 pixels; "0.##" drops trailing zeros, so 0.50
                    // shows as "0.5" and 1 as "1".
                    if (diameter > 8)
                    {
                        string label = values[i].ToString("0.##");
                        SizeF size = g.MeasureString(label, font);
                        g.DrawString(label, font, Brushes.Black, x + (diameter - size.Width) / 2, y + (diameter - size.Height) / 2);
                    }
                }
            }
        }

        /// <summary>
        /// Questions run top to bottom and then continue in the next column to the left, with
        /// column 0 at the right edge. For example, 15 questions in 2 columns give ceil(15/2) = 8
        /// rows, so question index 8 starts column 1 at row 0.
        /// </summary>
        private void DrawBubbleBlock(Graphics g, BubbleBlockElement b, RectangleF rect)
        {
            using (var fill = new SolidBrush(Color.FromArgb(12, 25, 118, 210))) g.FillRectangle(fill, rect);
            int columns = Math.Max(1, b.Columns);
            int rows = (int)Math.Ceiling((double)b.QuestionCount / columns);
            float columnWidth = rect.Width / columns;
            float rowHeight = rect.Height / rows;
            var labels = b.OptionLabels;

            using (var font = new Font("Segoe UI", Math.Max(5.5f, rowHeight * 0.42f), GraphicsUnit.Pixel))
            {
                float diameter;
                // External mode treats the rectangle as the bubbles alone: each column is split
                // evenly among options, and the question number is drawn just outside, to the
                // right of the column.
                if (_project.IsExternal)
                {
                    // المستطيل = منطقة القراءة بالكامل: الفقاعات داخل شريط الأرقام.
                    float optionWidth = columnWidth / b.OptionsCount;
                    diameter = Math.Min(rowHeight * 0.72f, optionWidth * 0.72f);
                    if (diameter < 2) diameter = 2;
                    for (int q = 0; q < b.QuestionCount; q++)
                    {
                        int column = q / rows;
                        int row = q % rows;
                        float columnRight = rect.Right - column * columnWidth;
                        float y = rect.Y + row * rowHeight + rowHeight / 2;
                        for (int o = 0; o < b.OptionsCount; o++)
                        {
                            // With RtlOptions, option o sits in slot o counted from the right;
                            // otherwise the slots are mirrored, while the label still comes from
                            // labels[o].
                            int index = b.RtlOptions ? o : b.OptionsCount - 1 - o;
                            float centerX = columnRight - (index + 0.5f) * optionWidth;
                            g.DrawEllipse(Pens.Black, centerX - diameter / 2, y - diameter / 2, diameter, diameter);
                            if (diameter > 7)
                            {
                                string label = labels[o];
                                SizeF size = g.MeasureString(label, font);
                                g.DrawString(label, font, Brushes.Gray, centerX - size.Width / 2, y - size.Height / 2);
                            }
                        }
                        int number = b.StartNumber + q;
                        string numberText = number.ToString();
                        SizeF numberSize = g.MeasureString(numberText, font);
                        g.DrawString(numberText, font, Brushes.Gray, columnRight + 3, y - numberSize.Height / 2);
                    }
                    return;
                }

                // On generated sheets the visual reference follows the physical reading order: number first, then the options.
                int last = b.StartNumber + b.QuestionCount - 1;
                float numberWidth = g.MeasureString(last.ToString(), font).Width + 4;
                float optionSpace = columnWidth - numberWidth - 6;
                diameter = Math.Min(rowHeight * 0.72f, optionSpace / b.OptionsCount * 0.8f);
                if (diameter < 2) diameter = 2;
                for (int q = 0; q < b.QuestionCount; q++)
                {
                    int column = q / rows;
                    int row = q % rows;
                    float columnRight = rect.Right - column * columnWidth;
                    float y = rect.Y + row * rowHeight + (rowHeight - diameter) / 2;
                    int number = b.StartNumber + q;
                    string numberText = number.ToString();
                    SizeF numberSize = g.MeasureString(numberText, font);
                    g.DrawString(numberText, font, Brushes.Black, columnRight - numberSize.Width - 2, y + (diameter - numberSize.Height) / 2);
                    for (int o = 0; o < b.OptionsCount; o++)
                    {
                        // Slot o is counted leftwards from the number band and the bubble is
                        // centred in it: with columnRight 300, number band 20, optionSpace 120 and
                        // 4 options, slot 0 spans x 244–274.
                        float x = columnRight - numberWidth - 6 - (o + 1) * optionSpace / b.OptionsCount + (optionSpace / b.OptionsCount - diameter) / 2;
                        g.DrawEllipse(Pens.Black, x, y, diameter, diameter);
                        if (diameter > 7)
                        {
                            string label = labels[o];
                            SizeF size = g.MeasureString(label, font);
                            g.DrawString(label, font, Brushes.Gray, x + (diameter - size.Width) / 2, y + (diameter - size.Height) / 2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One row per digit and ten bubbles per row, with d = 0 in the rightmost slot; the
        /// diameter is the smaller of 70% of the row height and one eleventh of the width.
        /// </summary>
        private void DrawIdGrid(Graphics g, IdGridElement grid, RectangleF rect)
        {
            using (var fill = new SolidBrush(Color.FromArgb(12, 0, 150, 136))) g.FillRectangle(fill, rect);
            float rowHeight = rect.Height / grid.DigitsCount;
            float diameter = Math.Min(rowHeight * 0.7f, rect.Width / 11f);
            for (int row = 0; row < grid.DigitsCount; row++)
                for (int d = 0; d < 10; d++)
                    g.DrawEllipse(Pens.Black, rect.Right - (d + 1) * rect.Width / 10 + (rect.Width / 10 - diameter) / 2, rect.Y + row * rowHeight + (rowHeight - diameter) / 2, diameter, diameter);
        }

        /// <summary>
        /// Alignment 0 maps to Near and 2 to Far, and any other value is centred; under
        /// right-to-left direction Near is the right edge.
        /// </summary>
        private static void DrawRtlText(Graphics g, string text, Font font, float x, float y, float w, float h, int alignment)
        {
            if (string.IsNullOrEmpty(text)) return;
            using (var fmt = new StringFormat(StringFormatFlags.DirectionRightToLeft))
            {
                fmt.Alignment = alignment == 0 ? StringAlignment.Near : alignment == 2 ? StringAlignment.Far : StringAlignment.Center;
                fmt.LineAlignment = StringAlignment.Center;
                g.DrawString(text, font, Brushes.Black, new RectangleF(x, y, w, h), fmt);
            }
        }

        /// <summary>
        /// Eight 7-pixel squares centred on the corners and edge midpoints, clockwise from the
        /// top-left: 0 top-left, 1 top, 2 top-right, 3 right, 4 bottom-right, 5 bottom, 6
        /// bottom-left, 7 left. ApplyResize depends on this order.
        /// </summary>
        private static RectangleF[] Handles(RectangleF r)
        {
            return new[]
            {
                new RectangleF(r.Left - 3.5f, r.Top - 3.5f, 7, 7), new RectangleF(r.Left + r.Width / 2 - 3.5f, r.Top - 3.5f, 7, 7),
                new RectangleF(r.Right - 3.5f, r.Top - 3.5f, 7, 7), new RectangleF(r.Right - 3.5f, r.Top + r.Height / 2 - 3.5f, 7, 7),
                new RectangleF(r.Right - 3.5f, r.Bottom - 3.5f, 7, 7), new RectangleF(r.Left + r.Width / 2 - 3.5f, r.Bottom - 3.5f, 7, 7),
                new RectangleF(r.Left - 3.5f, r.Bottom - 3.5f, 7, 7), new RectangleF(r.Left - 3.5f, r.Top + r.Height / 2 - 3.5f, 7, 7)
            };
        }

        private void CanvasMouseDown(object sender, MouseEventArgs e)
        {
            // Taking focus away from the property grids keeps OnKey from passing over the canvas
            // shortcuts.
            _canvas.Focus();
            if (e.Button != MouseButtons.Left) return;
            _dragStart = e.Location;
            _dragStartMm = ToMm(e.Location);

            // A pending tool comes first, and a press outside the page is ignored rather than
            // falling through to selection.
            if (_pendingElement != null)
            {
                if (!PageRect.Contains(e.Location)) return;
                _drag = DragMode.Create;
                _rubberRect = new Rectangle(e.Location, Size.Empty);
                _canvas.Capture = true;
                return;
            }

            // Resize handle on a single selection.
            if (_selection.Count == 1 && !_selection[0].Locked)
            {
                RectangleF[] handles = Handles(ToScreen(_selection[0]));
                for (int i = 0; i < handles.Length; i++)
                    if (handles[i].Contains(e.Location))
                    {
                        // The project snapshot taken at the press is pushed to undo on release
                        // only if the drag changed anything, so a plain click leaves no undo
                        // entry.
                        _resizeHandle = i; _drag = DragMode.Resize; _dragUndo = JsonHelper.Serialize(_project); _dragOriginals = SnapshotSelection();
                        return;
                    }
            }
            // Picks the topmost visible element, the reverse of paint order, so the click lands on
            // what is drawn on top.
            TemplateElement hit = _project.Elements.Where(el => el.Visible).OrderByDescending(el => el.ZOrder).FirstOrDefault(el => ToScreen(el).Contains(e.Location));
            if (hit != null)
            {
                // Ctrl toggles membership; a plain click on an element that is already selected
                // keeps the group so it can be dragged together.
                if (ModifierKeys.HasFlag(Keys.Control))
                {
                    if (_selection.Contains(hit)) _selection.Remove(hit); else _selection.Add(hit);
                }
                else if (!_selection.Contains(hit)) { _selection.Clear(); _selection.Add(hit); }
                if (_selection.Count == 1) _properties.SelectedObject = _selection[0];
                else _properties.SelectedObjects = _selection.Cast<object>().ToArray();
                HighlightLayer(hit);
                // A drag starts unless every selected element is locked; locked ones are then
                // skipped by the move.
                if (!_selection.All(x => x.Locked))
                {
                    _drag = DragMode.Move; _dragUndo = JsonHelper.Serialize(_project); _dragOriginals = SnapshotSelection();
                }
            }
            else
            {
                _selection.Clear();
                _properties.SelectedObject = _project;
                _drag = DragMode.Rubber;
                _rubberRect = new Rectangle(e.Location, Size.Empty);
            }
            _canvas.Invalidate();
        }

        private void CanvasMouseMove(object sender, MouseEventArgs e)
        {
            PointF mm = ToMm(e.Location);
            _statusLabel.Text = string.Format("الموضع: {0:F1} ، {1:F1} مم    |    ورقة {2}×{3} مم    |    عناصر: {4}",
                mm.X, mm.Y, _project.PageWidthMm, _project.PageHeightMm, _project.Elements.Count);

            switch (_drag)
            {
                case DragMode.Move:
                {
                    // The delta is snapped, then each new position is snapped again and kept
                    // inside the page; with snapping on, an element at X = 10 dragged 2.6 mm moves
                    // to 13.
                    double dx = Snap(mm.X - _dragStartMm.X), dy = Snap(mm.Y - _dragStartMm.Y);
                    foreach (TemplateElement el in _selection.Where(x => !x.Locked))
                    {
                        RectangleF orig = _dragOriginals[el.Id];
                        el.X = (Snap(orig.X + dx)).Clamp(0, _project.PageWidthMm - el.Width);
                        el.Y = (Snap(orig.Y + dy)).Clamp(0, _project.PageHeightMm - el.Height);
                    }
                    _canvas.Invalidate();
                    break;
                }
                case DragMode.Resize:
                {
                    // The raw delta is passed on; ApplyResize snaps and limits the result.
                    if (_selection.Count != 1) break;
                    TemplateElement el = _selection[0];
                    RectangleF orig = _dragOriginals[el.Id];
                    double dx = mm.X - _dragStartMm.X, dy = mm.Y - _dragStartMm.Y;
                    ApplyResize(el, orig, dx, dy, _resizeHandle);
                    _canvas.Invalidate();
                    break;
                }
                case DragMode.Rubber:
                case DragMode.Create:
                    _rubberRect = Rect(_dragStart, e.Location);
                    _canvas.Invalidate();
                    break;
            }
        }

        private void CanvasMouseUp(object sender, MouseEventArgs e)
        {
            if (_drag == DragMode.Create && _pendingElement != null)
            {
                PointF end = ToMm(e.Location);
                // The rectangle is normalized for any drag direction and clipped to the page.
                double x = Math.Max(0, Math.Min(_dragStartMm.X, end.X)), y = Math.Max(0, Math.Min(_dragStartMm.Y, end.Y));
                double x2 = Math.Min(_project.PageWidthMm, Math.Max(_dragStartMm.X, end.X)), y2 = Math.Min(_project.PageHeightMm, Math.Max(_dragStartMm.Y, end.Y));
                // Regions narrower than 3 mm or shorter than 2 mm are dropped; in either case
                // CancelDrawing then ends the tool, so each tool click places at most one region.
                if (x2 - x >= 3 && y2 - y >= 2)
                {
                    PushUndo();
                    TemplateElement el = _pendingElement;
                    el.X = x; el.Y = y; el.Width = x2 - x; el.Height = y2 - y;
                    el.Name = _project.NextName(NamePrefix(el));
                    // DefaultIfEmpty(-1) makes the first element's z-order 0.
                    el.ZOrder = _project.Elements.Select(item => item.ZOrder).DefaultIfEmpty(-1).Max() + 1;
                    // Numbering continues after the highest number used: blocks covering 1–15 and
                    // 16–30 give a start of 31, and no blocks gives 1.
                    if (el is BubbleBlockElement bb) bb.StartNumber = _project.Elements.OfType<BubbleBlockElement>().Select(item => item.StartNumber + item.QuestionCount).DefaultIfEmpty(1).Max();
                    _project.Elements.Add(el);
                    Select(el);
                    SyncAndRepaint();
                }
                CancelDrawing();
                return;
            }
            if (_dragUndo != null && JsonHelper.Serialize(_project) != _dragUndo) PushUndo(_dragUndo);
            _dragUndo = null;
            // Selects every visible element whose rounded screen rectangle overlaps the band, even
            // partially.
            if (_drag == DragMode.Rubber)
            {
                _selection.Clear();
                foreach (TemplateElement el in _project.Elements.Where(x => x.Visible))
                {
                    Rectangle r = Rectangle.Round(ToScreen(el));
                    if (_rubberRect.IntersectsWith(r)) _selection.Add(el);
                }
                if (_selection.Count == 1) _properties.SelectedObject = _selection[0];
                else if (_selection.Count > 1) _properties.SelectedObjects = _selection.Cast<object>().ToArray();
                else _properties.SelectedObject = _project;
            }
            else if (_drag == DragMode.Move || _drag == DragMode.Resize) _properties.Refresh();
            _drag = DragMode.None;
            _resizeHandle = -1;
            _canvas.Invalidate();
        }

        /// <summary>
        /// Handles 2–4 grow the width and 4–6 the height, while 0, 6 and 7 move the left edge and
        /// 0–2 the top edge, all measured from the original. A minimum of 3×2 mm keeps the opposite
        /// edge fixed: original X = 10, W = 20, handle 7 and dx = 25 give w = −5, so w becomes 3
        /// and x = 30 − 3 = 27.
        /// </summary>
        private void ApplyResize(TemplateElement el, RectangleF orig, double dx, double dy, int handle)
        {
            double x = orig.X, y = orig.Y, w = orig.Width, h = orig.Height;
            bool growX = handle == 2 || handle == 3 || handle == 4;
            bool moveY = handle == 0 || handle == 1 || handle == 2;
            bool growY = handle == 4 || handle == 5 || handle == 6;
            bool moveX = handle == 0 || handle == 6 || handle == 7;
            if (growX) w = orig.Width + dx;
            if (growY) h = orig.Height + dy;
            if (moveX) { x = orig.X + dx; w = orig.Width - dx; }
            if (moveY) { y = orig.Y + dy; h = orig.Height - dy; }
            if (w < 3) { w = 3; if (moveX) x = orig.Right - 3; }
            if (h < 2) { h = 2; if (moveY) y = orig.Bottom - 2; }
            // The position is limited first, then the size is limited to what remains of the page
            // from that position.
            el.X = Snap(x).Clamp(0, _project.PageWidthMm - 3);
            el.Y = Snap(y).Clamp(0, _project.PageHeightMm - 2);
            el.Width = Snap(w).Clamp(3, _project.PageWidthMm - el.X);
            el.Height = Snap(h).Clamp(2, _project.PageHeightMm - el.Y);
        }

        private Dictionary<string, RectangleF> SnapshotSelection()
        {
            return _selection.ToDictionary(el => el.Id, el => new RectangleF((float)el.X, (float)el.Y, (float)el.Width, (float)el.Height));
        }

        /// <summary>
        /// Math.Round rounds halves to even, so with a 1 mm step 12.4 and 12.5 both snap to 12
        /// while 13.5 snaps to 14.
        /// </summary>
        private double Snap(double mm)
        {
            if (!_snap) return mm;
            return Math.Round(mm / SnapStepMm) * SnapStepMm;
        }

        private static Rectangle Rect(Point a, Point b)
        {
            // Builds the same rectangle whichever corner the drag started from.
            return new Rectangle(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Escape works even while a property grid has focus.
            if (e.KeyCode == Keys.Escape) { CancelDrawing(); e.Handled = true; return; }
            // While a grid is being edited only Ctrl+S gets through, so Delete, arrows and Ctrl+Z
            // keep their meaning inside the grid editors.
            if ((_properties.ContainsFocus || _pageProperties.ContainsFocus) && !(e.Control && e.KeyCode == Keys.S)) return;
            if (e.Control && e.KeyCode == Keys.Z) { Undo(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.Y) { Redo(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.C) { CopySelection(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.V) { PasteClipboard(); e.Handled = true; return; }
            if (e.Control && e.KeyCode == Keys.S) { Save(false); e.Handled = true; return; }
            // Selects all elements, hidden ones included, without changing what the property grid
            // shows.
            if (e.Control && e.KeyCode == Keys.A) { _selection.Clear(); _selection.AddRange(_project.Elements); _canvas.Invalidate(); e.Handled = true; return; }
            if (e.KeyCode == Keys.Delete) { DeleteSelection(); e.Handled = true; return; }
            if (_selection.Count > 0 && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down))
            {
                // Shift gives a 0.2 mm nudge, and the result is not snapped; each key press pushes
                // its own undo entry.
                double step = e.Shift ? 0.2 : SnapStepMm;
                double dx = e.KeyCode == Keys.Left ? -step : e.KeyCode == Keys.Right ? step : 0;
                double dy = e.KeyCode == Keys.Up ? -step : e.KeyCode == Keys.Down ? step : 0;
                PushUndo();
                foreach (TemplateElement el in _selection.Where(x => !x.Locked))
                {
                    el.X = (el.X + dx).Clamp(0, _project.PageWidthMm - el.Width);
                    el.Y = (el.Y + dy).Clamp(0, _project.PageHeightMm - el.Height);
                }
                SyncAndRepaint();
                e.Handled = true;
            }
        }

        private void Select(TemplateElement element)
        {
            // Switches the inspector to its second tab, the element properties.
            _inspector.SelectedIndex = 1;
            _selection.Clear();
            _selection.Add(element);
            _properties.SelectedObject = element;
        }

        private sealed class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                // Double buffering avoids flicker on each Invalidate during drags, and
                // ResizeRedraw repaints fully when SetZoom resizes the panel.
                DoubleBuffered = true;
                ResizeRedraw = true;
            }
        }

        private sealed class LayerItem
        {
            public TemplateElement Element;
            /// <summary>
            /// The list box shows each row through this text.
            /// </summary>
            public override string ToString() { return Element.TypeName + " — " + Element.Name; }
        }

        private void DeleteSelection()
        {
            if (_selection.Count == 0) return;
            PushUndo();
            // Elements are removed by reference, so only the current project's objects are
            // affected.
            foreach (TemplateElement el in _selection) _project.Elements.Remove(el);
            _selection.Clear();
            _properties.SelectedObject = _project;
            SyncAndRepaint();
        }

        private void CopySelection()
        {
            if (_selection.Count == 0) return;
            // The prefix marks clipboard text as element JSON, so paste ignores unrelated text.
            Clipboard.SetText("OMRELEMENTS:" + JsonHelper.Serialize(_selection));
        }

        private void PasteClipboard()
        {
            string json = Clipboard.GetText();
            if (string.IsNullOrEmpty(json) || !json.StartsWith("OMRELEMENTS:")) return;
            var elements = JsonHelper.Deserialize<List<TemplateElement>>(json.Substring("OMRELEMENTS:".Length));
            if (elements == null || elements.Count == 0) return;
            PushUndo();
            _selection.Clear();
            foreach (TemplateElement el in elements)
            {
                // A fresh Id keeps the copy distinct from its source in the Id-keyed drag
                // snapshot; copies are offset 5 mm, kept on the page and each stacked on top.
                el.Id = Guid.NewGuid().ToString("N"); el.Name = _project.NextName(NamePrefix(el));
                el.X = (el.X + 5).Clamp(0, _project.PageWidthMm - el.Width);
                el.Y = (el.Y + 5).Clamp(0, _project.PageHeightMm - el.Height);
                el.ZOrder = _project.Elements.Count == 0 ? 0 : _project.Elements.Max(x => x.ZOrder) + 1;
                _project.Elements.Add(el); _selection.Add(el);
            }
            SyncAndRepaint();
        }

        private void ReorderSelection(bool up)
        {
            if (_selection.Count == 0) return;
            PushUndo();
            // If earlier renumbering left z-orders at 0…n−1 and there are fewer than 1000
            // elements, a shift of 1000 moves the selection past all others.
            int delta = up ? 1000 : -1000;
            foreach (TemplateElement el in _selection) el.ZOrder += delta;
            // Normalize so ordering stays tidy over long editing sessions.
            int i = 0;
            // Renumbering keeps the resulting order: orders 0, 1, 2 with element 0 moved up become
            // 1000, 1, 2 and then 2, 0, 1.
            foreach (TemplateElement el in _project.Elements.OrderBy(x => x.ZOrder)) el.ZOrder = i++;
            SyncAndRepaint();
        }

        // ------------------------------------------------------------------------------ Undo/redo and persistence

        private void PushUndo(string snapshot = null)
        {
            // Callers either snapshot now, before changing anything, or pass the state captured at
            // a drag's start.
            _undo.Push(snapshot ?? JsonHelper.Serialize(_project));
            // Past 100 entries only the newest 80 are kept; Take reads from the top of the stack,
            // so they are pushed back oldest first to keep their order.
            if (_undo.Count > 100)
            {
                // Keep only the most recent 80 snapshots once we exceed the cap.
                string[] keep = _undo.Take(80).ToArray();
                _undo.Clear();
                for (int i = keep.Length - 1; i >= 0; i--) _undo.Push(keep[i]);
            }
            // Any new change discards the redo branch.
            _redo.Clear();
        }

        private void Undo()
        {
            if (_undo.Count == 0) return;
            // The current state moves to redo before being replaced, so Redo can return to it.
            _redo.Push(JsonHelper.Serialize(_project));
            _project = JsonHelper.Deserialize<TemplateProject>(_undo.Pop());
            AfterHistoryJump();
        }

        private void Redo()
        {
            if (_redo.Count == 0) return;
            _undo.Push(JsonHelper.Serialize(_project));
            _project = JsonHelper.Deserialize<TemplateProject>(_redo.Pop());
            AfterHistoryJump();
        }

        /// <summary>
        /// Element references held before the jump belong to the replaced project, so the selection
        /// is cleared, both grids are rebound, and the canvas is resized for a page size that may
        /// differ.
        /// </summary>
        private void AfterHistoryJump()
        {
            CancelDrawing();
            _selection.Clear();
            _properties.SelectedObject = _project;
            _pageProperties.SelectedObject = _project;
            if (_fitPage) FitPage(); else SetZoom(_zoom);
            SyncAndRepaint();
        }

        private void SyncAndRepaint()
        {
            RefreshLayers();
            _canvas.Invalidate();
        }

        private void RefreshLayers()
        {
            _layers.BeginUpdate();
            _layers.Items.Clear();
            // Rows are listed highest z-order first, matching what is drawn on top; rebuilding
            // clears the list's own selection.
            foreach (TemplateElement element in _project.Elements.OrderByDescending(x => x.ZOrder))
                _layers.Items.Add(new LayerItem { Element = element });
            _layers.EndUpdate();
        }

        private void HighlightLayer(TemplateElement element)
        {
            _suppressLayerEvent = true;
            try
            {
                // The return inside try still runs the finally block, so the suppression flag is
                // always reset.
                for (int i = 0; i < _layers.Items.Count; i++)
                    if (((LayerItem)_layers.Items[i]).Element == element)
                    { _layers.SetSelected(i, true); return; }
            }
            finally { _suppressLayerEvent = false; }
        }

        private void ValidateTemplate()
        {
            List<string> issues = _project.Validate();
            if (issues.Count == 0)
                UiKit.Info($"القالب سليم.\nإجمالي الأسئلة: {_project.TotalQuestions}", "معلومة");
            else
                UiKit.Warn("مشاكل في القالب:\n• " + string.Join("\n• ", issues), "تنبيه");
        }

        private void AutoDetectBubbles()
        {
            if (string.IsNullOrEmpty(_project.BackgroundImagePath) || !File.Exists(_project.BackgroundImagePath))
            {
                UiKit.Warn("لا توجد صورة مرجعية لهذا القالب.", "تنبيه"); return;
            }
            List<TemplateElement> existing = _project.Elements.Where(e => e is BubbleBlockElement || e is ScoreBubbleElement).ToList();
            // The confirmation is only asked when question or score regions already exist;
            // declining keeps them and adds the detected regions beside them.
            bool replace = existing.Count > 0 && UiKit.Confirm(
                $"يوجد {existing.Count} منطقة فقاعات مرسومة حالياً.\nهل تريد استبدالها بالمناطق المكتشفة تلقائياً؟", "تأكيد");

            // Detection runs on a background task behind a progress dialog; task.Result then waits
            // for the task and rethrows any failure wrapped in an AggregateException.
            var progress = new ProgressDialog("جارٍ تحليل الورقة والكشف عن الفقاعات...", 1);
            System.Threading.Tasks.Task<(System.Collections.Generic.List<OMR.Recognition.BubbleAutoDetector.DetectedBlock> blocks, int width, int height)> task =
                System.Threading.Tasks.Task.Run(() =>
                {
                    int width, height;
                    using (System.Drawing.Image img = System.Drawing.Image.FromFile(_project.BackgroundImagePath))
                    { width = img.Width; height = img.Height; }
                    return (OMR.Recognition.BubbleAutoDetector.Detect(_project.BackgroundImagePath, null), width, height);
                });
            progress.RunWith(task, this);
            var (found, imageWidth, imageHeight) = task.Result;
            // الفراغ المفتوح بين البلوكات يقطع الصفوف الأفقية عن القوالب الكثيفة مثل ثلاث مجموعات × 20 سؤالاً.
            found = found.Where(b => !(b.Rows == 1 && b.Columns <= 4 && b.Bounds.Top < imageHeight * 0.45f)).ToList();
            if (found.Count == 0)
            {
                UiKit.Warn("لم يُعثر على شبكات فقاعات واضحة في الصورة.\nيمكنك رسم المناطق يدوياً من صندوق الأدوات.", "تنبيه");
                return;
            }
            PushUndo();
            if (replace) foreach (TemplateElement el in existing) _project.Elements.Remove(el);
            // Pixel-to-millimetre scales take the image as covering the whole page: 210 mm across
            // 2480 px gives about 0.085 mm per pixel.
            double pxToMmX = _project.PageWidthMm / imageWidth;
            double pxToMmY = _project.PageHeightMm / imageHeight;
            // Numbering resumes after the highest question left in the project once any replaced
            // regions are removed.
            int startNumber = _project.Elements.OfType<BubbleBlockElement>().Select(b => b.StartNumber + b.QuestionCount - 1).DefaultIfEmpty(0).Max() + 1;
            int added = 0, addedTeacher = 0;
            foreach (OMR.Recognition.BubbleAutoDetector.DetectedBlock block in found)
            {
                double x = block.Bounds.X * pxToMmX, y = block.Bounds.Y * pxToMmY;
                double w = block.Bounds.Width * pxToMmX, h = block.Bounds.Height * pxToMmY;
                int zTop = _project.Elements.Count == 0 ? 0 : _project.Elements.Max(el => el.ZOrder) + 1;
                // One row of at least 8 bubbles becomes a score row valued 0 to Columns−1, so 11
                // bubbles give "0,1,…,10". One row of 3 below 80% of the height becomes a
                // fractional score row. Anything else becomes a question block with Rows questions
                // and Columns options, using true/false labels when there are two options.
                if (block.Rows == 1 && block.Columns >= 8)
                {
                    // صف درجات المعلم في الصياغة المقالية: 0..العظمى، والأعلى قيمةً إلى اليمين.
                    _project.Elements.Add(new ScoreBubbleElement
                    {
                        Name = _project.NextName("درجات"), X = x, Y = y, Width = w, Height = h, ZOrder = zTop,
                        ValuesCsv = string.Join(",", Enumerable.Range(0, block.Columns)), RtlOrder = true
                    });
                    addedTeacher++;
                    continue;
                }
                if (block.Rows == 1 && block.Columns == 3)
                {
                    // صف ثلاث فقاعات كسرية قرب أسفل الورقة هو صف درجات أيضاً (بدون صفر).
                    if (block.Bounds.Top > imageHeight * 0.80f)
                    {
                        _project.Elements.Add(new ScoreBubbleElement
                        {
                            Name = _project.NextName("درجات"), X = x, Y = y, Width = w, Height = h, ZOrder = zTop,
                            ValuesCsv = "0.75,0.5,0.25", RtlOrder = true
                        });
                        addedTeacher++;
                        continue;
                    }
                }
                _project.Elements.Add(new BubbleBlockElement
                {
                    Name = _project.NextName("مجموعة"), X = x, Y = y, Width = w, Height = h, ZOrder = zTop,
                    StartNumber = startNumber, QuestionCount = block.Rows, OptionsCount = block.Columns,
                    CustomLabelsCsv = block.Columns == 2 ? "ص,خ" : null, ArabicLabels = block.Columns != 2, RtlOptions = true
                });
                // Each block advances numbering by its row count, so the reported total is
                // startNumber − 1.
                startNumber += block.Rows;
                added++;
            }
            SyncAndRepaint();
            UiKit.Info($"تم الكشف عن {added} مجموعة أسئلة (إجمالي {startNumber - 1} سؤالاً) و{addedTeacher} صف درجات معلم.\n" +
                "راجع الترقيم والتسميات من لوحة الخصائص، واحذف أي منطقة زائدة.", "معلومة");
        }

        /// <summary>
        /// Each save bumps the entity version, stores it and writes an audit entry, then clears
        /// both history stacks so undo cannot cross a save. The silent form is used by closing and
        /// generation, which show their own messages.
        /// </summary>
        private void Save(bool silent)
        {
            _template.Name = _project.Name;
            _template.PaperSize = _project.PaperSize;
            _template.Orientation = _project.Orientation;
            _template.ProjectJson = JsonHelper.Serialize(_project);
            _template.Version++;
            AppServices.Templates.Update(_template);
            AppServices.Audit.Log("حفظ قالب", "Template", _template.Id, _template.Name);
            _undo.Clear(); _redo.Clear();
            _savedSnapshot = JsonHelper.Serialize(_project);
            if (!silent) UiKit.Info("تم حفظ القالب.", "معلومة");
        }

        private void Generate()
        {
            // Validation problems block generation entirely and are listed to the user.
            List<string> issues = _project.Validate();
            if (issues.Count > 0) { UiKit.Warn("لا يمكن التوليد:\n• " + string.Join("\n• ", issues), "تنبيه"); return; }
            // External templates need no output: they are saved, flagged as generated and stored
            // again.
            if (_project.IsExternal)
            {
                Save(true);
                _template.IsGenerated = true;
                AppServices.Templates.Update(_template);
                UiKit.Info("هذا قالب خارجي (ورقة ممسوحة) — لا يحتاج توليداً.\nتم حفظه وهو جاهز للتصحيح مباشرةً: أنشئ اختباراً مرتبطاً به ثم أدخل الأوراق.", "معلومة");
                return;
            }
            Save(true);
            var progress = new ProgressDialog("توليد الورقة ونمط التمييز...", 1);
            // The project is saved before generation runs on a background task; on failure the
            // message is shown and the entity's output folder and generated flag stay as they
            // were.
            System.Threading.Tasks.Task<OMR.Common.Result<string>> task = System.Threading.Tasks.Task.Run(() => AppServices.TemplateGeneration.Generate(_project, _template.Id));
            progress.RunWith(task, this);
            OMR.Common.Result<string> result = task.Result;
            if (result.Success)
            {
                _template.OutputDir = result.Value;
                _template.IsGenerated = true;
                AppServices.Templates.Update(_template);
                AppServices.Audit.Log("توليد قالب", "Template", _template.Id, _template.Name);
                UiKit.Info(result.Message, "معلومة");
            }
            else UiKit.Error(result.Message, "خطأ");
        }

        private void Preview()
        {
            // Expects AnswerSheet.png in the generated output folder and opens it with the
            // system's default program for that file type.
            string path = _template.OutputDir == null ? null : Path.Combine(_template.OutputDir, "AnswerSheet.png");
            if (path == null || !File.Exists(path)) { UiKit.Warn("ولّد القالب أولاً لعرض المعاينة.", "تنبيه"); return; }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
    }
}
