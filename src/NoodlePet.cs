/*
 * Runs a desktop pet as a transparent, topmost WPF window that never takes focus. It plays
 * character sprites, walks along the bottom of the current monitor's work area, falls under
 * gravity after a drag, and plays short squash-and-lift keyframe animations. Native wraps Win32,
 * shell, DWM and registry calls for idle time, fullscreen state, window styles, mic/camera use and
 * the autostart Run value. PetWindow reads its config, phase and walking permission from a Brain
 * and must have Init called before it is shown. A 33 ms timer drives falling and walking, and a 3
 * s timer re-asserts topmost and re-reads the work area. The position is saved to the Store as the
 * window's center x and feet y.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;

namespace NoodlePet {
// ---------- Native interop: idle, fullscreen, window styles, registry ----------
internal static class Native {
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

    [DllImport("shell32.dll")]
    static extern int SHQueryUserNotificationState(out int state);

    [DllImport("user32.dll")]
    static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")]
    static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Input age in seconds. The int subtraction wraps and is then cast to uint, so the result
    /// stays correct after TickCount rolls over. For example, TickCount 5000 and dwTime 2000 give
    /// 3.0. A failed call reports 0, meaning "just active".
    /// </summary>
    public static double IdleSeconds() {
        LASTINPUTINFO li = new LASTINPUTINFO();
        li.cbSize = (uint)Marshal.SizeOf(li);
        if (!GetLastInputInfo(ref li)) return 0;
        return (uint)(Environment.TickCount - (int)li.dwTime) / 1000.0;
    }

    /// <summary>
    /// A failed query (nonzero HRESULT) counts as not busy. Only the three state codes in the
    /// comment below count as busy.
    /// </summary>
    public static bool FullscreenBusy() {
        int state;
        if (SHQueryUserNotificationState(out state) != 0) return false;
        return state == 2 || state == 3 || state == 4;  // busy/full/presentation
    }

    const int GWL_EXSTYLE = -20;

    /// <summary>
    /// ORs the extra styles onto the existing ones. The tool-window bit keeps the window out of
    /// Alt+Tab, and no-activate lets clicks reach the pet without stealing focus from the
    /// foreground app.
    /// </summary>
    public static void MakeToolNoActivate(IntPtr hwnd) {
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, ex | 0x80 /*TOOLWINDOW*/ | 0x08000000 /*NOACTIVATE*/);
    }

    public static void KeepTopmost(IntPtr hwnd) {
        // -1 is HWND_TOPMOST. The call is skipped while the handle is still zero, which is the
        // case before SourceInitialized has run.
        if (hwnd != IntPtr.Zero)
            SetWindowPos(hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); // NOSIZE|NOMOVE|NOACTIVATE
    }

    public static void DarkTitleBar(IntPtr hwnd) {
        // DWMWA_USE_IMMERSIVE_DARK_MODE (20) → native dark frame matching the palette
        int on = 1;
        // DWMWA_BORDER_COLOR(35), CAPTION_COLOR(34), TEXT_COLOR(36): dark frame, light text
        int border = 0x020101, caption = 0x2A2523, text = 0xF8F8F7;
        // The HRESULTs are ignored and exceptions are swallowed, so any attribute the system
        // rejects just leaves the default frame.
        try {
            DwmSetWindowAttribute(hwnd, 20, ref on, 4);
            DwmSetWindowAttribute(hwnd, 35, ref border, 4);
            DwmSetWindowAttribute(hwnd, 34, ref caption, 4);
            DwmSetWindowAttribute(hwnd, 36, ref text, 4);
        } catch { }
    }

    public static bool Motion {
        get { return System.Windows.SystemParameters.ClientAreaAnimation; }
    }

    // microphone / camera in use by any app (UWP store; others via NonPackaged hive)
    public static bool MicOrCameraInUse() {
        // Checks the microphone key and then the webcam key, returning on the first hit. Any
        // registry exception is treated as "not in use".
        try {
            foreach (string kind in new string[] { "microphone", "webcam" }) {
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\" + kind)) {
                    if (root != null && InUse(root, 0)) return true;
                }
            }
        } catch { }
        return false;
    }

    /// <summary>
    /// A key counts as in use when LastUsedTimeStart is a nonzero QWORD and LastUsedTimeStop is a
    /// zero QWORD, meaning a session started but has not ended. The search goes at most two levels
    /// below the device key, which reaches app keys and the apps nested under NonPackaged.
    /// </summary>
    static bool InUse(RegistryKey key, int depth) {
        object start = key.GetValue("LastUsedTimeStart"), stop = key.GetValue("LastUsedTimeStop");
        if (start is long && (long)start != 0 && stop is long && (long)stop == 0) return true;
        if (depth >= 2) return false;
        foreach (string n in key.GetSubKeyNames()) {
            using (RegistryKey sub = key.OpenSubKey(n)) {
                if (sub != null && InUse(sub, depth + 1)) return true;
            }
        }
        return false;
    }

    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunName = "NoodlePet";

    public static bool AutoStart {
        get {
            // Any failure reading the Run key is reported as autostart off.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(RunName) != null; }
            catch { return false; }
        }
        set {
            try {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                    // The path is quoted so that an install location with spaces stays one
                    // command. Passing false to DeleteValue means removing an absent value does
                    // not throw.
                    if (value) k.SetValue(RunName, "\"" + Assembly.GetExecutingAssembly().Location + "\"");
                    else k.DeleteValue(RunName, false);
                }
            } catch (Exception ex) { Store.LogError(ex); }
        }
    }
}

