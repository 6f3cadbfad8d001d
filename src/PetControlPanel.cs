/*
 * Builds and runs a topmost, borderless, resizable WPF panel that a WinForms pet form opens to
 * show the pet's status and edit preferences. The constructor creates the window chrome once: a
 * draggable header, invisible resize edges and a scrolling body. Build then refills the body with
 * either the home page or the settings page. A one-second timer, running only while the window is
 * visible, calls UpdateStatus to refresh the labels that the current page created, and it rebuilds
 * the home page when mood or live row changes. Colour changes go through ApplyColors, and
 * preference writes are either saved at once or debounced through SaveTimer. The window is only
 * hidden until Dispose lets it close.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using PelraLor;

internal sealed class PetControlPanel : IDisposable {
    /// <summary>
    /// ReleaseCapture and SendMessage let a mouse press on a resize strip hand the drag to the
    /// system's own window-sizing loop.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
    private static extern bool ReleaseCapture();

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// The companion timer's start value is read as wall-clock time in this Windows zone ID, so the
    /// elapsed count does not depend on the machine's own zone.
    /// </summary>
    private static readonly TimeZoneInfo Beijing = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
    /// <summary>
    /// The per-user registry key that keeps the panel's last width and height between runs.
    /// </summary>
    private const string SizeKey = @"Software\PelraLor\Panel";

    /// <summary>
    /// Wraps the WPF window's HWND so that WinForms dialogs can take it as their owner.
    /// </summary>
    private sealed class DialogOwner : System.Windows.Forms.IWin32Window {
        public IntPtr Handle { get; private set; }

        public DialogOwner(IntPtr handle) { Handle = handle; }
    }

    private readonly PetForm Pet;
    private readonly PetUser User;
    private readonly Window Window;
    private readonly Border Shell;
    private readonly StackPanel Body;
    private readonly ScrollViewer Scroll;
    private readonly TextBlock Heading;
    private readonly Button Navigation;
    private TextBlock Companion;
    private TextBlock LiveHint;
    private TextBlock Activity;
    private TextBlock ActivityDetail;
    private TextBlock MonitorStatus;
    private TextBlock SyncStatus;
    private ProgressBar ActivityBar;
    private readonly DispatcherTimer StatusTimer;
    private readonly DispatcherTimer SaveTimer;
    private bool ShowingSettings;
    private bool Disposing;
    /// <summary>
    /// 0 is daily, 1 is work/study and 2 is live. It picks which state buttons BuildHome shows.
    /// </summary>
    private int Category;
    /// <summary>
    /// One recolouring closure for each card on the current page. Build clears the list because the
    /// old cards are thrown away.
    /// </summary>
    private readonly List<Action> ColorUpdates = new List<Action>();
    /// <summary>
    /// The mood and live row as they were at the last Build. UpdateStatus compares against them to
    /// decide whether to rebuild. -1 makes the first check differ.
    /// </summary>
    private int LastMood = -1, LastLive = -1;

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// These are WPF units truncated to int, not device pixels.
    /// </summary>
    public int Width { get { return (int)Window.Width; } }

    public int Height { get { return (int)Window.Height; } }

    /// <summary>
    /// The caller sets this in screen device pixels before ShowDialog. ShowDialog divides it by the
    /// DPI ratio.
    /// </summary>
    public System.Drawing.Point Location { get; set; }

    public PetControlPanel(PetForm pet, PetUser user, int activeRow) {
        Pet = pet;
        User = user;
        // Rows 9–11 are the three live states that BuildHome offers, so opening on one of them
        // starts on the live category. Otherwise the work/study flag chooses between 1 and 0.
        Category = activeRow >= 9 && activeRow <= 11 ? 2 : pet.WorkStudyEnabled ? 1 : 0;
        // Transparency plus no window style lets Shell's rounded, semi-transparent background form
        // the whole visible window.
        Window = new Window {
            Title = "小葵与豆豆",
            Width = 572, Height = 690,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.CanResize,
            AllowsTransparency = true,
            MinWidth = 420, MinHeight = 380,
            Background = Brushes.Transparent,
            Opacity = 1,
            ShowInTaskbar = false,
            Topmost = true,
            FontFamily = new System.Windows.Media.FontFamily("SimSun"),
            FontSize = 16,
            UseLayoutRounding = true,
            SnapsToDevicePixels = true
        };
        // Display formatting with grayscale rendering keeps the small text crisp over a
        // transparent background.
        TextOptions.SetTextFormattingMode(Window, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(Window, TextRenderingMode.Grayscale);
        Shell = new Border { CornerRadius = new CornerRadius(24), Padding = new Thickness(16) };
        var chrome = new DockPanel();
        Shell.Child = chrome;
        var frame = new Grid();
        frame.Children.Add(Shell);
        Window.Content = frame;
        AddResizeEdges(frame);
        // 默认尺寸从 572 开始，可自由调大并记住；小屏由上限保险保护。
        try {
            // A missing key keeps the 572×690 default. A value that cannot be converted throws,
            // and the empty catch also keeps the defaults. A stored width of 3000 becomes 2000,
            // and 300 becomes 420.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SizeKey)) {
                if (key != null) {
                    Window.Width = Math.Max(420, Math.Min(2000, Convert.ToInt32(key.GetValue("Width", 572))));
                    Window.Height = Math.Max(380, Math.Min(1600, Convert.ToInt32(key.GetValue("Height", 690))));
                }
            }
        } catch { }
        var header = new Grid {
            Margin = new Thickness(8, 4, 8, 16),
            Background = Brushes.Transparent,
            ToolTip = "拖动标题区域移动窗口；拖动边缘或四角调整大小"
        };
        // Any press on the header moves the window, except presses that land inside a button.
        header.MouseLeftButtonDown += (s, e) => {
            DependencyObject src = e.OriginalSource as DependencyObject;
            while (src != null && !ReferenceEquals(src, header)) {
                // 按钮必须优先接收点击；控件内部点击因此不会触发整窗拖动。
                if (src is Button) return;
                // Non-visual elements such as text runs have no visual parent, so the walk falls
                // back to the logical tree and does not stop early.
                src = src is Visual ? VisualTreeHelper.GetParent(src) : LogicalTreeHelper.GetParent(src);
            }
            // DragMove must only be called while the left button is still down, or WPF throws.
            if (e.ButtonState == MouseButtonState.Pressed) { Window.DragMove(); e.Handled = true; }
        };
        // Row 0 holds the heading with the settings and close buttons in the two auto-width
        // columns. Row 1 holds the account line across all three columns.
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Heading = Text("小葵与豆豆", 25, true);
        header.Children.Add(Heading);
        // Switches between the home and settings pages by flipping the flag and rebuilding the
        // whole body.
        Navigation = MakeButton("设置", () => { ShowingSettings = !ShowingSettings; Build(); });
        Grid.SetColumn(Navigation, 1);
        header.Children.Add(Navigation);
        Button close = MakeButton("关闭", () => Window.Hide());
        Grid.SetColumn(close, 2);
        header.Children.Add(close);
        var account = Text("已登录 · " + User.email, 15, false);
        Grid.SetRow(account, 1);
        Grid.SetColumnSpan(account, 3);
        header.Children.Add(account);
        DockPanel.SetDock(header, Dock.Top);
        chrome.Children.Add(header);
        Body = new StackPanel();
        Scroll = new ScrollViewer {
            Content = Body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            // 使用系统原生纵向滚动，避免 WPF 的 offset 与真实滚动发生分叉。
            CanContentScroll = false,
            PanningMode = PanningMode.VerticalOnly
        };
        chrome.Children.Add(Scroll);
        SaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // Tick stops the timer first, so each run of quick changes leads to exactly one save.
        SaveTimer.Tick += (s, e) => { SaveTimer.Stop(); PetPreferences.Save(); };
        StatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        StatusTimer.Tick += (s, e) => UpdateStatus();
        // The status timer runs only while the panel is shown. Hiding it writes any pending
        // preferences and the current size.
        Window.IsVisibleChanged += (s, e) => {
            if (Window.IsVisible) { StatusTimer.Start(); UpdateStatus(); }
            else { StatusTimer.Stop(); FlushSave(); SaveSize(); }
        };
        // The close button, Escape and the system close all only hide the window, so the same
        // instance can be shown again. Only Dispose sets Disposing and lets it close for real.
        Window.Closing += (s, e) => { if (!Disposing) { e.Cancel = true; Window.Hide(); } };
        Window.KeyDown += (s, e) => { if (e.Key == Key.Escape) Window.Hide(); };
        Build();
        // Lets keyboard input reach this WPF window while the WinForms message loop is the one
        // running.
        System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(Window);
    }

    /// <summary>
    /// Despite its name, this shows the window modelessly. It sets the WinForms form as owner, fits
    /// the window to the monitor that contains Location, and brings it to the front.
    /// </summary>
    public void ShowDialog(PetForm owner) {
        new System.Windows.Interop.WindowInteropHelper(Window).Owner = owner.Handle;
        // The working area and Location are in device pixels, while WPF sizes are in 96-DPI units,
        // so every value is divided by ratio.
        System.Drawing.Rectangle area = System.Windows.Forms.Screen.FromPoint(Location).WorkingArea;
        double ratio = 1;
        using (System.Drawing.Graphics graphics = owner.CreateGraphics()) ratio = graphics.DpiX / 96.0;
        // The window shrinks to fit but never grows here. At 144 DPI (ratio 1.5) on a 1920-wide
        // work area the cap is (1920−16)/1.5 ≈ 1269, so a 572 width is kept. MinWidth wins if the
        // screen is smaller.
        Window.Width = Math.Min(Window.Width, Math.Max(Window.MinWidth, (area.Width - 16) / ratio));
        Window.Height = Math.Min(Window.Height, Math.Max(Window.MinHeight, (area.Height - 16) / ratio));
        // Keeps the window inside the work area. If Location is too far right, Left becomes
        // area.Right/ratio − Width, and it is never less than area.Left/ratio.
        Window.Left = Math.Max(area.Left / ratio, Math.Min(Location.X / ratio, area.Right / ratio - Window.Width));
        Window.Top = Math.Max(area.Top / ratio, Math.Min(Location.Y / ratio, area.Bottom / ratio - Window.Height));
        if (!Window.IsVisible) Window.Show();
        Window.Activate();
    }

    private void AddResizeEdges(Grid frame) {
        // 四边和四角都开放缩放。
        AddResizeEdge(frame, HorizontalAlignment.Left, VerticalAlignment.Stretch, 7, double.NaN, 1, Cursors.SizeWE);
        AddResizeEdge(frame, HorizontalAlignment.Right, VerticalAlignment.Stretch, 7, double.NaN, 2, Cursors.SizeWE);
        AddResizeEdge(frame, HorizontalAlignment.Stretch, VerticalAlignment.Top, double.NaN, 7, 3, Cursors.SizeNS);
        AddResizeEdge(frame, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, double.NaN, 7, 6, Cursors.SizeNS);
        AddResizeEdge(frame, HorizontalAlignment.Left, VerticalAlignment.Top, 18, 18, 4, Cursors.SizeNWSE);
        AddResizeEdge(frame, HorizontalAlignment.Right, VerticalAlignment.Top, 18, 18, 5, Cursors.SizeNESW);
        AddResizeEdge(frame, HorizontalAlignment.Left, VerticalAlignment.Bottom, 18, 18, 7, Cursors.SizeNESW);
        AddResizeEdge(frame, HorizontalAlignment.Right, VerticalAlignment.Bottom, 18, 18, 8, Cursors.SizeNWSE);
    }

    /// <summary>
    /// Adds one transparent strip or corner square on top of the frame. Direction is the edge code
    /// added to the system size command, so the system knows which side is being dragged.
    /// </summary>
    private void AddResizeEdge(Grid frame, HorizontalAlignment horizontal, VerticalAlignment vertical,
        double width, double height, int direction, Cursor cursor) {
        Border edge = new Border {
            HorizontalAlignment = horizontal,
            VerticalAlignment = vertical,
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
            Cursor = cursor,
            ToolTip = "拖动调整窗口大小"
        };
        edge.MouseLeftButtonDown += (s, e) => {
            // Capture has to be released first, or WPF keeps the mouse and the system sizing loop
            // gets no input.
            ReleaseCapture();
            // Win32 非客户区缩放接管输入。
            SendMessage(new System.Windows.Interop.WindowInteropHelper(Window).Handle, 0x0112, new IntPtr(0xF000 + direction), IntPtr.Zero);
            e.Handled = true;
            // SendMessage returns only after the system sizing loop ends, so the size stored here
            // is the final size.
            SaveSize();
        };
        frame.Children.Add(edge);
    }

    /// <summary>
    /// All registry errors are ignored, so the size is simply not remembered in that case.
    /// </summary>
    private void SaveSize() { try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SizeKey)) { key.SetValue("Width", (int)Window.Width); key.SetValue("Height", (int)Window.Height); } } catch { } }

    /// <summary>
    /// A null value uses the fallback directly. An unparseable string also falls back, so callers
    /// always get a colour. The fallback is expected to be valid.
    /// </summary>
    private static Color ColorOf(string value, string fallback) {
        try { return (Color)ColorConverter.ConvertFromString(value ?? fallback); }
        catch { return (Color)ColorConverter.ConvertFromString(fallback); }
    }

    private static Brush Solid(string value, string fallback) {
        var brush = new SolidColorBrush(ColorOf(value, fallback));
        brush.Freeze();
        return brush;
    }
    private static Brush Ink { get { return Solid(PetPreferences.PanelText, "#141820"); } }
    private static Brush Accent { get { return Solid(PetPreferences.PanelAccent, "#5C4796"); } }

    /// <summary>
    /// Keeps the hue but replaces alpha with the clamped opacity percent. 50% gives 255*50/100 =
    /// 127 with integer division, and anything under 20% is treated as 20% (alpha 51).
    /// </summary>
    private static Brush Background(string value, string fallback) {
        Color color = ColorOf(value, fallback);
        color.A = (byte)(255 * Math.Max(20, Math.Min(100, PetPreferences.PanelOpacityPercent)) / 100);
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The foreground comes from the colour preferences as they are now. Later changes reach
    /// existing labels through Recolor.
    /// </summary>
    private TextBlock Text(string value, double size = 16, bool bold = false) {
        return new TextBlock {
            Text = value,
            FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = Ink,
            Opacity = 1,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
    }

    /// <summary>
    /// The custom template draws a rounded border whose background, border brush and thickness are
    /// bound to the button's own properties. Setting those properties afterwards therefore restyles
    /// it.
    /// </summary>
    private Button MakeButton(string title, Action click) {
        FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(20));
        borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        borderFactory.SetValue(Border.PaddingProperty, new Thickness(14, 9, 14, 9));
        FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(presenter);
        Button button = new Button {
            Content = title,
            Foreground = Ink,
            FontSize = 16,
            Margin = new Thickness(3, 3, 3, 8),
            MinHeight = 40,
            Cursor = Cursors.Hand,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = borderFactory }
        };
        button.BorderBrush = Accent;
        button.BorderThickness = new Thickness(1);
        button.Background = ButtonBackground();
        // 明确展示焦点和悬停状态。
        button.MouseEnter += (s, e) => button.BorderThickness = new Thickness(2);
        // After leaving, the border stays thick if the button still has keyboard focus. The focus
        // handlers mirror this for the mouse, so either state alone keeps the highlight.
        button.MouseLeave += (s, e) => button.BorderThickness = new Thickness(button.IsKeyboardFocused ? 2 : 1);
        button.GotKeyboardFocus += (s, e) => button.BorderThickness = new Thickness(2);
        button.LostKeyboardFocus += (s, e) => button.BorderThickness = new Thickness(button.IsMouseOver ? 2 : 1);
        button.Click += (s, e) => click();
        return button;
    }

    /// <summary>
    /// Blends 88% card colour with 12% accent and uses the panel opacity. A white card with accent
    /// red 0x5C (92) gives red 255*.88+92*.12 ≈ 235.
    /// </summary>
    private static Brush ButtonBackground() {
        Color card = ColorOf(PetPreferences.PanelCard, "#FFFFFF");
        Color accent = ColorOf(PetPreferences.PanelAccent, "#5C4796");
        Color color = Color.FromArgb((byte)(255 * Math.Max(20, Math.Min(100, PetPreferences.PanelOpacityPercent)) / 100),
            (byte)(card.R * .88 + accent.R * .12), (byte)(card.G * .88 + accent.G * .12), (byte)(card.B * .88 + accent.B * .12));
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Creates a rounded card, adds it straight to Body, and returns its inner panel for content.
    /// Cards therefore appear in the order they are created.
    /// </summary>
    private StackPanel Card(string title) {
        var panel = new StackPanel();
        Border card = new Border {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 8, 12),
            Child = panel
        };
        // Runs once now and again from ApplyColors, so the card follows changes to card colour and
        // opacity.
        Action update = () => card.Background = Background(PetPreferences.PanelCard, "#FFFFFF");
        ColorUpdates.Add(update);
        update();
        Body.Children.Add(card);
        // An empty title adds no heading.
        if (title.Length > 0) panel.Children.Add(Text(title, 18, true));
        return panel;
    }

    /// <summary>
    /// The change action runs on every check or uncheck by the user. Setting IsChecked in the
    /// initializer happens before the handlers are attached, so it does not fire them.
    /// </summary>
    private void Toggle(StackPanel parent, string title, bool value, Action<bool> change) {
        CheckBox box = new CheckBox {
            Content = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap },
            IsChecked = value,
            Foreground = Ink,
            Margin = new Thickness(0, 4, 0, 14),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        box.Checked += (s, e) => change(true);
        box.Unchecked += (s, e) => change(false);
        parent.Children.Add(box);
    }

    /// <summary>
    /// Rebuilds the current page from scratch.
    /// </summary>
    private void Build() {
        // The old page's controls are discarded, so the status fields are reset to null. This is
        // how UpdateStatus knows to skip labels that the new page does not create.
        Body.Children.Clear();
        ColorUpdates.Clear();
        Companion = null;
        LiveHint = null;
        Activity = null;
        ActivityDetail = null;
        MonitorStatus = null;
        SyncStatus = null;
        ActivityBar = null;
        Heading.Text = ShowingSettings ? "桌宠设置" : "小葵与豆豆";
        Heading.Foreground = Ink;
        Navigation.Content = ShowingSettings ? "返回" : "设置";
        if (ShowingSettings) BuildSettings(); else BuildHome();
        // The current mood and live row are recorded before the first status update, so
        // UpdateStatus does not see a change and rebuild again right away.
        LastMood = Pet.ActiveMood;
        LastLive = LiveMonitor.ActiveRow;
        ApplyColors();
        Scroll.ScrollToTop();
        UpdateStatus();
    }

    /// <summary>
    /// The home page has a companion timer card and a state card. The live category lists three
    /// selectable live rows. The other categories show four mood tiles, with the active one marked
    /// by a dot.
    /// </summary>
    private void BuildHome() {
        StackPanel timer = Card(PetPreferences.TimerTitleValue);
        Companion = Text("", 28, true);
        Companion.Tag = "accent";
        Companion.Foreground = Accent;
        timer.Children.Add(Companion);
        StackPanel actions = Card("状态选择");
        // Each category button stores its own copy of the loop index, so the closure does not
        // capture the changing c.
        UniformGrid categories = new UniformGrid { Columns = 3 };
        string[] categoryTitles = { "日常", "工作学习", "直播" };
        for (int c = 0; c < 3; c++) {
            int index = c;
            categories.Children.Add(MakeButton((Category == c ? "● " : "") + categoryTitles[c], () => {
                Category = index;
                // Only daily and work/study change the pet's flag. Choosing live only switches the
                // view until a live row is picked.
                if (index < 2) Pet.SetWorkStudy(index == 1);
                Build();
            }));
        }
        actions.Children.Add(categories);
        LiveHint = Text("", 14, false);
        actions.Children.Add(LiveHint);
        if (Category == 2) {
            string[] rows = { "和豆豆玩耍", "手机游戏", "电脑游戏" };
            for (int r = 0; r < 3; r++) {
                // The live buttons map to rows 9, 10 and 11 and select that row at frame 0.
                int row = r + 9;
                actions.Children.Add(MakeButton((Pet.CurrentRow == row ? "● " : "") + rows[r], () => { Pet.SelectState(row, 0); Build(); }));
            }
        } else {
            string[] moods = { "活跃", "平静", "疲惫", "哭哭" };
            string[] descriptions = Category != 1
                ? new[] { "跑步、跳跃、挥手", "静静站着、慢慢走走", "有些困倦，放慢脚步", "揉眼、捂肚子、低头" }
                : new[] { "听音乐、看电脑、写字", "安静看电脑、写字", "写字打哈欠、撑头用鼠标", "趴在桌上休息" };
            UniformGrid grid = new UniformGrid { Columns = 2 };
            for (int m = 0; m < 4; m++) {
                // 状态说明随窗口变窄自然换行。
                StackPanel cell = new StackPanel { Margin = new Thickness(8, 12, 8, 12) };
                cell.Children.Add(Text((Pet.ActiveMood == m ? "● " : "") + moods[m], 20, true));
                cell.Children.Add(Text(descriptions[m], 15, false));
                grid.Children.Add(cell);
            }
            actions.Children.Add(grid);
        }
    }

    /// <summary>
    /// The settings page is built as a fixed sequence of cards. The labels created here are filled
    /// in by UpdateStatus.
    /// </summary>
    private void BuildSettings() {
        StackPanel activity = Card("活跃值与观看");
        Activity = Text("", 18, true);
        activity.Children.Add(Activity);
        // The bar's 0–120 range matches the "/ 120" shown in the activity text.
        ActivityBar = new ProgressBar { Minimum = 0, Maximum = 120, Height = 14, Margin = new Thickness(0, 0, 0, 10) };
        activity.Children.Add(ActivityBar);
        ActivityDetail = Text("", 14, false);
        activity.Children.Add(ActivityDetail);
        activity.Children.Add(Text("观看直播每 5 分钟 +1，未观看每小时 -2；隐藏直播窗口仍计时。", 14, false));

        StackPanel live = Card("小红书与直播检测");
        Toggle(live, "自动检测并保持直播状态", LiveMonitor.Enabled, value => { LiveMonitor.SetEnabled(value); UpdateStatus(); });
        MonitorStatus = Text("", 16, true);
        live.Children.Add(MonitorStatus);
        live.Children.Add(Text("北京时间 18:00–18:10、00:00–00:30 每 3 分钟检测，其余时段每 30 分钟。", 14, false));
        live.Children.Add(MakeButton("绑定小红书 / Edge 扩展教程", () => Dialog(Pet.OpenAccount)));

        StackPanel appearance = Card("面板外观");
        Toggle(appearance, "使用柔和渐变底色", PetPreferences.PanelFrosted, value => { PetPreferences.PanelFrosted = value; SaveSoon(); ApplyColors(); });
        TextBlock amount = Text("背景不透明度 · " + PetPreferences.PanelOpacityPercent + "%", 16, true);
        appearance.Children.Add(amount);
        // Snapping to ticks of 1 keeps the value a whole number between 20 and 100, the same range
        // the colour helpers clamp to.
        Slider slider = new Slider {
            Minimum = 20,
            Maximum = 100,
            Value = PetPreferences.PanelOpacityPercent,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(2, 4, 2, 14)
        };
        slider.ValueChanged += (s, e) => {
            PetPreferences.PanelOpacityPercent = (int)slider.Value;
            amount.Text = "背景不透明度 · " + (int)slider.Value + "%";
            ApplyColors();
            SaveSoon();
        };
        appearance.Children.Add(slider);
        appearance.Children.Add(Text("背景与按钮底色统一调节；文字始终保持 100% 不透明。", 14, false));
        // Index 0 is a placeholder that is ignored. SetTheme rebuilds the page, so the box shows
        // the placeholder again afterwards.
        ComboBox themes = new ComboBox { Margin = new Thickness(0, 0, 0, 12), FontSize = 16 };
        foreach (string name in new[] { "选择配色", "浅紫", "海盐蓝", "薄荷绿", "暖杏", "深夜" }) themes.Items.Add(name);
        themes.SelectedIndex = 0;
        themes.SelectionChanged += (s, e) => { if (themes.SelectedIndex > 0) SetTheme(themes.SelectedIndex); };
        appearance.Children.Add(themes);
        ColorPicker(appearance, "背景", () => PetPreferences.PanelBackground, value => PetPreferences.PanelBackground = value);
        ColorPicker(appearance, "卡片", () => PetPreferences.PanelCard, value => PetPreferences.PanelCard = value);
        ColorPicker(appearance, "文字", () => PetPreferences.PanelText, value => PetPreferences.PanelText = value);
        ColorPicker(appearance, "强调", () => PetPreferences.PanelAccent, value => PetPreferences.PanelAccent = value);
        // Resets opacity and the gradient, then applies the first theme. SetTheme saves and
        // rebuilds after that.
        appearance.Children.Add(MakeButton("恢复默认外观", () => { PetPreferences.PanelOpacityPercent = 100; PetPreferences.PanelFrosted = false; SetTheme(1); }));

        StackPanel cloud = Card("数据备份");
        Toggle(cloud, "联网时自动上传桌宠数据", PetPreferences.AutoSync, Pet.SetAutomaticUpload);
        cloud.Children.Add(MakeButton("立即上传 / 同步", Pet.UploadCloudData));
        SyncStatus = Text("", 14, false);
        cloud.Children.Add(SyncStatus);

        StackPanel timer = Card("陪伴计时器");
        timer.Children.Add(Text(PetPreferences.TimerLabel, 16, false));
        // The settings dialog is a modal WinForms form. The panel is hidden while it is open and
        // rebuilt afterwards, so the label shows any new timer text.
        timer.Children.Add(MakeButton("修改文字与开始日期", () => {
            Dialog(() => {
                using (PetTimerSettingsForm dialog = new PetTimerSettingsForm())
                    if (dialog.ShowDialog(Pet) == System.Windows.Forms.DialogResult.OK) PetPreferences.SetTimer(dialog.TimerTitleValue, dialog.StartValue);
            });
            Build();
        }));

        StackPanel account = Card("启动与账户");
        Toggle(account, "登录 Windows 时自动启动并登录", PetForm.AutostartEnabled, Pet.ChangeAutostart);
        account.Children.Add(Text("登录账号：" + User.email, 16, false));
        if (User.role == "admin") account.Children.Add(MakeButton("管理用户", () => Dialog(Pet.OpenAdmin)));
        account.Children.Add(MakeButton("退出桌宠", () => System.Windows.Forms.Application.Exit()));
        account.Children.Add(Text("版本 1.3.17", 14, false));
    }

    /// <summary>
    /// Hides the panel while a modal action runs and shows it again afterwards, even if the action
    /// throws. If the panel was disposed during the action, it stays closed.
    /// </summary>
    private void Dialog(Action action) {
        Window.Hide();
        try { action(); }
        finally { if (!IsDisposed) { Window.Show(); Window.Activate(); } }
    }

    /// <summary>
    /// The button text shows the current hex value and is refreshed after a new colour is picked.
    /// </summary>
    private void ColorPicker(StackPanel parent, string name, Func<string> read, Action<string> write) {
        Button button = null;
        button = MakeButton(name + "颜色 · " + read(), () => {
            // The scroll offset is stored so the finally block can return the view to where it
            // was.
            double position = Scroll.VerticalOffset;
            // 系统窗口必须置于这个置顶托管窗口前，否则调色板会显示到后面。
            bool wasTopmost = Window.Topmost;
            try {
                Window.Topmost = false;
                // The current value is parsed as an HTML colour to preselect it in the dialog.
                using (var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, Color = System.Drawing.ColorTranslator.FromHtml(read()) }) {
                if (dialog.ShowDialog(new DialogOwner(new System.Windows.Interop.WindowInteropHelper(Window).Handle)) == System.Windows.Forms.DialogResult.OK) {
                    // Only #RRGGBB is written. Alpha always comes from the opacity preference.
                    write("#" + dialog.Color.R.ToString("X2") + dialog.Color.G.ToString("X2") + dialog.Color.B.ToString("X2"));
                    button.Content = name + "颜色 · " + read();
                    PetPreferences.Save();
                    ApplyColors();
                }
                }
            } finally {
                Window.Topmost = wasTopmost;
                Window.Activate();
                Scroll.ScrollToVerticalOffset(position);
            }
        });
        parent.Children.Add(button);
    }

    /// <summary>
    /// Theme numbers run from 1 to 5, matching the combo box items after the placeholder. Each
    /// entry lists background, card, text and accent in that order.
    /// </summary>
    private void SetTheme(int index) {
        string[][] themes = {
            new[] { "#EEF0F5", "#FFFFFF", "#141820", "#5C4796" },
            new[] { "#D6EAF5", "#F3FAFF", "#183348", "#17658C" },
            new[] { "#D8EBDF", "#F4FBF6", "#213F33", "#267B5C" },
            new[] { "#F0DDCB", "#FFF8EF", "#493426", "#A15028" },
            new[] { "#161C28", "#252F40", "#F1F4FA", "#BCACFF" }
        };
        string[] chosen = themes[index - 1];
        PetPreferences.PanelBackground = chosen[0];
        PetPreferences.PanelCard = chosen[1];
        PetPreferences.PanelText = chosen[2];
        PetPreferences.PanelAccent = chosen[3];
        SaveSoon();
        Build();
    }

    /// <summary>
    /// Shell takes the panel background with alpha from the opacity preference. The cards are then
    /// updated, and finally every element in the window is recoloured.
    /// </summary>
    private void ApplyColors() {
        Window.Opacity = 1;
        // 底色透明度同步用于卡片；内部文本保持完全不透明。
        Color baseColor = ColorOf(PetPreferences.PanelBackground, "#EEF0F5");
        baseColor.A = (byte)(255 * Math.Max(20, Math.Min(100, PetPreferences.PanelOpacityPercent)) / 100);
        // The gradient runs from the base colour to a version with each channel raised by 12,
        // capped at 255, at a 110° angle. Alpha stays the same, so opacity is unchanged.
        Shell.Background = PetPreferences.PanelFrosted
            ? new LinearGradientBrush(baseColor, Color.FromArgb(baseColor.A, (byte)Math.Min(255, baseColor.R + 12), (byte)Math.Min(255, baseColor.G + 12), (byte)Math.Min(255, baseColor.B + 12)), 110)
            : (Brush)new SolidColorBrush(baseColor);
        foreach (Action update in ColorUpdates) update();
        Recolor(Window);
    }

    /// <summary>
    /// Walks the whole visual tree. Text is set back to full opacity, and text tagged "accent"
    /// keeps the accent colour.
    /// </summary>
    private static void Recolor(DependencyObject root) {
        if (root is TextBlock text) {
            text.Foreground = (string)text.Tag == "accent" ? Accent : Ink;
            text.Opacity = 1;
        }
        // Every control gets the text colour first. The progress bar and button checks below then
        // override their own parts.
        if (root is Control control) control.Foreground = Ink;
        if (root is ProgressBar bar) bar.Foreground = Accent;
        if (root is Button button) {
            button.Background = ButtonBackground();
            button.BorderBrush = Accent;
        }
        int children = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < children; i++) Recolor(VisualTreeHelper.GetChild(root, i));
    }

    /// <summary>
    /// Called every second while the panel is visible and after every Build. Either it rebuilds the
    /// home page or it updates whichever status labels exist.
    /// </summary>
    private void UpdateStatus() {
        if (IsDisposed) return;
        int liveRow = LiveMonitor.ActiveRow;
        // 情绪或直播状态发生变化时重建主页。
        if (!ShowingSettings && (LastMood != Pet.ActiveMood || LastLive != liveRow)) {
            // A change of live row also changes the category. A non-zero row selects live, and
            // zero goes back to work/study or daily according to the pet's flag.
            if (LastLive != liveRow) Category = liveRow != 0 ? 2 : (Pet.WorkStudyEnabled ? 1 : 0);
            Build();
            return;
        }
        if (Companion != null) {
            // The stored start is given Unspecified kind so it is read as wall time in the Beijing
            // zone before converting to UTC.
            DateTime start = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(PetPreferences.TimerStartLocal, DateTimeKind.Unspecified), Beijing);
            TimeSpan elapsed = DateTime.UtcNow - start;
            // A start in the future shows zero instead of a negative time. For 1 day, 2 h, 3 min
            // and 4 s the label reads "1 天  02:03:04".
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            Companion.Text = (int)elapsed.TotalDays + " 天  " + elapsed.ToString(@"hh\:mm\:ss");
        }
        // Row 10 is named as the phone-game live state. Any other non-zero row is treated as the
        // computer-game one.
        if (LiveHint != null) LiveHint.Text = liveRow != 0 ? "正在保持" + (liveRow == 10 ? "手机游戏" : "电脑游戏") + "直播状态。" : "情绪随活跃值自动变化，组内动作随机播放。";
        if (Activity != null) {
            Activity.Text = Pet.CurrentActivity + " / 120 · " + Pet.CurrentMoodLabel;
            ActivityBar.Value = Pet.CurrentActivity;
            ActivityDetail.Text = PetPreferences.StatusText;
        }
        if (MonitorStatus != null) MonitorStatus.Text = LiveMonitor.StatusText;
        if (SyncStatus != null) SyncStatus.Text = PetCloud.LastSyncMessage;
    }

    /// <summary>
    /// Restarting the timer delays the save until 350 ms after the last change.
    /// </summary>
    private void SaveSoon() { SaveTimer.Stop(); SaveTimer.Start(); }
    /// <summary>
    /// Saves only if a debounced save is still pending, so nothing is written twice.
    /// </summary>
    private void FlushSave() { if (SaveTimer.IsEnabled) { SaveTimer.Stop(); PetPreferences.Save(); } }

    /// <summary>
    /// Marks the panel as disposed first, so any later UpdateStatus or Dialog restore does nothing.
    /// It then writes pending preferences, stops the status timer and closes the window for real.
    /// </summary>
    public void Dispose() {
        if (IsDisposed) return;
        IsDisposed = true;
        // The Closing handler checks this flag, and it lets this Close go through instead of
        // turning it into a hide.
        Disposing = true;
        FlushSave();
        StatusTimer.Stop();
        Window.Close();
    }
}
#pragma warning restore CA1416
