/*
 * Puts the pet in the Windows system tray as a NotifyIcon with a dark context menu whose items all
 * forward their clicks to one Brain instance. The constructor builds every item and submenu once
 * and wires their handlers. Refresh runs each time the menu opens, and after any demo toggle, to
 * rewrite labels, visibility and check marks from Brain state. It then calls UpdateIcon, which
 * rebuilds the tray image only when the chosen character has changed. Warn and Notify show balloon
 * tips with clipped text, ShowMenu opens the menu by reflection, and Dispose removes the icon and
 * frees the current Icon.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NoodlePet {
    // 系統匣：圓麵角色 + 選單（現在做 / 喝水 / 打招呼 / 暫停 / 設定 / 示範）。
    public class Tray : IDisposable {
        /// <summary>
        /// Every menu handler and Refresh read or call this object; the tray holds no pet state of
        /// its own.
        /// </summary>
        private readonly Brain brain;
        private readonly NotifyIcon icon = new NotifyIcon();
        private readonly ContextMenuStrip menu;
        /// <summary>
        /// These items are fields because Refresh rewrites their text, visibility or check state;
        /// items built once and never changed stay as locals in the constructor.
        /// </summary>
        private readonly ToolStripMenuItem info, nowItem, waterItem, fixedItem, walkItem, pauseItem, resumeItem, hideItem;
        /// <summary>
        /// Holds one item per entry of the seconds array {0, 3, 5, 10}, in the same order, because
        /// Refresh matches checks to that array by index.
        /// </summary>
        private readonly ToolStripMenuItem[] countdownItems;
        private readonly ToolStripMenuItem quickTimer, quickPeek;
        /// <summary>
        /// The character name the current icon was built from; it starts null, so the first
        /// UpdateIcon always builds an image.
        /// </summary>
        private string iconFor;
        /// <summary>
        /// Owned here: disposed when a new icon replaces it and again in Dispose.
        /// </summary>
        private Icon current;

        /// <summary>
        /// Frees the native icon handle made by Bitmap.GetHicon, which UpdateIcon must release
        /// itself once it has cloned the icon.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr handle);

        // 深色選單樣式。
        private class DarkRenderer : ToolStripProfessionalRenderer {
            /// <summary>
            /// Palette shared by the renderer overrides and the nested Colors table, so hand-drawn
            /// parts and base-class parts match.
            /// </summary>
            private static readonly Color Surface = Color.FromArgb(20, 21, 22);
            private static readonly Color Hover   = Color.FromArgb(35, 37, 42);
            private static readonly Color Line    = Color.FromArgb(52, 52, 58);
            private static readonly Color Ink     = Color.FromArgb(247, 248, 248);
            private static readonly Color Subtle  = Color.FromArgb(138, 143, 152);
            private static readonly Color Primary = Color.FromArgb(94, 106, 210);

            /// <summary>
            /// The Colors table makes the base renderer paint backgrounds, borders and margins in
            /// the dark palette; RoundedEdges off gives square corners.
            /// </summary>
            public DarkRenderer() : base(new Colors()) { RoundedEdges = false; }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
                // Only enabled items under the mouse or pressed get a fill, so the disabled title
                // and status lines never highlight.
                if (!e.Item.Enabled || !(e.Item.Selected || e.Item.Pressed)) return;
                // The hover fill is inset 2 px on each side rather than spanning the full item
                // width.
                using (var b = new SolidBrush(Hover)) e.Graphics.FillRectangle(b, new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height));
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
                // Disabled items such as the title and status line are drawn in the dimmer Subtle
                // colour.
                e.TextColor = e.Item.Enabled ? Ink : Subtle;
                base.OnRenderItemText(e);
            }

            protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
                e.ArrowColor = Subtle;
                base.OnRenderArrow(e);
            }

            protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
                var r = e.ImageRectangle;
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The check mark is a rounded three-point stroke scaled to the check rectangle;
                // pen width is the larger of 1.6 and height/9, so an 18 px box gets a 2.0 px
                // stroke.
                using (var pen = new Pen(Primary, Math.Max(1.6f, r.Height / 9f)) {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round,
                    LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                    g.DrawLines(pen, new[] {
                        new PointF(r.Left + r.Width * 0.20f, r.Top + r.Height * 0.52f),
                        new PointF(r.Left + r.Width * 0.42f, r.Top + r.Height * 0.72f),
                        new PointF(r.Left + r.Width * 0.80f, r.Top + r.Height * 0.30f) });
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
                // A single line at half the item height, inset 8 px from both ends, replaces the
                // default two-tone separator.
                int y = e.Item.Height / 2;
                using (var pen = new Pen(Line)) e.Graphics.DrawLine(pen, 8, y, e.Item.Width - 8, y);
            }

            private class Colors : ProfessionalColorTable {
                public override Color ToolStripDropDownBackground { get { return DarkRenderer.Surface; } }
                public override Color MenuBorder { get { return DarkRenderer.Line; } }
                public override Color MenuItemBorder { get { return DarkRenderer.Hover; } }
                public override Color MenuItemSelected { get { return DarkRenderer.Hover; } }
                public override Color MenuItemSelectedGradientBegin { get { return DarkRenderer.Hover; } }
                public override Color MenuItemSelectedGradientEnd { get { return DarkRenderer.Hover; } }
                public override Color MenuItemPressedGradientBegin { get { return DarkRenderer.Hover; } }
                public override Color MenuItemPressedGradientEnd { get { return DarkRenderer.Hover; } }
                public override Color ImageMarginGradientBegin { get { return DarkRenderer.Surface; } }
                public override Color ImageMarginGradientMiddle { get { return DarkRenderer.Surface; } }
                public override Color ImageMarginGradientEnd { get { return DarkRenderer.Surface; } }
                public override Color CheckBackground { get { return DarkRenderer.Surface; } }
                public override Color CheckSelectedBackground { get { return DarkRenderer.Hover; } }
                public override Color CheckPressedBackground { get { return DarkRenderer.Hover; } }
                public override Color SeparatorDark { get { return DarkRenderer.Line; } }
                public override Color SeparatorLight { get { return DarkRenderer.Line; } }
            }
        }

        public Tray(Brain b) {
            brain = b;

            // Disabled so it cannot be clicked; the info line below it gets its text from Refresh.
            var titleMi = new ToolStripMenuItem(Program.AppName + " v" + Program.Version) { Enabled = false };
            info = new ToolStripMenuItem("") { Enabled = false };
            nowItem = new ToolStripMenuItem(L.T("現在做一組", "Stretch now"), null, (o, e) => brain.NowPlease(null));
            waterItem = new ToolStripMenuItem(L.T("喝了一杯水", "Had a glass of water"), null, (o, e) => brain.WaterLogged());
            var helloItem = new ToolStripMenuItem(L.T("打招呼", "Say hi"), null, (o, e) => brain.ShowHello());
            // This item and the next act as a pair: Refresh checks exactly one of them from
            // brain.Walking.
            fixedItem = new ToolStripMenuItem(L.T("固定位置（可拖曳）", "Fixed position (draggable)"), null, (o, e) => brain.SetWalking(false));
            walkItem = new ToolStripMenuItem(L.T("在工作列上走來走去", "Walk along the taskbar"), null, (o, e) => brain.SetWalking(true));

            pauseItem = new ToolStripMenuItem(L.T("暫停提醒", "Pause reminders"));
            pauseItem.DropDownItems.Add(L.T("30 分鐘", "30 minutes"), null, (o, e) => brain.PauseFor(TimeSpan.FromMinutes(30)));
            pauseItem.DropDownItems.Add(L.T("1 小時", "1 hour"), null, (o, e) => brain.PauseFor(TimeSpan.FromHours(1)));
            pauseItem.DropDownItems.Add(L.T("2 小時", "2 hours"), null, (o, e) => brain.PauseFor(TimeSpan.FromHours(2)));
            // The until-tomorrow choice passes a null duration instead of a TimeSpan.
            pauseItem.DropDownItems.Add(L.T("到明天", "Until tomorrow"), null, (o, e) => brain.PauseFor(null));
            resumeItem = new ToolStripMenuItem(L.T("繼續提醒", "Resume reminders"), null, (o, e) => brain.Resume());
            // One item both hides and shows, since it flips the current Hidden value; Refresh
            // swaps its label to match.
            hideItem = new ToolStripMenuItem(L.T("收起桌寵", "Hide pet"), null, (o, e) => brain.SetHidden(!brain.Hidden));

            var demo = new ToolStripMenuItem(L.T("示範", "Demo"));
            var cd = new ToolStripMenuItem(L.T("倒數", "Countdown"));
            int[] secs = { 0, 3, 5, 10 };
            countdownItems = new ToolStripMenuItem[secs.Length];
            for (int i = 0; i < secs.Length; i++) {
                // Copied into a loop-local so each handler captures its own seconds value;
                // capturing the shared loop variable i would leave every handler reading its final
                // value, 4, past the array's end.
                int s = secs[i];
                // Refresh runs right after the change so the countdown check marks move to the new
                // choice.
                countdownItems[i] = new ToolStripMenuItem(s == 0 ? L.T("不倒數", "No countdown") : s + L.T(" 秒", " sec"), null, (o, e) => { brain.DemoCountdown = s; Refresh(); });
                cd.DropDownItems.Add(countdownItems[i]);
            }
            quickTimer = new ToolStripMenuItem(L.T("計時縮成 5 秒", "Shorten timers to 5 sec"), null, (o, e) => { brain.DemoQuickTimer = !brain.DemoQuickTimer; Refresh(); });
            quickPeek  = new ToolStripMenuItem(L.T("3 秒就探頭", "Peek after 3 sec"), null, (o, e) => { brain.DemoQuickPeek = !brain.DemoQuickPeek; Refresh(); });
            demo.DropDownItems.Add(cd);
            demo.DropDownItems.Add(quickTimer);
            demo.DropDownItems.Add(quickPeek);
            demo.DropDownItems.Add(new ToolStripSeparator());
            foreach (var ex in brain.All) {
                // Each exercise gets its own Demo item, and the copied id is what its handler
                // passes to brain.Demo.
                string id = ex.id;
                demo.DropDownItems.Add(ex.name, null, (o, e) => brain.Demo(id));
            }
            demo.DropDownItems.Add(new ToolStripSeparator());
            demo.DropDownItems.Add(L.T("開場導覽", "Intro tour"), null, (o, e) => brain.Demo("intro"));
            demo.DropDownItems.Add(L.T("垂降進場", "Drop-in entrance"), null, (o, e) => brain.Demo("drop"));
            demo.DropDownItems.Add(L.T("探頭提醒", "Peek reminder"), null, (o, e) => brain.Demo("peek"));
            demo.DropDownItems.Add(L.T("完成慶祝", "Celebration"), null, (o, e) => brain.Demo("celebrate"));
            demo.DropDownItems.Add(L.T("Claude 做完了", "Claude finished"), null, (o, e) => brain.Demo("claude"));
            demo.DropDownItems.Add(new ToolStripSeparator());
            demo.DropDownItems.Add(L.T("喝水提醒", "Water reminder"), null, (o, e) => brain.Demo("water"));
            demo.DropDownItems.Add(L.T("自訂提醒", "Custom reminders"), null, (o, e) => brain.Demo("say"));
            demo.DropDownItems.Add(L.T("行事曆提醒", "Calendar reminder"), null, (o, e) => brain.Demo("event"));

            var settings = new ToolStripMenuItem(L.T("設定…", "Settings…"), null, (o, e) => brain.OpenSettings(null));
            // Quit shuts down the WPF Application rather than a WinForms message loop.
            var quit = new ToolStripMenuItem(L.T("結束", "Quit"), null, (o, e) => System.Windows.Application.Current.Shutdown());

            // The image margin is off but the check margin is on, so check marks still have a
            // column to draw in.
            menu = new ContextMenuStrip {
                Font = new Font("Microsoft JhengHei UI", 9.5f),
                Renderer = new DarkRenderer(),
                ShowImageMargin = false,
                ShowCheckMargin = true
            };
            menu.Items.AddRange(new ToolStripItem[] {
                titleMi, info, new ToolStripSeparator(),
                nowItem, waterItem, helloItem, new ToolStripSeparator(),
                fixedItem, walkItem, new ToolStripSeparator(),
                pauseItem, resumeItem, hideItem, demo, new ToolStripSeparator(),
                settings, quit
            });
            // Gives every item, down through all submenus, the same padding and dark dropdown
            // style.
            foreach (ToolStripItem it in menu.Items) Pad(it);
            // Rebuilding on Opening makes each display of the menu show current state without
            // polling.
            menu.Opening += (o, e) => Refresh();
            icon.ContextMenuStrip = menu;
            // A left click greets; the right click is left to the NotifyIcon, which shows the
            // context menu.
            icon.MouseClick += (o, e) => { if (e.Button == MouseButtons.Left) brain.ShowHello(); };
            icon.Visible = true;
        }

        private static void Pad(ToolStripItem it) {
            it.Padding = new Padding(4, 3, 4, 3);
            var mi = it as ToolStripMenuItem;
            if (mi == null) return;
            var dd = mi.DropDown as ToolStripDropDownMenu;
            // Each dropdown gets its own DarkRenderer set explicitly, so submenus use the same
            // dark style as the top menu.
            if (dd != null) { dd.Renderer = new DarkRenderer(); dd.ShowImageMargin = false; dd.ShowCheckMargin = true; }
            foreach (ToolStripItem sub in mi.DropDownItems) Pad(sub);
        }

        public void Refresh() {
            info.Text = brain.StatusLine();
            Exercise missed = brain.MissedExercise;
            // When Brain reports a missed exercise, the item's label offers to catch up on it by
            // name instead of the generic stretch label.
            nowItem.Text = missed != null ? L.T("補做剛剛的「" + missed.name + "」", "Catch up: " + missed.name) : L.T("現在做一組", "Stretch now");
            // The water item stays visible after reminders are turned off if at least one glass
            // was already logged today.
            waterItem.Visible = brain.Cfg.water || brain.WaterToday > 0;
            fixedItem.Checked = !brain.Walking;
            walkItem.Checked = brain.Walking;
            bool paused = brain.IsPaused;
            resumeItem.Visible = paused;
            pauseItem.Text = paused ? L.T("暫停提醒（已暫停）", "Pause reminders (paused)") : L.T("暫停提醒", "Pause reminders");
            hideItem.Text = brain.Hidden ? L.T("顯示桌寵", "Show pet") : L.T("收起桌寵", "Hide pet");
            // Must list the same values in the same order as the constructor's array, or the check
            // marks land on the wrong countdown items.
            int[] secs = { 0, 3, 5, 10 };
            for (int i = 0; i < secs.Length; i++) countdownItems[i].Checked = brain.DemoCountdown == secs[i];
            quickTimer.Checked = brain.DemoQuickTimer;
            quickPeek.Checked = brain.DemoQuickPeek;

            // 系統匣圖示的提示文字（tooltip ≤ 63 字）
            string tip = Program.AppName + " · " + brain.StatusLine();
            // The tip is clipped to 63 characters, so a 70-character status yields its first 63.
            icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            UpdateIcon();
        }

        private void UpdateIcon() {
            string picked = brain.Cfg.character;
            // Returns early when the character is unchanged, so calling this from every Refresh
            // costs almost nothing.
            if (picked == iconFor) return;
            iconFor = picked;
            // The image is scaled to the system small-icon size, for example 16×16 at standard
            // DPI.
            var small = SystemInformation.SmallIconSize;
            // Characters without their own tray image fall back to the rigatoni image.
            string file = Res.Has("tray-" + picked + ".png") ? "tray-" + picked + ".png" : "tray-rigatoni.png";
            using (var stream = Res.Open(file))
            using (var src = new Bitmap(stream))
            using (var bmp = new Bitmap(small.Width, small.Height)) {
                using (var g = Graphics.FromImage(bmp)) {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(src, 0, 0, small.Width, small.Height);
                }
                var next = bmp.GetHicon();
                var ico = (Icon)Icon.FromHandle(next).Clone();     // 先複製再銷毀原生 handle
                // The clone owns its own handle, so the GetHicon handle can be destroyed at once
                // without affecting the displayed icon.
                DestroyIcon(next);
                var old = current;
                icon.Icon = current = ico;
                // The old icon is disposed only after the new one is assigned, so the tray never
                // holds a disposed icon.
                if (old != null) old.Dispose();
            }
        }

        // 用反射叫出系統匣選單
        public void ShowMenu() {
            var m = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
            // If the private method cannot be found, the call does nothing and no menu appears.
            if (m != null) m.Invoke(icon, null);
        }

        public void Warn(string text) {
            // Warnings stay up for 5000 ms and use the app name as their title.
            icon.ShowBalloonTip(5000, Program.AppName, Cut(text, 250), ToolTipIcon.Warning);
        }

        // 系統通知（氣球提示）
        public void Notify(string title, string text) {
            // Notifications ask for 10000 ms, with the title clipped to 60 characters and the body
            // to 250.
            icon.ShowBalloonTip(10000, Cut(title, 60), Cut(text, 250), ToolTipIcon.Info);
        }

        private static string Cut(string s, int n) {
            s = s ?? "";
            // Null becomes empty; longer text keeps n−1 characters plus an ellipsis, so
            // Cut("abcdefg", 5) gives "abcd…", still 5 characters.
            return s.Length <= n ? s : s.Substring(0, n - 1) + "…";
        }

        public void Dispose() {
            // Hiding first takes the icon out of the tray before its resources are released.
            icon.Visible = false;
            icon.Dispose();
            if (current != null) current.Dispose();
        }
    }
}