public class PetWindow : Window {
    /// <summary>
    /// Layout units are device-independent pixels at scale 1. The window is Cell wide and Cell +
    /// HeadRoom tall, and every constant is multiplied by the configured scale.
    /// </summary>
    public const double Cell = 120;
    public const double FeetY = 104;
    public const double HeadRoom = 18;
    public const double BodyMargin = 24;

    private readonly Brain brain;
    private readonly Image figure;
    private readonly Border hit;
    private readonly Player player;
    private readonly ScaleTransform flip, squash;
    private readonly TranslateTransform lift;
    private readonly DispatcherTimer walkTimer, chores;
    private readonly Random rnd = new Random();

    public Sprites Sprites { get; private set; }
    private DropWindow drop;
    private double scale = 1.0;
    private double vy;
    private int dir = 1;
    /// <summary>
    /// dragging and falling show the hang pose, walkingNow marks an active walk segment, and
    /// vanished suspends wandering until Reappear.
    /// </summary>
    private bool dragging, falling, walkingNow, hovering, vanished;
    private string pose = "idle";
    /// <summary>
    /// Time at which the current walk or rest segment ends. WalkStep flips between walking and
    /// resting when this is reached.
    /// </summary>
    private DateTime segmentEnd;
    private DateTime lastStep = DateTime.Now;
    public Rect Work { get; private set; }
    public IntPtr Handle { get; private set; }
    /// <summary>
    /// True only while a DropWindow entrance is running. Dragging, walking and a second Appear are
    /// all blocked during that time.
    /// </summary>
    public bool Arriving { get { return drop != null; } }
    public event Action Moved;

    public PetWindow(Brain b) {
        brain = b;
        Title = Program.AppName;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        UseLayoutRounding = true;

        figure = new Image();
        figure.Stretch = System.Windows.Media.Stretch.None;
        figure.HorizontalAlignment = HorizontalAlignment.Center;
        figure.VerticalAlignment = VerticalAlignment.Bottom;
        // Bottom-center origin makes the flip, squash and lift pivot at the feet. The transforms
        // apply in the order they are added: flip, then squash, then lift.
        figure.RenderTransformOrigin = new Point(0.5, 1.0);
        flip = new ScaleTransform(1, 1);
        squash = new ScaleTransform(1, 1);
        lift = new TranslateTransform();
        TransformGroup tg = new TransformGroup();
        tg.Children.Add(flip);
        tg.Children.Add(squash);
        tg.Children.Add(lift);
        figure.RenderTransform = tg;
        figure.IsHitTestVisible = false;
        player = new Player(figure);

        hit = new Border();
        // An alpha of 1 is practically invisible, but unlike a fully transparent pixel in a
        // layered window it still receives mouse input. The figure is not hit-testable, so this
        // border alone defines the clickable body.
        hit.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        hit.HorizontalAlignment = HorizontalAlignment.Center;
        hit.VerticalAlignment = VerticalAlignment.Bottom;
        hit.Cursor = System.Windows.Input.Cursors.Hand;
        hit.MouseLeftButtonDown += OnPetDown;
        hit.MouseRightButtonUp += delegate { brain.ShowMenu(); };
        hit.MouseEnter += delegate { hovering = true; Refresh(); };
        hit.MouseLeave += delegate { hovering = false; Refresh(); };

        Grid root = new Grid();
        root.Children.Add(figure);
        root.Children.Add(hit);
        Content = root;

        // Render priority at 33 ms gives about 30 physics and walk steps per second.
        walkTimer = new DispatcherTimer(DispatcherPriority.Render);
        walkTimer.Interval = TimeSpan.FromMilliseconds(33);
        walkTimer.Tick += delegate { WalkStep(); };

        chores = new DispatcherTimer();
        chores.Interval = TimeSpan.FromSeconds(3);
        chores.Tick += delegate { Native.KeepTopmost(Handle); RefreshWork(); };

        LocationChanged += delegate { if (Moved != null) Moved(); };
        // Handle stays IntPtr.Zero until this runs. KeepTopmost and RefreshWork check for zero so
        // they are safe before it.
        SourceInitialized += delegate {
            Handle = new WindowInteropHelper(this).Handle;
            Native.MakeToolNoActivate(Handle);
        };
    }

