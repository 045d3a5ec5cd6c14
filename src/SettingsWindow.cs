/*
 * Builds a two-column settings window: a fixed-width sidebar with an animated pet preview, a date
 * line and a radio-button nav list, and a scrolling right pane that holds every section at once
 * but shows only the selected one. Each control made by the helpers here registers a refresher
 * closure that copies the current config value into it. Reload runs all of them with loading set,
 * so the Checked and ValueChanged events they cause never write back. User edits go through set
 * callbacks that change brain.Cfg, save and flash the saved note, which a 2.5-second timer then
 * restores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace NoodlePet
{
    // 設定視窗：側邊選一個區塊，右邊顯示那一份內容。
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Every read and write of a setting goes through this object, either through its Cfg,
        /// Store and Calendar members or through its action methods.
        /// </summary>
        readonly Brain brain;
        /// <summary>
        /// Section panels keyed by the same id as the nav buttons; AddSection always fills both
        /// dictionaries together, which Go relies on when it indexes nav[id] after checking
        /// sections.
        /// </summary>
        readonly Dictionary<string, FrameworkElement> sections = new Dictionary<string, FrameworkElement>();
        readonly Dictionary<string, RadioButton> nav = new Dictionary<string, RadioButton>();
        /// <summary>
        /// Closures that push current config values into controls, run in registration order by
        /// Reload. Each control's change handler writes back only while loading is false, so
        /// running these never saves anything.
        /// </summary>
        readonly List<Action> refreshers = new List<Action>();
        /// <summary>
        /// The exercise rows' own refreshers, also in refreshers. BuildExercises drops them with
        /// their rows before it draws new ones.
        /// </summary>
        readonly List<Action> exerciseRefreshers = new List<Action>();
        /// <summary>
        /// Players for the pet tiles and the exercise rows; the Closed handler stops every one left
        /// in here.
        /// </summary>
        readonly List<Player> players = new List<Player>();
        /// <summary>
        /// Scrolls the right pane; Go resets it to the top on every section switch.
        /// </summary>
        readonly ScrollViewer scroller;
        /// <summary>
        /// Holds all section panels stacked in AddSection call order; Go collapses all but one.
        /// </summary>
        readonly StackPanel host;
        /// <summary>
        /// Sidebar caption that Saved swaps to a confirmation and savedTimer swaps back.
        /// </summary>
        readonly TextBlock savedNote;
        /// <summary>
        /// Filled from brain.TodayLine on every Reload.
        /// </summary>
        readonly TextBlock todayText;
        /// <summary>
        /// Restores savedNote's default text 2.5 seconds after the latest save.
        /// </summary>
        readonly DispatcherTimer savedTimer;
        /// <summary>
        /// Stretch.None keeps the sprite frames at their own pixel size in the sidebar brand.
        /// </summary>
        readonly Image navPet = new Image { Stretch = Stretch.None };
        /// <summary>
        /// Drives navPet; created in the constructor before Reload, which plays idle on it.
        /// </summary>
        readonly Player navPlayer;
        /// <summary>
        /// Cached 40-pixel sprite set for the sidebar; Reload rebuilds it only when the configured
        /// character differs from its Character.
        /// </summary>
        Sprites navSprites;
        /// <summary>
        /// Container for the exercise rows, created in BuildMoves before the first BuildExercises
        /// call fills it.
        /// </summary>
        StackPanel exerciseList;
        /// <summary>
        /// Character id the exercise thumbnails were drawn with; a refresher compares it to the
        /// config and redraws the rows when they differ.
        /// </summary>
        string thumbsFor;
        /// <summary>
        /// True while Reload runs refreshers and while a handler reverts a checkbox; every change
        /// handler returns early while it is set, so programmatic changes are not saved.
        /// </summary>
        bool loading;
        // 喝水頁
        Player waterPlayer;
        /// <summary>
        /// Image showing the drinking animation in the water page's demo row.
        /// </summary>
        Image waterImg;
        /// <summary>
        /// Stays null until the water refresher first runs; it is rebuilt at 72 pixels whenever the
        /// character changes.
        /// </summary>
        Sprites waterSprites;
        /// <summary>
        /// Shows today's glass count, refreshed on each Reload.
        /// </summary>
        TextBlock waterToday;
        // 自訂提醒頁
        StackPanel reminderList;
        // Google 月曆頁
        TextBlock calBadge, calDetail, calUrlError;
        Border calDot;
        Button calSync, calUnlink;
        TextBox calUrl;
        StackPanel calSteps, calPicker, calPickerList;
        /// <summary>
        /// Signature of the calendar list and selection last drawn; FillCalendarPicker skips
        /// rebuilding rows when a new signature matches it.
        /// </summary>
        string calPickerSig;
        // Claude Code 連動頁
        TextBlock claudeBadge, claudeNotes;
        Border claudeDot;
        Button claudeButton;
        /// <summary>
        /// Last status string returned by ClaudeHooks.Status; ClaudeButtonClicked branches on it to
        /// decide whether the button removes, writes or rechecks.
        /// </summary>
        string claudeState;

        /// <summary>
        /// Builds the layout, then every section, then runs Reload and shows the first section. The
        /// order matters: the sections must exist and have registered their refreshers before
        /// Reload fills them, and navPlayer must exist before Reload plays on it.
        /// </summary>
        public SettingsWindow(Brain b)
        {
            brain = b;
            Title = Program.AppName + L.T(" 設定", " Settings");
            Width = 920; Height = 700; MinWidth = 780; MinHeight = 540;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Theme.Brush("canvas");
            UseLayoutRounding = true;
            FontFamily = (FontFamily)Application.Current.FindResource("font-text");

            var root = new Grid();
            // The sidebar column is fixed at 232 pixels; the second column takes the remaining
            // width.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232) });
            root.ColumnDefinitions.Add(new ColumnDefinition());

            var side = new DockPanel { Margin = new Thickness(16, 20, 16, 16) };
            // Brand header: the pet image in an auto-width column, with the app name and today's
            // line beside it.
            var brand = new Grid { Margin = new Thickness(4, 0, 0, 20) };
            brand.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            brand.ColumnDefinitions.Add(new ColumnDefinition());
            navPlayer = new Player(navPet);
            brand.Children.Add(navPet);
            var word = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            word.Children.Add(T(Program.AppName, "t-body", null, FontWeights.SemiBold));
            todayText = T("", "t-caption");
            word.Children.Add(todayText);
            Grid.SetColumn(word, 1);
            brand.Children.Add(word);
            DockPanel.SetDock(brand, Dock.Top);
            side.Children.Add(brand);
            // Docked to the bottom before navList is added, so the nav list (the last child) fills
            // the space between header and caption.
            savedNote = T(L.T("改了就會自動儲存", "Changes are saved automatically"), "t-caption");
            DockPanel.SetDock(savedNote, Dock.Bottom);
            savedNote.Margin = new Thickness(12, 0, 0, 0);
            side.Children.Add(savedNote);
            var navList = new StackPanel();
            side.Children.Add(navList);
            // The border draws only a right-hand hairline, separating sidebar from content.
            var rule = new Border { BorderBrush = Theme.Brush("hairline"), BorderThickness = new Thickness(0, 0, 1, 0), Child = side };
            root.Children.Add(rule);

            // Content width is capped at 720 and left-aligned, so wide windows leave empty space
            // on the right rather than stretching rows.
            host = new StackPanel { MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
            // Horizontal scrolling is disabled so rows wrap to the pane width; Focusable false
            // keeps the scroller out of the tab order.
            scroller = new ScrollViewer { Content = host, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(40, 32, 32, 48), Focusable = false };
            Grid.SetColumn(scroller, 1);
            root.Children.Add(scroller);
            Content = root;

            // Each Build method runs here, registering its refreshers and its panel; the nav list
            // order and the order of panels in host follow these calls.
            AddSection(navList, "remind",    L.T("伸展提醒", "Stretch reminders"), BuildRemind());
            AddSection(navList, "moves",     L.T("伸展動作", "Exercises"), BuildMoves());
            AddSection(navList, "water",     L.T("喝水", "Water"), BuildWater());
            AddSection(navList, "reminders", L.T("自訂提醒", "Custom reminders"), BuildReminders());
            AddSection(navList, "calendar",  L.T("Google 月曆", "Google Calendar"), BuildCalendar());
            AddSection(navList, "pet",       L.T("桌寵", "Pet"), BuildPet());
            AddSection(navList, "quiet",     L.T("勿擾", "Do not disturb"), BuildQuiet());
            AddSection(navList, "claude", "Claude Code", BuildClaude());
            AddSection(navList, "general",   L.T("一般", "General"), BuildGeneral());

            // Saved calls Stop and then Start, so a run of quick saves keeps the confirmation
            // visible until 2.5 seconds after the last one.
            savedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            savedTimer.Tick += (s, e) => { savedTimer.Stop(); savedNote.Text = L.T("改了就會自動儲存", "Changes are saved automatically"); };
            SourceInitialized += (s, e) => Native.DarkTitleBar(new WindowInteropHelper(this).Handle); // 深色標題列，Win+Tab 看起來才像一個 App
            // PreviewKeyDown tunnels from the window first, so Escape closes the window even while
            // a text box has focus.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
            // Stops every animation when the window closes; waterPlayer is checked for null
            // because only BuildWater creates it.
            Closed += (s, e) =>
            {
                foreach (var p in players) p.Stop();
                navPlayer.Stop();
                if (waterPlayer != null) waterPlayer.Stop();
            };
            // Reload fills every control with loading set, so no handler saves during start-up. Go
            // then checks the remind radio, whose Checked handler calls Go again; that inner call
            // finds the radio already checked and stops there.
            Reload();
            Go("remind");
            // 起始焦點給最上面那個選項。
            Loaded += (s, e) => nav["remind"].Focus();
        }

        /// <summary>
        /// Makes a styled text block; margin and weight are applied only when given, so otherwise
        /// the style's own values stand.
        /// </summary>
        static TextBlock T(string s, string style, Thickness? margin = null, FontWeight? weight = null)
        {
            var t = new TextBlock { Text = s, Style = Theme.Style(style) };
            if (margin != null) t.Margin = margin.Value;
            if (weight != null) t.FontWeight = weight.Value;
            return t;
        }

        /// <summary>
        /// Adds a nav radio button and registers the content under the same id in nav and sections.
        /// The content starts collapsed and is appended to host, so only Go ever makes a section
        /// visible.
        /// </summary>
        void AddSection(StackPanel navList, string id, string label, FrameworkElement content)
        {
            var item = new RadioButton { Style = Theme.Style("nav-item"), Content = label, GroupName = "nav" };
            // Checking a nav item by click or by arrow keys within the radio group routes to Go.
            item.Checked += (s, e) => Go(id);
            navList.Children.Add(item);
            nav[id] = item;
            content.Visibility = Visibility.Collapsed;
            sections[id] = content;
            host.Children.Add(content);
        }

        /// <summary>
        /// Shows one section and collapses the rest; unknown ids are ignored. The hook, calendar
        /// and reminder pages are also refreshed on each visit, because they show hook-file status,
        /// sync status and next-run times read at that moment rather than only config values.
        /// </summary>
        public void Go(string id)
        {
            if (!sections.ContainsKey(id)) return;
            foreach (var kv in sections)
                kv.Value.Visibility = kv.Key == id ? Visibility.Visible : Visibility.Collapsed;
            // Setting IsChecked only when it is not already checked stops the Checked, Go, Checked
            // loop when Go is called from code.
            if (nav[id].IsChecked != true) nav[id].IsChecked = true;
            scroller.ScrollToTop();
            if (id == "claude") RefreshClaude();
            if (id == "calendar") RefreshCalendar();
            if (id == "reminders") FillReminders();
        }

        // ---- 共用砌塊（Section / Row / Label / Group）------------------

        static StackPanel Section(string title, string desc, params UIElement[] children)
        {
            var s = new StackPanel();
            s.Children.Add(T(title, "t-headline"));
            if (desc != null) s.Children.Add(T(desc, "t-body-sm-subtle", new Thickness(0, 8, 0, 0)));
            foreach (var c in children) s.Children.Add(c);
            return s;
        }

        /// <summary>
        /// Eyebrow subheading with 32 pixels above it to separate groups within a section.
        /// </summary>
        static TextBlock Label(string s)
        {
            return T(s, "t-eyebrow", new Thickness(0, 32, 0, 8));
        }

        /// <summary>
        /// Wraps rows in one rounded card; every row after the first gets a one-pixel top hairline,
        /// so dividers appear only between rows.
        /// </summary>
        static Border Group(params FrameworkElement[] rows)
        {
            var list = new StackPanel();
            for (int i = 0; i < rows.Length; i++)
            {
                var cell = new Border { Child = rows[i], Padding = new Thickness(16, 14, 16, 14),
                    BorderBrush = Theme.Brush("hairline"), BorderThickness = new Thickness(0, i == 0 ? 0 : 1, 0, 0) };
                list.Children.Add(cell);
            }
            return new Border { Background = Theme.Brush("surface-1"), BorderBrush = Theme.Brush("hairline"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Child = list, Margin = new Thickness(0, 16, 0, 0) };
        }

        /// <summary>
        /// Two-column row with the label and optional description on the left and the control in an
        /// auto-width right column. A null control leaves a text-only row. The error block, when
        /// given, sits under the description so its message appears beside the field it belongs to.
        /// </summary>
        static FrameworkElement Row(string label, string desc, FrameworkElement control, TextBlock error = null)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(T(label, "t-body-sm", null, FontWeights.Medium));
            if (desc != null) text.Children.Add(T(desc, "t-caption", new Thickness(0, 2, 0, 0)));
            if (error != null) text.Children.Add(error);
            grid.Children.Add(text);
            if (control != null)
            {
                control.Margin = new Thickness(24, 0, 0, 0);
                control.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(control, 1);
                grid.Children.Add(control);
                // A control with no accessible name yet takes the row label as its name; Toggle,
                // Number and SliderControl set names in advance, so this mostly covers plain
                // buttons.
                if (AutomationProperties.GetName(control) == "") AutomationProperties.SetName(control, label);
            }
            return grid;
        }

        /// <summary>
        /// Error caption that starts collapsed; Number, TimeBox and LinkUrl fill its text and show
        /// it when input fails.
        /// </summary>
        static TextBlock ErrorText()
        {
            return new TextBlock { Style = Theme.Style("t-caption"), Foreground = Theme.Brush("semantic-danger"),
                Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        }

        // ---- 控制元件 -----------------------------------------------------------

        void Saved() { savedNote.Text = L.T("已儲存", "Saved"); savedTimer.Stop(); savedTimer.Start(); }

        /// <summary>
        /// Persists and applies through brain.SaveAndApply, then flashes the note; most setters
        /// call this, while the list pages call brain.Store.SaveConfig directly.
        /// </summary>
        void Save() { brain.SaveAndApply(); Saved(); }

        /// <summary>
        /// Switch bound to a getter and setter. The refresher sets IsChecked from get, and one
        /// handler serves both Checked and Unchecked. Toggle itself only calls Saved, so persisting
        /// is left to each setter, most of which call Save.
        /// </summary>
        CheckBox Toggle(Func<bool> get, Action<bool> set, string name)
        {
            var cb = new CheckBox { Style = Theme.Style("toggle") };
            AutomationProperties.SetName(cb, name);
            refreshers.Add(() => cb.IsChecked = get());
            RoutedEventHandler h = (s, e) => { if (!loading) { set(cb.IsChecked == true); Saved(); } };
            cb.Checked += h; cb.Unchecked += h;
            return cb;
        }

        /// <summary>
        /// Integer box bound to a getter and setter. Its range runs from min to the value max
        /// returns at commit time, so the upper bound can follow another setting. The refresher
        /// rewrites the text, clears the error Tag and hides the error.
        /// </summary>
        FrameworkElement Number(Func<int> get, Action<int> set, int min, Func<int> max, string unit, TextBlock error, string name)
        {
            var box = new TextBox { Style = Theme.Style("text-input"), Width = 80, TextAlignment = TextAlignment.Right };
            AutomationProperties.SetName(box, name);
            refreshers.Add(() => { box.Text = get().ToString(CultureInfo.InvariantCulture); box.Tag = null; error.Visibility = Visibility.Collapsed; });
            // Commit parses the trimmed text as an invariant integer. In range, it clears the
            // error and calls set only when the value differs, so leaving an untouched box does
            // not save. Otherwise it sets Tag to "error" and shows the allowed range.
            Action commit = () =>
            {
                int v;
                int hi = max();
                // With min 5 and max 240, " 30 " commits 30; "4", "3.5" and "abc" all show the
                // 5–240 message and leave the stored value alone.
                if (int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= min && v <= hi)
                {
                    box.Tag = null; error.Visibility = Visibility.Collapsed;
                    if (v != get()) set(v);
                }
                else
                {
                    box.Tag = "error";
                    error.Text = L.T("請輸入 ", "Enter a whole number from ") + min + "–" + hi + L.T(" 的整數", "");
                    error.Visibility = Visibility.Visible;
                }
            };
            box.LostKeyboardFocus += (s, e) => commit();
            box.GotKeyboardFocus += (s, e) => box.SelectAll();
            // Enter commits without passing the key on. Up and Down step the value by one from the
            // typed number (or from the stored value if the text doesn't parse), clamp it to the
            // range and commit at once; at 240 with max 240, Up stays 240.
            box.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) { commit(); e.Handled = true; }
                else if (e.Key == Key.Up || e.Key == Key.Down)
                {
                    int v;
                    if (!int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) v = get();
                    v = Math.Max(min, Math.Min(max(), v + (e.Key == Key.Up ? 1 : -1)));
                    box.Text = v.ToString(CultureInfo.InvariantCulture);
                    box.SelectAll();
                    commit();
                    e.Handled = true;
                }
            };
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(box);
            var unitText = T(unit, "t-body-sm-subtle", new Thickness(8, 0, 0, 0));
            panel.Children.Add(unitText);
            unitText.VerticalAlignment = VerticalAlignment.Center;
            unitText.MinWidth = 28; // 「分鐘」「秒」都塞同一個寬度
            return panel;
        }

        /// <summary>
        /// Pill of mutually exclusive radio buttons; each option is a pair of stored value and
        /// label. Only Checked writes, since checking one radio in the group unchecks the others.
        /// The refresher checks exactly the option whose value equals get().
        /// </summary>
        FrameworkElement Segments(string group, string[][] options, Func<string> get, Action<string> set)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var o in options)
            {
                var rb = new RadioButton { Style = Theme.Style("segment"), Content = o[1], GroupName = group };
                var value = o[0];
                rb.Checked += (s, e) => { if (!loading) { set(value); Saved(); } };
                refreshers.Add(() => rb.IsChecked = get() == value);
                row.Children.Add(rb);
            }
            return new Border { Background = Theme.Brush("canvas"), BorderBrush = Theme.Brush("hairline"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9999), Padding = new Thickness(3), Child = row };
        }

        /// <summary>
        /// Slider snapping to step between min and max, with its formatted value shown to the
        /// right. The label updates on every change, loading included, while writes are debounced
        /// so set runs once, 300 ms after the last movement, with the slider's final value.
        /// </summary>
        FrameworkElement SliderControl(double min, double max, double step, Func<double> get, Action<double> set, Func<double, string> format, string name)
        {
            var sl = new Slider { Style = Theme.Style("slider"), Minimum = min, Maximum = max, SmallChange = step,
                LargeChange = step * 5, Width = 200, IsSnapToTickEnabled = true, TickFrequency = step };
            AutomationProperties.SetName(sl, name);
            var val = T("", "t-body-sm-subtle", new Thickness(12, 0, 0, 0));
            val.Width = 64; val.VerticalAlignment = VerticalAlignment.Center;
            var apply = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            apply.Tick += (s, e) => { apply.Stop(); set(sl.Value); Saved(); };
            sl.ValueChanged += (s, e) =>
            {
                val.Text = format(sl.Value);
                if (loading) return;
                apply.Stop(); apply.Start(); // 寫設定會觸發重生/重載桌寵，拖拉時不要每個刻度都做
            };
            // Sets Value and then formats again, because ValueChanged does not fire when the
            // stored value equals the current one, which would leave the label empty on first
            // load.
            refreshers.Add(() => { sl.Value = get(); val.Text = format(sl.Value); });
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(sl);
            row.Children.Add(val);
            return row;
        }

        /// <summary>
        /// Plain button whose click runs the given action.
        /// </summary>
        static Button Btn(string text, string style, Action click)
        {
            var b = new Button { Content = text, Style = Theme.Style(style) };
            b.Click += (s, e) => click();
            return b;
        }

        // 「一般」頁：作者連絡方式——開啟郵件 App 並預填回報版本與系統。
        const string AuthorEmail = "bravaren@gmail.com";
        /// <summary>
        /// General page: start-with-Windows toggle, intro replay, data folder, about text with
        /// disclaimers, a license dialog and contact rows.
        /// </summary>
        FrameworkElement BuildGeneral()
        {
            var reveal = Btn(L.T("開啟資料夾", "Open folder"), "button-secondary", () =>
            {
                // The folder path is quoted so paths with spaces open as one argument; a failed
                // start shows the exception message in a dialog.
                try { Process.Start("explorer.exe", "\"" + Store.Dir + "\""); }
                catch (Exception x) { Dialog.Info(this, L.T("打不開資料夾", "Can't open the folder"), x.Message); }
            });
            // Replay starts the intro again through brain.StartIntro.
            var replay = Btn(L.T("重看一次", "Replay"), "button-secondary", () => { brain.StartIntro(); });
            // Shows the license text from LicenseView inside a confirm dialog with a single close
            // button.
            var license = Btn(L.T("授權資訊…", "Licenses…"), "button-secondary", () =>
                    Dialog.Confirm(this, L.T("授權資訊", "Licenses"),
                                   L.T("拉麵以 MIT 授權釋出；角色、動作示範與說明來自 Noodle，沿用原作者的 MIT 授權。",
                                       "Lamian is released under the MIT License. The characters, exercise demos and instructions come from Noodle, under the original author's MIT License."),
                                   LicenseView(), L.T("關閉", "Close"), null, false));
            license.HorizontalAlignment = HorizontalAlignment.Left;
            license.Margin = new Thickness(0, 16, 0, 0);
            // Opens the mail handler with a prefilled subject and a body ending in the app version
            // and Environment.OSVersion.VersionString.
            var mail = Btn(L.T("寄信給作者", "Email the author"), "button-secondary", () =>
            {
                // Subject and body are percent-escaped for the mailto link, and CRLF line breaks
                // survive escaping.
                OpenUrl("mailto:" + AuthorEmail +
                        "?subject=" + Uri.EscapeDataString(Program.AppName + L.T(" Windows 版意見回饋（v", " for Windows feedback (v") + Program.Version + L.T("）", ")")) +
                        "&body=" + Uri.EscapeDataString(
                            L.T("（請寫下你的建議；回報問題的話，請說明做了什麼、發生什麼事）\r\n\r\n\r\n\r\n——\r\n",
                                "(Write your suggestion here. For a bug, please say what you did and what happened.)\r\n\r\n\r\n\r\n——\r\n") +
                            Program.AppName + L.T(" Windows 版 v", " for Windows v") + Program.Version + "\r\n" + Environment.OSVersion.VersionString + "\r\n"));
            });
            var more = Btn(L.T("前往 DALVATO", "Visit DALVATO"), "button-secondary", () => OpenUrl(L.T("https://dalvato.pages.dev/", "https://dalvato.pages.dev/en/")));
            var contact = Group(
                Row(L.T("聯繫作者", "Contact"),
                    L.T("有建議、想要的功能，或遇到問題（bug），都歡迎寫信告訴我：bravaren@gmail.com", "Suggestions, feature requests or bugs? Send me an email: bravaren@gmail.com"), mail),
                Row(L.T("更多軟體", "More apps"), L.T("作者的其他 App 都放在 DALVATO，歡迎去看看。", "My other apps are on DALVATO. Come take a look."), more));
            contact.Margin = new Thickness(0, 16, 0, 0);
            // The toggle writes Native.AutoStart directly, so nothing goes through Save.
            return Section(L.T("一般", "General"), null,
                Group(
                    Row(L.T("開機自動啟動", "Start with Windows"), L.T("登入 Windows 後桌寵自己出來。", "The pet appears after you sign in to Windows."),
                        Toggle(() => Native.AutoStart, v => Native.AutoStart = v, L.T("開機自動啟動", "Start with Windows"))),
                    Row(L.T("開場導覽", "Intro tour"), L.T("第一次打開時的介紹和桌面環境檢查。", "The first-run introduction and desk setup check."), replay),
                    Row(L.T("設定與紀錄", "Settings and logs"), Store.Dir, reveal)),
                Label(L.T("關於", "About")),
                T(Program.AppName + " v" + Program.Version, "t-body-sm", null, FontWeights.Medium),
                T(L.T("非官方的 Windows 改寫版：角色、動作示範與說明來自 Noodle（© 2026 Pelranix Almevex，MIT 授權），與原作者無關，也未經原作者背書。喝水動作、提醒和行事曆功能是這個版本另外加的。",
                      "An unofficial Windows port: the characters, exercise demos and instructions come from Noodle (© 2026 Pelranix Almevex, MIT License). Not affiliated with or endorsed by the original author. The water animation, reminders and calendar features were added in this version."),
                  "t-caption", new Thickness(0, 4, 0, 0)),
                T(L.T("伸展動作只是一般的活動建議，不能取代醫療建議；做的時候覺得痛或不舒服就停下來，有傷病請先問醫師或物理治療師。",
                      "The stretches are general activity suggestions, not medical advice. Stop if anything hurts or feels wrong; if you have an injury or condition, ask a doctor or physiotherapist first."),
                  "t-caption", new Thickness(0, 8, 0, 0)),
                T(L.T("Claude、Claude Code 是 Anthropic 的商標；Google、Google 月曆是 Google 的商標。本程式與 Anthropic、Google 沒有關係。",
                      "Claude and Claude Code are trademarks of Anthropic; Google and Google Calendar are trademarks of Google. This program is not affiliated with Anthropic or Google."),
                  "t-caption", new Thickness(0, 8, 0, 0)),
                license,
                contact);
        }

        /// <summary>
        /// Builds a scrollable panel with both license files from Res, each under its own heading.
        /// </summary>
        internal FrameworkElement LicenseView()
        {
            var panel = new StackPanel();
            var texts = new[] { new[] { L.T("拉麵（noodle-pet）", "Lamian (noodle-pet)"), "LICENSE.txt" }, new[] { L.T("Noodle（原作）", "Noodle (original)"), "LICENSE-noodle.txt" } };
            for (int i = 0; i < texts.Length; i++)
            {
                string body;
                // A missing or unreadable file is logged and replaced by an error line, so the
                // dialog still opens. The reflow then turns "A\nB\n\nCopyright X\nY" into "A
                // B\n\nCopyright X\nY".
                try { using (var s = new StreamReader(Res.Open(texts[i][1]), System.Text.Encoding.UTF8)) body = s.ReadToEnd().Trim(); }
                catch (Exception x) { Store.LogError(x); body = L.T("讀不到授權檔：", "Can't read the license file: ") + x.Message; }
                // 段落內的換行接成一行；「Copyright (c) …」那一段保留原樣。
                body = string.Join("\n\n", body.Replace("\r\n", "\n").Split(new[] { "\n\n" }, StringSplitOptions.None)
                                               .Select(p => p.StartsWith("Copyright") ? p : p.Replace('\n', ' ')));
                // The first heading has no top margin; the second gets 24 pixels to separate the
                // two texts.
                panel.Children.Add(T(texts[i][0], "t-eyebrow", new Thickness(0, i == 0 ? 0 : 24, 0, 8)));
                panel.Children.Add(new TextBlock { Text = body, Style = Theme.Style("t-mono"), TextWrapping = TextWrapping.Wrap,
                    Foreground = Theme.Brush("ink-muted") });
            }
            // The scroller is focusable with a focus visual so keyboard users can reach it and
            // scroll the text; MaxHeight 340 keeps the dialog short.
            var view = new ScrollViewer { Content = panel, MaxHeight = 340, Padding = new Thickness(16, 12, 16, 12), Focusable = true, FocusVisualStyle = Theme.Style("focus-visual"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            AutomationProperties.SetName(view, L.T("授權條款全文", "Full license text"));
            // Opens the upstream source through OpenUrl.
            var src = Btn(L.T("開啟 Noodle 原始碼", "Open Noodle source"), "button-secondary", () => OpenUrl("https://github.com/miritec/noodle"));
            src.HorizontalAlignment = HorizontalAlignment.Left;
            src.Margin = new Thickness(0, 12, 0, 0);
            return new StackPanel { Children = {
                new Border { Background = Theme.Brush("surface-1"), BorderBrush = Theme.Brush("hairline"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = view },
                src } };
        }

        /// <summary>
        /// UseShellExecute lets the shell pick the default handler, so the same call opens web
        /// pages and mailto links; failures appear in a dialog.
        /// </summary>
        void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception x) { Dialog.Info(this, L.T("打不開瀏覽器", "Can't open the browser"), x.Message); }
        }

        /// <summary>
        /// Pushes current config into every control, then refreshes the sidebar. The loading flag
        /// is cleared in finally, so a throwing refresher cannot leave every handler disabled. The
        /// list is copied first because one refresher calls BuildExercises, which changes
        /// refreshers while the loop runs.
        /// </summary>
        public void Reload()
        {
            loading = true;
            try { foreach (var r in refreshers.ToList()) r(); }
            finally { loading = false; }
            todayText.Text = brain.TodayLine();
            // A new 40-pixel sprite set is made only when the character has changed, so ordinary
            // reloads keep the cached one.
            if (navSprites == null || navSprites.Character != brain.Cfg.character) navSprites = new Sprites(brain.Cfg.character, 40);
            navPlayer.Play(navSprites, "idle");
            // The hook page is refreshed here only while it is visible; the other pages are
            // refreshed when Go shows them.
            if (sections.ContainsKey("claude") && sections["claude"].Visibility == Visibility.Visible) RefreshClaude();
        }
    }
}
