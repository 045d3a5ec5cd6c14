/*
 * Shows a borderless, transparent, topmost speech-bubble card next to the pet, one panel at a
 * time: stretch nudges, a timed follow-along stretch, water reminders, messages, done and pause
 * notes, and a multi-page intro. Each public Show method calls Reset to blank the card, fills
 * text, buttons and callbacks into Brain, then calls Open with a kind name, an auto-close delay
 * and a timeout action. Open places the card from pet.CellRect and pet.Work, shows it, sets its
 * Top once its height is known, and plays the entrance only when nothing was showing. Kind is the
 * shared state: null means closed, and deferred callbacks check it before acting. Timers made by
 * After are tracked so Reset and Dismiss can cancel them, and the peek animation draws peek
 * sprites behind the card until StopPeek calls pet.Reappear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using Path = System.Windows.Shapes.Path;

namespace NoodlePet {
    /// <summary>
    /// 氣泡視窗：伸展提醒、跟做計時、喝水、訊息與首次說明共用的對話卡。
    ///
    /// 卡片的骨架：
    ///   Header（標籤 + 右側資訊）
    ///   Bar    （timer + 進度條；伸展中才有）
    ///   對話區 （內容 + 可摺疊步驟列表）
    ///   Footer （主按鈕 / 次按鈕 + 文字連結，或步驟小圓點）
    /// </summary>
    public class BubbleWindow : Window {
        /// <summary>
        /// Fixed card width; Layout clamps the card's left edge and the tail position against it,
        /// and Peek uses it for its clip width and horizontal clamp.
        /// </summary>
        const double W = 300;

        // 狀態圖示
        const string IconCheck = "M3.5,8.5 L6.5,11.5 L12.5,4.5";
        /// <summary>
        /// Path-markup geometries parsed with Geometry.Parse; SetNote picks the clock only for icon
        /// "clock" and the check for anything else, and intro step 4 uses the check.
        /// </summary>
        const string IconClock = "M8,1.5 A6.5,6.5 0 1 1 7.99,1.5 M8,4.6 L8,8 L10.4,9.6";

        /// <summary>
        /// brain receives every button action and supplies config; pet supplies cell position,
        /// scale S, work area and sprites.
        /// </summary>
        readonly Brain brain;
        readonly PetWindow pet;

        // 由 Bubble.xaml 載入
        readonly Grid root;

        /// <summary>
        /// Filled by Find from the loaded XAML; Find uses "as", so a missing or wrongly typed name
        /// leaves the field null.
        /// </summary>
        readonly StackPanel stack, pick, setup, steps, dots;
        readonly Border card, bar;
        readonly FrameworkElement tailTop, tailBottom;
        readonly FrameworkElement header, timerRow, barTrack, noteRow, footer;
        readonly TextBlock eyebrow, meta, title, body, spec, timerSpec, clock, note;
        readonly Path noteIcon;
        readonly Button primary, secondary, link;

        // 卡後的偷看動畫層
        readonly Canvas peekBackLayer;
        readonly Image peekBack, peekFront;

        /// <summary>
        /// rise moves the whole stack during the entrance slide; backY and frontY move the two peek
        /// sprites.
        /// </summary>
        readonly TranslateTransform rise = new TranslateTransform();
        readonly TranslateTransform backY = new TranslateTransform();
        readonly TranslateTransform frontY = new TranslateTransform();
        /// <summary>
        /// dismiss drives auto-close; countdown refreshes the stretch clock every 200 ms; peekTimer
        /// delays the peek; pending holds the one-shot timers from After so they can all be stopped
        /// together.
        /// </summary>
        readonly DispatcherTimer dismiss = new DispatcherTimer();
        readonly DispatcherTimer countdown = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        readonly DispatcherTimer peekTimer = new DispatcherTimer();
        readonly List<DispatcherTimer> pending = new List<DispatcherTimer>();

        /// <summary>
        /// Callbacks for the panel on screen, swapped by SetButtons, SetLink and Open; the click
        /// handlers read these fields at click time, so no rewiring is needed per panel.
        /// </summary>
        Action onPrimary, onSecondary, onLink, onTimeout;
        /// <summary>
        /// dismissAt is the wall-clock auto-close deadline that DismissTick checks and that
        /// mouse-leave can push back; stretchEnd and stretchTotal drive the clock and progress bar.
        /// </summary>
        DateTime dismissAt, stretchEnd;
        double stretchTotal = 30;

        /// <summary>
        /// Tail tip x relative to the card's left edge, kept within 20..W-20 by Layout; Peek also
        /// centres the sprites on it.
        /// </summary>
        double tailX = 150;
        /// <summary>
        /// hovering holds off auto-close; touched records any hover, mouse press or button press
        /// since Open and blocks the peek.
        /// </summary>
        bool hovering, touched;
        /// <summary>
        /// Whether the card sits above the pet with the tail pointing down; set by Layout and read
        /// by Anchor, Open's slide direction and Peek.
        /// </summary>
        bool above = true;
        bool stepsOpen;
        /// <summary>
        /// While true the card stays hidden but Kind and content are kept; Open does not show it.
        /// </summary>
        bool suppressed;

        // 偷看的狀態
        bool peeking;

        // 不搶焦點
        IntPtr hwnd;

        /// <summary>測試用：開著不讓它真的顯示。</summary>
        public static bool Headless;

        /// <summary>目前顯示的面板種類，沒有時是 null。</summary>
        public string Kind { get; private set; }

        /// <summary>
        /// Sets the window up as a non-activating, topmost, transparent popup sized to its content,
        /// loads Bubble.xaml, resolves the named parts and wires the events once for the window's
        /// lifetime.
        /// </summary>
        public BubbleWindow(Brain b, PetWindow p) {
            brain = b;
            pet = p;
            Title = Program.AppName;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            UseLayoutRounding = true;

            // The resource stream is disposed as soon as XamlReader has built the tree.
            using (Stream s = Res.Open("Bubble.xaml")) {
                root = (Grid)XamlReader.Load(s);
            }
            Content = root;

            stack = Find<StackPanel>("Stack");
            pick = Find<StackPanel>("Pick");
            setup = Find<StackPanel>("Setup");
            steps = Find<StackPanel>("Steps");
            dots = Find<StackPanel>("Dots");
            card = Find<Border>("Card");
            bar = Find<Border>("Bar");
            tailTop = Find<FrameworkElement>("TailTop");
            tailBottom = Find<FrameworkElement>("TailBottom");
            header = Find<FrameworkElement>("Header");
            timerRow = Find<FrameworkElement>("TimerRow");
            barTrack = Find<FrameworkElement>("BarTrack");
            noteRow = Find<FrameworkElement>("NoteRow");
            footer = Find<FrameworkElement>("Footer");
            eyebrow = Find<TextBlock>("Eyebrow");
            meta = Find<TextBlock>("Meta");
            title = Find<TextBlock>("Title");
            body = Find<TextBlock>("Body");
            spec = Find<TextBlock>("Spec");
            timerSpec = Find<TextBlock>("TimerSpec");
            clock = Find<TextBlock>("Clock");
            note = Find<TextBlock>("Note");
            noteIcon = Find<Path>("NoteIcon");
            primary = Find<Button>("Primary");
            secondary = Find<Button>("Secondary");
            link = Find<Button>("Link");
            peekBackLayer = Find<Canvas>("PeekBackLayer");
            peekBack = Find<Image>("PeekBack");
            peekFront = Find<Image>("PeekFront");

            // 動畫只掛在 RenderTransform 上，不影響版面大小。
            stack.RenderTransform = rise;
            peekBack.RenderTransform = backY;
            peekFront.RenderTransform = frontY;

            // Marks the title as an assertive live region so that Announce's LiveRegionChanged
            // event can prompt screen readers to speak each new title.
            AutomationProperties.SetLiveSetting(title, AutomationLiveSetting.Assertive);

            // Clicks go through Run, which sets touched and tolerates a null callback, so a hidden
            // or action-less button does nothing.
            primary.Click += (s, e) => Run(onPrimary);
            secondary.Click += (s, e) => Run(onSecondary);
            link.Click += (s, e) => Run(onLink);
            card.MouseEnter += (s, e) => { hovering = true; touched = true; };
            card.MouseLeave += (s, e) => {
                hovering = false;
                // When the pointer leaves while auto-close is running, fewer than 6 s left are
                // stretched to 6 s from now; for example 2 s left becomes 6 s, while 10 s left
                // stays 10 s.
                if (dismiss.IsEnabled && (dismissAt - DateTime.Now).TotalSeconds < 6) dismissAt = DateTime.Now.AddSeconds(6);
            };
            card.PreviewMouseDown += (s, e) => touched = true;
            // Right-click on the card opens the same menu as brain.ShowMenu.
            card.MouseRightButtonUp += (s, e) => brain.ShowMenu();

            dismiss.Tick += (s, e) => DismissTick();
            countdown.Tick += (s, e) => UpdateCountdown();
            // peekTimer is one-shot: it stops itself before calling Peek.
            peekTimer.Tick += (s, e) => { peekTimer.Stop(); Peek(); };

            // Any size change, such as steps expanding or a note appearing, re-runs Anchor so the
            // tail stays on the pet.
            SizeChanged += (s, e) => Anchor();

            // The window handle exists only from SourceInitialized on; until then hwnd is
            // IntPtr.Zero when passed to Native.
            SourceInitialized += (s, e) => {
                hwnd = new WindowInteropHelper(this).Handle;
                Native.MakeToolNoActivate(hwnd);
            };
        }

        /// <summary>
        /// Looks up a name in the XAML name scope; returns null instead of throwing when the name
        /// is absent or the type differs.
        /// </summary>
        T Find<T>(string name) where T : class {
            return root.FindName(name) as T;
        }

        /// <summary>
        /// Marks the card as touched even when the action is null, so pressing any button also
        /// cancels a pending peek.
        /// </summary>
        void Run(Action a) {
            touched = true;
            if (a != null) a();
        }

        /// <summary>
        /// Height reserved above the card for the peek sprites, scaled by pet.S; for example S =
        /// 1.5 gives 72.
        /// </summary>
        double PeekRoom { get { return 48 * pet.S; } }

        /// <summary>跟著角色重新定位。</summary>
        public void Follow() {
            // A no-op while closed, so the pet can call it on every move.
            if (Kind == null) return;
            Layout();
            Anchor();
        }

        /// <summary>決定卡片的左右位置和上下朝向。</summary>
        void Layout() {
            // Sets Left, tailX, above and the tail and stack margins; Top is left to Anchor
            // because it needs the window's real height.
            Rect placed = pet.CellRect;
            Rect area = pet.Work;

            double anchor = placed.Left + placed.Width / 2;
            // Centres the card on the pet and clamps it 8 units inside the work area; with area
            // 0..1920 and the pet's centre at 1900, left = min(1920-8-300, 1900-150) = 1612, and
            // tailX = min(280, 1900-1612) = 280.
            double left = Math.Max(area.Left + 8, Math.Min(area.Right - 8 - W, anchor - W / 2));
            tailX = Math.Max(20, Math.Min(W - 20, anchor - left));

            // Measures with width W and unbounded height to learn the card's height before
            // deciding whether it fits above.
            card.Measure(new Size(W, double.PositiveInfinity));

            double room = 9 + 4;                       // 尾巴尖 + 間距
            // The card goes above only if the space from the work-area top down to the pet's top
            // plus 14*S fits the card plus 13 units for tail and gap; otherwise it goes below. For
            // example, with pet top 400, S = 1 and area top 0, the 414 units of room allow a card
            // up to 401 high.
            above = placed.Top + 14 * pet.S - area.Top >= card.DesiredSize.Height + room;

            // 卡片在上 → 尖在下
            tailBottom.Visibility = above ? Visibility.Visible : Visibility.Collapsed;
            tailTop.Visibility = above ? Visibility.Collapsed : Visibility.Visible;

            // Shifts the active tail horizontally by tailX - 8, and the -1 margins pull the tail
            // one unit into the card edge.
            tailBottom.Margin = new Thickness(tailX - 8, -1, 0, 0);
            tailTop.Margin = new Thickness(tailX - 8, 0, 0, -1);

            // 卡在上方時留出偷看的空間
            stack.Margin = new Thickness(0, above ? PeekRoom : 0, 0, 0);
            // Only the horizontal position is applied here; Anchor sets Top after layout.
            Left = left;
        }

        void Anchor() {
            // Skips while closed or before the window has a height. Above the pet, the bottom edge
            // sits at the pet's top plus 14*S; below, the top sits at the pet's top plus 106*S.
            if (Kind == null || ActualHeight <= 0) return;
            Rect placed = pet.CellRect;
            Top = above ? placed.Top + 14 * pet.S - ActualHeight : placed.Top + 106 * pet.S;
        }

        // ==================== 顯示 ====================

        void Open(string kind, int seconds, Action timeout) {
            // Read before Kind changes, so swapping one panel for another does not replay the
            // entrance animation.
            bool wasShown = Kind != null;
            Kind = kind;
            touched = false;
            // Any running peek ends whenever a new panel opens, which restores the pet.
            StopPeek();

            // The old deadline is always cancelled; a seconds value of 0 or less means no
            // auto-close, and the stored timeout is then never fired by the timer.
            dismiss.Stop();
            onTimeout = timeout;
            if (seconds > 0) {
                dismissAt = DateTime.Now.AddSeconds(seconds);
                // The first tick is scheduled for the full duration; DismissTick re-checks
                // dismissAt because hovering and mouse-leave can move it.
                dismiss.Interval = TimeSpan.FromSeconds(seconds);
                dismiss.Start();
            }

            Layout();

            // Content and Kind are updated even when suppressed or headless, so
            // SetSuppressed(false) can later show the current panel.
            if (!IsVisible && !suppressed && !Headless) {
                Show();
                Native.KeepTopmost(hwnd);
            }
            // 先把高度量進來，錨才會落在正確的上緣
            UpdateLayout();
            Anchor();

            // The first panel fades in over 180 ms and slides 8 units toward its rest position,
            // starting nearer the pet: from below when the card is above, from above when it is
            // below. Without motion, animations are cleared and opacity forced to 1, since a
            // previous Dismiss fade holds opacity at 0.
            if (!wasShown && Native.Motion) {
                CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                stack.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
                rise.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(above ? 8 : -8, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            } else if (!wasShown) {
                stack.BeginAnimation(OpacityProperty, null);
                rise.BeginAnimation(TranslateTransform.YProperty, null);
                stack.Opacity = 1;
            }

            // Runs on every Open, including content swaps, so each new title is announced.
            Announce();
        }

        /// <summary>
        /// While hovering, it re-checks every second without closing. If more than 50 ms remain,
        /// usually because mouse-leave moved the deadline, it reschedules for the remainder.
        /// Otherwise it stops and clears onTimeout before invoking it, so the timeout runs at most
        /// once.
        /// </summary>
        void DismissTick() {
            if (hovering) { dismiss.Interval = TimeSpan.FromSeconds(1); return; }
            TimeSpan left = dismissAt - DateTime.Now;
            if (left.TotalMilliseconds > 50) { dismiss.Interval = left; return; }
            dismiss.Stop();
            Action a = onTimeout;
            onTimeout = null;
            if (a != null) a();
        }

        /// <summary>關掉（不會觸發 timeout）。</summary>
        public void Dismiss() {
            if (Kind == null) return;
            Kind = null;
            dismiss.Stop();
            countdown.Stop();
            peekTimer.Stop();
            ClearLater();
            StopPeek();
            hovering = false;

            if (IsVisible && Native.Motion) {
                DoubleAnimation fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(120));
                // Hides only if still closed when the 120 ms fade ends, so a panel opened during
                // the fade is not hidden by the old fade.
                fade.Completed += (s, e) => { if (Kind == null) Hide(); };
                stack.BeginAnimation(OpacityProperty, fade);
            } else {
                Hide();
            }
            // Raised right away, before any fade finishes.
            if (BubbleClosed != null) BubbleClosed();
        }

        public event Action BubbleClosed;

        /// <summary>不銷毀狀態，只是先藏起來。</summary>
        public void SetSuppressed(bool on) {
            // Hiding keeps all state; unhiding shows the current panel again and re-runs Layout
            // and Anchor through Follow, since the pet may have moved meanwhile.
            suppressed = on;
            if (on) {
                if (IsVisible) Hide();
            } else if (Kind != null && !IsVisible) {
                Show();
                Native.KeepTopmost(hwnd);
                Follow();
            }
        }

        public void KeepOnTop() {
            // Does nothing while hidden.
            if (IsVisible) Native.KeepTopmost(hwnd);
        }

        /// <summary>
        /// Gets or creates the title's automation peer and raises LiveRegionChanged; any exception
        /// is ignored so that showing a panel never fails here.
        /// </summary>
        void Announce() {
            try {
                AutomationPeer peer = UIElementAutomationPeer.FromElement(title)
                                   ?? UIElementAutomationPeer.CreatePeerForElement(title);
                if (peer != null) peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            } catch {
            }
        }

        /// <summary>
        /// Schedules a one-shot callback that stops itself and leaves pending before running;
        /// because Reset and Dismiss stop everything in pending, a callback from an earlier panel
        /// cannot fire after the panel changes.
        /// </summary>
        void After(int ms, Action a) {
            DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += (s, e) => { t.Stop(); pending.Remove(t); a(); };
            pending.Add(t);
            t.Start();
        }

        /// <summary>
        /// Stops and forgets every After timer that has not fired yet.
        /// </summary>
        void ClearLater() {
            foreach (DispatcherTimer t in pending) t.Stop();
            pending.Clear();
        }

        // ==================== 內容 ====================

        void Reset() {
            // Timers are stopped first so that no deferred callback repaints the card while it is
            // blanked; everything else returns to hidden and empty so each Show method starts from
            // a blank card.
            ClearLater();
            countdown.Stop();
            peekTimer.Stop();
            SetHeader(null, null);
            Set(title, null);
            Set(body, null);
            Set(spec, null);
            timerRow.Visibility = barTrack.Visibility = noteRow.Visibility = Visibility.Collapsed;
            pick.Children.Clear();
            setup.Children.Clear();
            dots.Children.Clear();
            pick.Visibility = setup.Visibility = steps.Visibility = dots.Visibility = Visibility.Collapsed;
            stepsOpen = false;
            SetButtons(null, null, null, null);
            SetLink(null, null);
        }

        /// <summary>
        /// Null or empty text collapses the block so it leaves no gap; otherwise the block is
        /// shown.
        /// </summary>
        static void Set(TextBlock t, string text) {
            t.Text = text ?? "";
            t.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        void SetHeader(string left, string right) {
            Set(eyebrow, left);
            Set(meta, right);
            // The header row collapses only when both sides are empty.
            header.Visibility = string.IsNullOrEmpty(left) && string.IsNullOrEmpty(right)
                              ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A null label hides its button; the action may be null, in which case Run only marks the
        /// card touched.
        /// </summary>
        void SetButtons(string p, Action pa, string s, Action sa) {
            onPrimary = pa;
            onSecondary = sa;
            primary.Content = p;
            // Footer visibility is refreshed here because it depends on these buttons.
            primary.Visibility = p == null ? Visibility.Collapsed : Visibility.Visible;
            secondary.Content = s;
            secondary.Visibility = s == null ? Visibility.Collapsed : Visibility.Visible;
            UpdateFooter();
        }

        void SetLink(string text, Action a) {
            onLink = a;
            link.Content = text;
            link.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
            UpdateFooter();
        }

        /// <summary>按鈕、連結與小圓點都隱藏時 Footer 也隱藏。</summary>
        void UpdateFooter() {
            bool any = primary.Visibility == Visibility.Visible || secondary.Visibility == Visibility.Visible
                     || link.Visibility == Visibility.Visible || dots.Visibility == Visibility.Visible;
            footer.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// An empty note hides the row, but the icon is still parsed; only "clock" selects the
        /// clock.
        /// </summary>
        void SetNote(string text, string icon) {
            noteRow.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            note.Text = text ?? "";
            noteIcon.Data = Geometry.Parse(icon == "clock" ? IconClock : IconCheck);
        }

        // ==================== 時間格式 ====================

        public static string Duration(int seconds) {
            // Examples: 45 gives "45 sec", 90 gives "1 min 30 sec", 120 gives "2 min".
            if (seconds < 60) return seconds + L.T(" 秒", " sec");
            if (seconds % 60 != 0) return (seconds / 60) + L.T(" 分 ", " min ") + (seconds % 60) + L.T(" 秒", " sec");
            return (seconds / 60) + L.T(" 分鐘", " min");
        }

        public static string SpecLine(Exercise ex) {
            string d = Duration(ex.seconds);
            // Adds an approximate duration unless the spec text already equals it; spec "10 reps"
            // with 40 seconds gives "10 reps · about 40 sec".
            return ex.spec == d ? ex.spec : ex.spec + L.T(" · 約 ", " · about ") + d;
        }

        // ==================== 各個面板 ====================

        public void ShowHello(string line, string sub) {
            // Closes itself after 8 s through Dismiss; Settings dismisses first and then opens the
            // settings.
            Reset();
            SetHeader(brain.CharacterInfo.FullName, null);
            Set(title, line);
            Set(body, sub);
            SetButtons(L.T("現在做一組", "Stretch now"), () => brain.NowPlease(null), L.T("設定", "Settings"), () => { Dismiss(); brain.OpenSettings(null); });
            Open("hello", 8, Dismiss);
        }

        public void ShowNudge(Exercise ex, string reason, int index, int total, bool announce) {
            // With motion on, a short title-only "announce" panel with no auto-close comes first,
            // and 1.7 s later it is replaced by the full nudge, only if that panel is still
            // showing. Because Kind stays set, the swap plays no second entrance.
            if (announce && Native.Motion) {
                Reset();
                Set(title, L.T("該伸展囉！", "Time to stretch!"));
                Set(body, reason);
                Open("announce", 0, null);
                After(1700, () => { if (Kind == "announce") FillNudge(ex, reason, index, total); });
                return;
            }
            FillNudge(ex, reason, index, total);
        }

        void FillNudge(Exercise ex, string reason, int index, int total) {
            Reset();
            // The right side shows "index/total" only when index is positive.
            SetHeader(reason, index > 0 ? index + "/" + total : null);
            Set(title, ex.name);
            Set(body, ex.instruction);
            Set(spec, SpecLine(ex));
            BuildSteps(ex);
            SetButtons(L.T("開始", "Start"), brain.StartStretch, L.T("晚點", "Later"), brain.Snooze);
            ShowSteps(brain.Cfg.expandSteps);
            // Kind "nudge" closes after brain.Cfg.bubbleSeconds and then calls brain.Ignore.
            Open("nudge", brain.Cfg.bubbleSeconds, brain.Ignore);

            // The peek waits brain.PeekAfter seconds; Reset and Dismiss stop this timer if the
            // panel changes first.
            if (brain.Cfg.peekNudge && Native.Motion) {
                peekTimer.Interval = TimeSpan.FromSeconds(brain.PeekAfter);
                peekTimer.Start();
            }
        }

        public void ShowStretch(Exercise ex, int seconds, int setNumber) {
            // Read before Reset, which clears stepsOpen, so a step list opened during the nudge
            // stays open into the stretch.
            bool keepSteps = stepsOpen;
            Reset();
            SetHeader(L.T("跟著做", "Follow along"), setNumber > 0 ? L.T("今天第 " + setNumber + " 組", "Set " + setNumber + " today") : null);
            Set(title, ex.name);
            Set(body, ex.instruction);
            timerRow.Visibility = barTrack.Visibility = Visibility.Visible;
            timerSpec.Text = ex.spec;
            BuildSteps(ex);
            SetButtons(L.T("完成", "Done"), brain.CompleteStretch, L.T("跳過", "Skip"), brain.SkipStretch);
            ShowSteps(keepSteps || brain.Cfg.expandSteps);

            // At least 3 seconds; stretchTotal is also the divisor in UpdateCountdown, so it is
            // never zero there.
            stretchTotal = Math.Max(3, seconds);
            stretchEnd = DateTime.Now.AddSeconds(stretchTotal);
            Open("stretch", 0, null);
            // Draws the clock and bar right away rather than waiting for the first 200 ms tick.
            UpdateCountdown();
            countdown.Start();
        }

        void UpdateCountdown() {
            // Rounds the remaining time up: 61.2 s shows "1:02". The bar width is the track width
            // times the elapsed fraction; for example a 260-wide track with 12 of 30 s left gives
            // 260 × 0.6 = 156.
            double left = Math.Max(0, (stretchEnd - DateTime.Now).TotalSeconds);
            int s = (int)Math.Ceiling(left);
            clock.Text = (s / 60) + ":" + (s % 60).ToString("00");
            bar.Width = Math.Max(0, barTrack.ActualWidth * (1 - left / stretchTotal));
            // The Kind check keeps a late tick after a panel change from completing a stretch that
            // is no longer shown.
            if (left <= 0 && Kind == "stretch") { countdown.Stop(); brain.CompleteStretch(); }
        }

        public void ShowDone(int count) {
            // A count of 1 or less shows the first-set wording.
            ShowDone(L.T("做得好！", "Well done!"), count <= 1 ? L.T("今天第一組完成", "First set today") : L.T("今天第 " + count + " 組了，繼續保持", "Set " + count + " today. Keep it up"));
        }

        public void ShowDone(string head, string line) {
            Reset();
            Set(title, head);
            SetNote(line, "check");
            Open("done", 0, null);
            // DoneShown runs after 1.8 s unless another panel or Dismiss cancels it first.
            After(1800, brain.DoneShown);
        }

        // ==================== 喝水 ====================

        public void ShowWater(int cup) {
            Reset();
            // A cup number of zero or less shows the demo label instead of a count.
            SetHeader(L.T("喝水時間", "Water time"), cup > 0 ? L.T("今天第 " + cup + " 杯", "Glass " + cup + " today") : L.T("示範", "Demo"));
            Set(title, L.T("喝口水吧！", "Have some water!"));
            Set(body, L.T("起來倒杯水，順便走一走、看看遠方。", "Get up for a glass, take a short walk and look into the distance."));
            SetButtons(L.T("喝了", "Drank it"), brain.WaterDone, L.T("晚點", "Later"), brain.WaterSnooze);
            // Closes after brain.Cfg.bubbleSeconds and then calls brain.WaterIgnore.
            Open("water", brain.Cfg.bubbleSeconds, brain.WaterIgnore);
        }

        // ==================== 訊息 ====================

        public void ShowSay(Say s, DateTime now, int more) {
            Reset();
            string when = s.When(now);
            // The right side is the message time, with the count of further messages added when
            // more is positive.
            SetHeader(s.Eyebrow, more > 0 ? L.T(when + " · 還有 " + more + " 則", when + " · " + more + " more") : when);
            Set(title, s.Title);
            Set(body, s.Detail());
            SetButtons(L.T("知道了", "Got it"), brain.SayDone, L.T("晚點", "Later"), brain.SaySnooze);
            Open("say", 0, null);
        }

        // ==================== 暫停 ====================

        public void ShowBye(int minutes) {
            Reset();
            Set(title, L.T("等等見", "See you soon"));
            SetNote(L.T(minutes + " 分鐘後再叫你", "Back in " + minutes + " min"), "clock");
            Open("bye", 0, null);
            // ByeShown follows after 1.4 s unless the panel is replaced first.
            After(1400, brain.ByeShown);
        }

        // ==================== 給另一端的話 ====================

        public void ClaudeDone() {
            // Only stretch and nudge panels get the note; every other kind is left unchanged.
            if (Kind == "stretch") SetNote(L.T("Claude 做完了，做完這組再回去", "Claude is done. Finish this set, then go back"), "check");
            else if (Kind == "nudge") SetNote(L.T("Claude 做完了，還有時間做這組", "Claude is done. There is still time for this set"), "check");
        }

        // ==================== 步驟 ====================

        void BuildSteps(Exercise ex) {
            // Null steps count as none. Each row has a 20-unit number column, and every row but
            // the first gets an 8-unit top gap. The tip appears only when non-empty, and the
            // warning is always added last.
            steps.Children.Clear();
            int n = 0;
            foreach (string s in ex.steps ?? new List<string>()) {
                Grid row = new Grid { Margin = new Thickness(0, n == 0 ? 0 : 8, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                row.ColumnDefinitions.Add(new ColumnDefinition());

                // The pre-increment numbers rows from 1, while the margin check above still sees
                // the count before this row.
                row.Children.Add(Text((++n).ToString(), "t-body-sm-subtle"));
                TextBlock line = Text(s, "t-body-sm-muted");
                Grid.SetColumn(line, 1);
                row.Children.Add(line);
                steps.Children.Add(row);
            }
            if (!string.IsNullOrEmpty(ex.tip)) {
                TextBlock tip = Text(L.T("注意：", "Tip: ") + ex.tip, "t-body-sm");
                tip.Margin = new Thickness(0, 12, 0, 0);
                steps.Children.Add(tip);
            }
            TextBlock warn = Text(L.T("動作要輕柔，有疼痛、刺麻或尖銳感就停下來。", "Move gently. Stop if you feel pain, tingling or anything sharp."), "t-caption");
            warn.Margin = new Thickness(0, 8, 0, 0);
            steps.Children.Add(warn);
        }

        /// <summary>
        /// Also rebinds the link's label and action, which Reset hid; when a panel is open it
        /// forces layout and re-runs Follow so the card's top and tail match the new height.
        /// </summary>
        void ShowSteps(bool open) {
            stepsOpen = open;
            steps.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            SetLink(open ? L.T("收起步驟", "Hide steps") : L.T("怎麼做", "How to"), ToggleSteps);
            if (Kind != null) {
                UpdateLayout();          // 尖端得量到收合之後的實際高度
                Follow();
            }
        }

        public void ToggleSteps() {
            // Ignored for every kind but nudge and stretch, the only panels that build steps.
            if (Kind != "nudge" && Kind != "stretch") return;
            ShowSteps(!stepsOpen);
        }

        // ==================== 說明（首次開啟）==================

        static TextBlock Text(string s, string style) {
            return new TextBlock { Text = s, Style = Theme.Style(style) };
        }

        /// <summary>
        /// Pairs of bold lead and detail, shown as a checked list on intro page 4.
        /// </summary>
        static readonly string[][] DeskSetup = {
            new[] { L.T("螢幕在視線高度。", "Screen at eye level."), L.T("螢幕上緣和眼睛同高或略低，距離約一個手臂長。", "Top of the screen at or just below eye height, about an arm's length away.") },
            new[] { L.T("筆電墊高。", "Raise the laptop."), L.T("用支架或書墊高，另外接鍵盤滑鼠。", "Use a stand or books, with a separate keyboard and mouse.") },
            new[] { L.T("手肘約 90 度。", "Elbows at about 90 degrees."), L.T("肩膀放鬆、前臂水平，打字時手腕打直。", "Shoulders relaxed, forearms level, wrists straight while typing.") },
            new[] { L.T("雙腳踩平。", "Feet flat."), L.T("踩在地板或腳踏墊上，膝蓋大約和髖部同高。", "On the floor or a footrest, knees about level with the hips.") },
            new[] { L.T("坐到椅子最裡面。", "Sit all the way back."), L.T("讓椅背撐住下背；撐不到就加個小靠墊。", "Let the chair support your lower back; add a small cushion if it doesn't reach.") },
            new[] { L.T("光線從側面來。", "Light from the side."), L.T("窗戶在螢幕後面或你背後，容易反光、瞇眼。", "A window behind the screen or behind you causes glare and squinting.") },
        };

        /// <summary>
        /// Intro pages as title and body pairs; ShowIntro replaces the {name}, {fullName} and
        /// {interval} placeholders, and pages 3 and 4 get extra controls.
        /// </summary>
        static readonly string[][] Intro = {
            new[] { L.T("嗨，我是 {name}", "Hi, I'm {name}"), L.T("{fullName}。你專心工作，我負責提醒你起來動一動。", "{fullName}. You focus on work; I'll remind you to get up and move.") },
            new[] { L.T("坐久了才叫你", "I only call after a long sit"), L.T("連續用電腦 {interval} 分鐘我才會出現；你起身離開，時間就重新算。", "I show up after {interval} minutes of computer use in a row. Leave your seat and the count starts over.") },
            new[] { L.T("你說了算", "You're in charge"), L.T("按「開始」我會示範動作、幫你計時；按「晚點」就延後。右鍵點我可以暫停或打開設定。", "Press “Start” and I demonstrate and time it; “Later” snoozes. Right-click me to pause or open settings.") },
            new[] { L.T("哪裡最需要照顧？", "What needs the most care?"), L.T("選一個，我會多排適合的動作，之後也能在設定裡改。", "Pick one and I'll favor exercises for it. You can change it later in Settings.") },
            new[] { L.T("順便檢查一下桌面", "A quick desk check"), L.T("伸展有幫助，好的工作環境幫助更大。重點是這幾個：", "Stretching helps; a good setup helps more. The key points:") },
        };

        /// <summary>焦點選項（id、標題、說明）。</summary>
        public static readonly string[][] FocusOptions = {
            new[] { "neck", L.T("肩頸前傾", "Forward head and shoulders"), L.T("頭往前探、肩膀內縮。多做下巴內收、頸部和上背。", "Head forward, shoulders rounded. More chin tucks, neck and upper back.") },
            new[] { "hips", L.T("髖部緊繃", "Tight hips"), L.T("久坐讓骨盆前傾、腰往前拱。多做髖部和腿部。", "Sitting tilts the pelvis and arches the lower back. More hips and legs.") },
            new[] { "all", L.T("全身痠僵", "Stiff all over"), L.T("什麼都來一點，八個動作輪流做。", "A bit of everything: all eight exercises in turn.") },
        };

        /// <summary>
        /// The number of intro pages, which also sets the number of dots.
        /// </summary>
        public static int IntroCount { get { return Intro.Length; } }

        /// <summary>
        /// step must be within 0..IntroCount-1 because Intro[step] is indexed directly.
        /// </summary>
        public void ShowIntro(int step) {
            Reset();
            Character who = brain.CharacterInfo;
            Func<string, string> fill = t => t.Replace("{name}", who.Name).Replace("{fullName}", who.FullName)
                                              .Replace("{interval}", brain.Cfg.intervalMinutes.ToString());
            Set(title, fill(Intro[step][0]));
            Set(body, fill(Intro[step][1]));

            // Index 3 is the focus-picker page and index 4 the desk checklist, matching the order
            // of Intro.
            if (step == 3) {
                pick.Visibility = Visibility.Visible;
                foreach (string[] f in FocusOptions) {
                    string id = f[0];
                    StackPanel sp = new StackPanel();
                    sp.Children.Add(Text(f[1], "t-body-sm"));
                    sp.Children.Add(Text(f[2], "t-caption"));
                    RadioButton r = new RadioButton {
                        Style = Theme.Style("radio-card"),
                        Content = sp,
                        GroupName = "intro-focus",
                        Focusable = false,
                        Margin = new Thickness(0, 0, 0, 6),
                        IsChecked = brain.Cfg.focus == id
                    };
                    // The handler is attached after IsChecked is preset, so the preselected option
                    // does not call SetFocus; id is a per-loop local, so each option reports its
                    // own value.
                    r.Checked += (s, e) => brain.SetFocus(id);
                    AutomationProperties.SetName(r, f[1]);
                    pick.Children.Add(r);
                }
            }

            if (step == 4) {
                setup.Visibility = Visibility.Visible;
                foreach (string[] pair in DeskSetup) {
                    Grid row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.Children.Add(new Path {
                        Data = Geometry.Parse(IconCheck),
                        Stroke = Theme.Brush("primary"), StrokeThickness = 1.8,
                        Width = 16, Height = 16, Margin = new Thickness(0, 2, 10, 0), VerticalAlignment = VerticalAlignment.Top,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
                    });
                    TextBlock line = new TextBlock { Style = Theme.Style("t-body-sm-muted") };
                    line.Inlines.Add(new Run(pair[0] + " ") { Foreground = Theme.Brush("ink"), FontWeight = FontWeights.SemiBold });
                    line.Inlines.Add(new Run(pair[1]));
                    Grid.SetColumn(line, 1);
                    row.Children.Add(line);
                    setup.Children.Add(row);
                }
            }

            // Dots are made visible before SetButtons runs because UpdateFooter, which decides
            // footer visibility, is only called from SetButtons and SetLink.
            dots.Visibility = Visibility.Visible;
            for (int i = 0; i < Intro.Length; i++) {
                dots.Children.Add(new Ellipse {
                    Width = 6, Height = 6, Margin = new Thickness(6, 0, 0, 0),
                    Fill = Theme.Brush(i == step ? "ink" : "hairline-tertiary")
                });
            }

            // The last page offers a trial set or finishing; earlier pages go to the next page or
            // skip the rest.
            bool last = step == Intro.Length - 1;
            if (last) SetButtons(L.T("試做一組", "Try a set"), brain.IntroTry, L.T("知道了", "Got it"), brain.FinishIntro);
            else SetButtons(L.T("下一步", "Next"), () => brain.IntroGo(step + 1), L.T("略過", "Skip"), brain.FinishIntro);

            // Intro pages never close on their own.
            Open("intro", 0, null);
        }

        // ==================== 偷看 ====================

        void Peek() {
            // Only a nudge that is visible, above the pet, untouched and unhovered, with motion
            // on, gets a peek; it is skipped silently without both peek sprites.
            if (Kind != "nudge" || hovering || touched || !above || !Native.Motion) return;
            if (!IsVisible) return;

            if (!pet.Sprites.Has("peek-back") || !pet.Sprites.Has("peek-front")) return;   // 沒有 peek 圖時什麼都不做
            Pose back = pet.Sprites.Get("peek-back");
            Pose front = pet.Sprites.Get("peek-front");

            // Sprites are pet-size squares centred on tailX within the card, resting 52*S above
            // the bottom of the reserved strip and starting travel (34*S) lower. For example, at S
            // = 1 the reserved height is 48, rest top -4 and start 30. The clip spans the strip
            // plus the card height, minus 2.
            peeking = true;
            double s = pet.S;
            double w = pet.PetSize;
            double reserved = stack.Margin.Top;          // 卡上方留出來的空間
            double travel = 34 * s;

            peekBack.Source = back.Frames[0];
            peekFront.Source = front.Frames[0];
            peekBack.Width = peekBack.Height = peekFront.Width = peekFront.Height = w;

            double left = Math.Max(0, Math.Min(W - w, tailX - w / 2));
            double restTop = reserved - 52 * s;

            Canvas.SetLeft(peekBack, left);
            Canvas.SetTop(peekBack, restTop);
            Canvas.SetLeft(peekFront, left);
            Canvas.SetTop(peekFront, restTop);
            peekBackLayer.Clip = new RectangleGeometry(new Rect(0, 0, W, reserved + card.ActualHeight - 2));

            backY.BeginAnimation(TranslateTransform.YProperty, null);
            backY.Y = travel;
            peekFront.Opacity = 0;
            peekBack.Visibility = peekFront.Visibility = Visibility.Visible;

            // Paired with pet.Reappear in StopPeek; the peeking flag makes sure Reappear runs once
            // per peek.
            pet.Vanish();

            BackEase pop = new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut };
            // After 170 ms the back sprite rises over 340 ms with a slight overshoot; 70 ms later
            // the front fades in over 260 ms and settles 5*S units.
            After(170, () => {
                backY.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(travel, 0, TimeSpan.FromMilliseconds(340)) { EasingFunction = pop });

                DoubleAnimation show = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
                                           { BeginTime = TimeSpan.FromMilliseconds(70) };
                peekFront.BeginAnimation(OpacityProperty, show);
                frontY.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(5 * s, 0, TimeSpan.FromMilliseconds(340)) { BeginTime = TimeSpan.FromMilliseconds(70), EasingFunction = pop });
            });

            // 縮回去
            After(2040, () => {
                peekFront.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(120)));
                DoubleAnimation retract = new DoubleAnimation(travel, TimeSpan.FromMilliseconds(220))
                                            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
                retract.Completed += (o, e) => StopPeek();
                backY.BeginAnimation(TranslateTransform.YProperty, retract);
            });
        }

        void StopPeek() {
            // Does nothing unless a peek is running, so Open and Dismiss can call it freely.
            if (!peeking) return;
            peeking = false;
            peekBack.Visibility = peekFront.Visibility = Visibility.Collapsed;
            pet.Reappear();
        }
    }
}