    // ---------- geometry ----------
    public double S { get { return scale; } }
    public double PetSize { get { return Cell * scale; } }
    /// <summary>
    /// The window minus the head-room strip at the top. At scale 1.5 the window is 180 × 207 and
    /// this rect is 180 × 180, starting 27 DIP down.
    /// </summary>
    public Rect CellRect { get { return new Rect(Left, Top + HeadRoom * scale, PetSize, PetSize); } }
    public void Init() {
        // EnsureHandle fires SourceInitialized, so Handle is set before the DPI read. The DPI must
        // be known before ApplyConfig builds the sprites.
        new WindowInteropHelper(this).EnsureHandle();
        HwndSource src = HwndSource.FromHwnd(Handle);
        if (src != null && src.CompositionTarget != null)
            Sprites.DpiScale = src.CompositionTarget.TransformToDevice.M11;
        RefreshWork();
        ApplyConfig();

        PetState st = brain.Store.State;
        // Saved positions are center x and feet y, matching PlaceAt's arguments. With no saved
        // position, the pet starts at the right edge of the work area.
        if (st.hasPos) PlaceAt(st.x, st.y);
        else PlaceAt(Work.Right - PetSize / 2 - BodyMargin, FloorBottom());

        if (brain.Walking) {
            // start on the floor at a permitted position
            PlaceAt(Math.Max(MinLeft + Width / 2, Math.Min(MaxLeft + Width / 2, CenterX)), FloorBottom());
        } else ClampFixed();
    }

    double CenterX { get { return Left + Width / 2; } }
    double Bottom { get { return Top + Height; } }
    // a floating body hides some margin under its feet; pretend the floor is lower
    double FloorBottom() { return Work.Bottom + 16 * scale - 1; }
    /// <summary>
    /// The left edge may sit BodyMargin·scale outside the work area, because that strip of the
    /// window is transparent.
    /// </summary>
    double MinLeft { get { return Work.Left - BodyMargin * scale; } }
    double MaxLeft { get { return Work.Right - Width + BodyMargin * scale; } }

    // walking keeps the pet's feet on the floor; there bottom = feet line
    void PlaceAt(double cx, double bottom) { Left = cx - Width / 2; Top = bottom - Height; }

    public void ApplyConfig() {
        Config c = brain.Cfg;
        // scale keeps the feet where they are and grows upward
        double cx = double.IsNaN(Left) ? 0 : CenterX, bot = double.IsNaN(Top) ? 0 : Bottom;
        // Also true on the first call, when no sprites exist yet.
        bool scaleChanged = Math.Abs(c.petScale - scale) > 0.001 || Sprites == null;
        scale = c.petScale;
        Width = PetSize;
        Height = PetSize + HeadRoom * scale;
        hit.Width = 50 * scale;
        hit.Height = 88 * scale;
        hit.Margin = new Thickness(0, 0, 0, HeadRoom * scale);
        // Sprites are rebuilt only when the character or the rendered size changes. The player is
        // stopped first so it does not keep frames from the old set.
        if (Sprites == null || Sprites.Character != c.character || Math.Abs(Sprites.Size - PetSize) > 0.01) {
            Sprites = new Sprites(c.character, PetSize);
            player.Stop();
            Refresh();
        }
        if (scaleChanged && !double.IsNaN(Left)) PlaceAt(cx, bot);
        // In walking mode the feet are re-snapped to the floor unless a fall is in progress.
        if (brain.Walking && !falling && !Work.IsEmpty && !double.IsNaN(Top))
            PlaceAt(CenterX, FloorBottom());
    }

    // ---------- rendering ----------
    void Refresh() {
        // Nothing can be drawn until ApplyConfig has created the sprites.
        if (Sprites == null) return;
        // Priority runs hang, then walk, then wave, then pose. Wave appears only over the idle
        // pose in the Idle phase.
        string use = (dragging || falling) ? "hang"
            : walkingNow ? "walk"
            : hovering && pose == "idle" && brain.Phase == Phase.Idle ? "wave"
            : pose;
        // The figure is mirrored only while walking, with dir as ±1. Every other pose faces the
        // default way.
        flip.ScaleX = walkingNow ? dir : 1;
        player.Play(Sprites, use);
    }
    public void SetPose(string name) {
        // Unknown pose names fall back to idle. Any pose other than idle, wave or walk also ends a
        // walk segment.
        pose = (Sprites != null && Sprites.Has(name)) ? name : "idle";
        if (pose != "idle" && pose != "wave" && pose != "walk") walkingNow = false;
        Refresh();
    }

    public void Appear(bool entrance, Action done) {
        // A second call while a drop is running is ignored, and its callback is never invoked.
        if (drop != null) return;
        RefreshWork();
        if (brain.Walking) PlaceAt(CenterX, FloorBottom());
        // The window appears at once when there is no entrance, animations are disabled, or the
        // configured entrance is not "drop". done is invoked on this path as well.
        if (!entrance || !Native.Motion || brain.Cfg.entrance != "drop") {
            ShowNow(); if (done != null) done();
            return;
        }
        // The DropWindow plays the entrance into CellRect. On Landed the real window is shown and
        // hops; on Finished drop is cleared so dragging and walking resume.
        drop = new DropWindow(Sprites, CellRect, Work);
        drop.Landed += delegate { ShowNow(); Hop(0.5); };
        drop.Finished += delegate { drop = null; if (done != null) done(); };
        drop.Run();
    }
    public void Reenter() {
        // Only replays when already visible and not mid-drop. Without the drop entrance it only
        // redraws.
        if (!IsVisible || drop != null) return;
        if (!Native.Motion || brain.Cfg.entrance != "drop") { Refresh(); return; }
        Hide();                       // drop window stands in while it runs
        Appear(true, null);
    }

    void ShowNow() {
        if (!IsVisible) { Show(); Native.KeepTopmost(Handle); }
        player.Resume();
        Refresh();
        // Resets the step clock so the first WalkStep after showing measures from now rather than
        // from when the window was hidden.
        lastStep = DateTime.Now;
        if (brain.Walking) walkTimer.Start();
        chores.Start();
    }

    public void SetShown(bool show, bool entrance) {
        if (show) { if (!IsVisible) Appear(entrance, null); }
        else {
            // Hiding cancels a running entrance and halts walking and sprite playback.
            if (drop != null) { drop.Abort(); drop = null; }
            if (IsVisible) Hide();
            walkTimer.Stop();
            player.Pause();
        }
    }

    public void ApplyMode() {
        RefreshWork();
        if (brain.Walking) {
            // The first walk decision comes 2 s after the switch. A pet more than 1 px above the
            // floor falls instead of snapping down.
            segmentEnd = DateTime.Now.AddSeconds(2);
            lastStep = DateTime.Now;
            if (Bottom < FloorBottom() - 1) {
                falling = true;
                vy = 0;
            } else PlaceAt(CenterX, FloorBottom());
            if (IsVisible) walkTimer.Start();
        } else {
            walkTimer.Stop();
            falling = false;
            walkingNow = false;
            // Fixed mode keeps the current spot within the virtual screen and saves it.
            ClampFixed();
            SavePos();
        }
        Refresh();
    }

    public void OnDisplayChanged() {
        RefreshWork();
        if (brain.Walking && !falling)
            PlaceAt(Math.Max(MinLeft + Width / 2, Math.Min(MaxLeft + Width / 2, CenterX)), FloorBottom());
        else ClampFixed();
    }

    void RefreshWork() {
        Rect area = SystemParameters.WorkArea;
        // Before the handle exists this is the primary work area. Afterwards it is the work area
        // of the monitor holding the window, which WinForms gives in physical pixels and is
        // converted to DIPs here.
        HwndSource src = Handle == IntPtr.Zero ? null : HwndSource.FromHwnd(Handle);
        if (src != null && src.CompositionTarget != null) {
            System.Drawing.Rectangle r = System.Windows.Forms.Screen.FromHandle(Handle).WorkingArea;
            Matrix m = src.CompositionTarget.TransformFromDevice;   // physical px → WPF device-independent
            area = new Rect(m.Transform(new Point(r.Left, r.Top)), m.Transform(new Point(r.Right, r.Bottom)));
        }
        Work = area;
    }

    void ClampFixed() {
        // keep the body within the virtual screen; the transparent margins may hang over
        double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
        double vr = vl + SystemParameters.VirtualScreenWidth, vb = vt + SystemParameters.VirtualScreenHeight;
        // Sideways the window may hang BodyMargin·scale past the virtual screen. Vertically the
        // head-room strip plus 14·scale may go above it, and 16·scale may go below it.
        Left = Math.Max(vl - BodyMargin * scale, Math.Min(vr - Width + BodyMargin * scale, Left));
        Top = Math.Max(vt - HeadRoom * scale - 14 * scale, Math.Min(vb - Height + 16 * scale, Top));
    }

    public void SavePos() {
        // Skipped before the first placement, while the coordinates are still NaN.
        if (double.IsNaN(Left) || double.IsNaN(Top)) return;
        PetState st = brain.Store.State;
        st.x = CenterX;
        st.y = Bottom;     // pet's feet
        st.hasPos = true;
        brain.Store.SaveState();
    }

    // ---------- gravity + walking ----------
    void OnPetDown(object sender, MouseButtonEventArgs e) {
        if (drop != null) return;
        double ox = Left, oy = Top;
        dragging = true;
        walkingNow = false;
        Refresh();
        // DragMove blocks until the button is released. The exception it throws when the button is
        // not down is swallowed.
        try { DragMove(); } catch (InvalidOperationException) { }
        dragging = false;

        // Moving less than 4 DIP on both axes counts as a click. The exact original position is
        // restored so a tiny drag leaves no drift.
        if (Math.Abs(Left - ox) < 4 && Math.Abs(Top - oy) < 4) {
            Left = ox; Top = oy;   // it was a click
            Refresh();
            brain.PetClicked();
            return;
        }

        RefreshWork();
        // Dropped in the air in walking mode, the pet falls from rest. Otherwise it snaps or
        // clamps, saves, and hops.
        if (brain.Walking && Bottom < FloorBottom() - 1) {
            falling = true;
            vy = 0;
            lastStep = DateTime.Now;
        } else {
            if (brain.Walking) PlaceAt(CenterX, FloorBottom());
            else ClampFixed();
            SavePos();
            Hop(0.35);                             // happy landing wiggle
        }
        segmentEnd = DateTime.Now.AddSeconds(2);
        Refresh();
    }

    void WalkStep() {
        DateTime now = DateTime.Now;
        // dt is capped at 0.1 s so a stalled timer cannot make the pet jump.
        double dt = Math.Min(0.1, (now - lastStep).TotalSeconds);
        lastStep = now;
        if (dragging || drop != null || Work.IsEmpty) return;

        double floor = FloorBottom();

        if (falling) {
            // Gravity is 2600 DIP/s². With dt = 0.033 the first step gives vy ≈ 86 and moves the
            // pet down about 2.8 DIP, clamped at the floor.
            vy += 2600 * dt;
            Top = Math.Min(floor - Height, Top + vy * dt);
            // keep horizontal in range while airborne
            Left = Math.Max(MinLeft, Math.Min(MaxLeft, Left));
            // Landing stops the fall, redraws out of the hang pose, hops at amplitude 0.7, and
            // saves the spot.
            if (Bottom >= floor - 0.5) {
                falling = false;
                vy = 0;
                Refresh();
                Hop(0.7);
                SavePos();
            }
            return;
        }
        // keep feet planted: floor dropped away or work area moved beneath it
        if (Math.Abs(Bottom - floor) > 0.5) {
            // A gap of up to 30 DIP is snapped shut. A larger gap, such as a taskbar moving or a
            // monitor change, starts a fall instead.
            if (Bottom < floor - 30) { falling = true; Refresh(); return; }
            Top = floor - Height;
        }

        if (!brain.CanWander || vanished) {
            if (walkingNow) StopWalking();
            return;                                 // stand the walk out
        }

        // Segments alternate between walking for 4–12 s and resting for 3–9 s (see StopWalking).
        // Each walk has a 40% chance of reversing direction.
        if (now >= segmentEnd) {
            if (walkingNow) StopWalking();
            else {
                walkingNow = true;
                if (rnd.NextDouble() < 0.4) dir = -dir;
                segmentEnd = now.AddSeconds(4 + rnd.NextDouble() * 8);
                Refresh();
            }
        }
        if (!walkingNow) return;

        // walkSpeed is in DIP/s. For example, 60 × 0.033 moves about 2 DIP per tick. At either
        // edge the pet is clamped and turned around.
        Left += dir * brain.Cfg.walkSpeed * dt;
        if (Left <= MinLeft) { Left = MinLeft; dir = 1; Refresh(); }
        else if (Left >= MaxLeft) { Left = MaxLeft; dir = -1; Refresh(); }
    }

    void StopWalking() {
        walkingNow = false;
        segmentEnd = DateTime.Now.AddSeconds(3 + rnd.NextDouble() * 6);
        Refresh();
    }

    // ---------- small choreographed motions ----------
    static DoubleAnimationUsingKeyFrames Keys(TimeSpan d, double[] t, params double[] v) {
        DoubleAnimationUsingKeyFrames a = new DoubleAnimationUsingKeyFrames { Duration = d };
        for (int i = 0; i < v.Length; i++)
            a.KeyFrames.Add(new SplineDoubleKeyFrame(v[i], KeyTime.FromPercent(t[i]),
                new KeySpline(0.3, 0, 0.3, 1)));
        return a;
    }

    public void Hop(double amp) {
        // Hop does nothing when system animations are off. Each BeginAnimation replaces any
        // running animation on that property.
        if (!Native.Motion) return;
        TimeSpan d = TimeSpan.FromSeconds(0.62);
        double[] t = { 0, 0.16, 0.48, 0.76, 1 };
        squash.BeginAnimation(ScaleTransform.ScaleXProperty, Keys(d, t, 1, 1.07, 0.95, 1.06, 1));
        squash.BeginAnimation(ScaleTransform.ScaleYProperty, Keys(d, t, 1, 0.9, 1.06, 0.93, 1));
        // The pet dips by one scale unit, then rises 12·amp·scale. For example, amp 0.5 at scale 1
        // lifts it 6 DIP before settling.
        lift.BeginAnimation(TranslateTransform.YProperty, Keys(d, t, 0, scale, -12 * amp * scale, 0, 0));
    }

    public void Vanish() {
        // Setting vanished makes WalkStep stand the pet still. The opacity ends at 0 and stays
        // there until Reappear animates it back.
        vanished = true;
        TimeSpan d = TimeSpan.FromSeconds(0.3);
        double[] t = { 0, 0.35, 1 };
        lift.BeginAnimation(TranslateTransform.YProperty, Keys(d, t, 0, 2 * scale, -18 * scale));
        squash.BeginAnimation(ScaleTransform.ScaleXProperty, Keys(d, t, 1, 1.06, 0.94));
        squash.BeginAnimation(ScaleTransform.ScaleYProperty, Keys(d, t, 1, 0.92, 1.06));
        figure.BeginAnimation(OpacityProperty, Keys(d, t, 1, 1, 0));
    }

    public void Reappear() {
        if (!vanished) return;
        vanished = false;
        // When animations are off, the 0.01 s duration makes the return effectively instant.
        TimeSpan d = TimeSpan.FromSeconds(Native.Motion ? 0.42 : 0.01);
        double[] t = { 0, 0.55, 1 };
        lift.BeginAnimation(TranslateTransform.YProperty, Keys(d, t, -18 * scale, 2 * scale, 0));
        squash.BeginAnimation(ScaleTransform.ScaleXProperty, Keys(d, t, 1, 1.05, 1));
        squash.BeginAnimation(ScaleTransform.ScaleYProperty, Keys(d, t, 1, 0.94, 1));
        figure.BeginAnimation(OpacityProperty, Keys(d, t, 0, 1, 1));
    }
}
}
