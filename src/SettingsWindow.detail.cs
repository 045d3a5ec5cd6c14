/*
 * Section builders for the settings window, plus the list editing behind them. Most settings use
 * the shared Number, Toggle, Segments and SliderControl helpers. The exercise, reminder and
 * calendar lists draw their own rows, redraw them after each change, and revert a checkbox under
 * the loading flag when a change would leave nothing selected. Reminders are edited on a clone in
 * a modal form and copied into config only after validation. The calendar and hook pages read live
 * state each time they refresh and write through UpdateLink and ConfirmHooks, which show a dialog
 * on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace NoodlePet
{
    // 各區塊的內容砌塊：每個區塊一份。共用砌塊與回寫機制在主檔。
    public partial class SettingsWindow
    {
        /// <summary>
        /// Limits taken from Config and Reminder so the editor and the counter use the same
        /// numbers.
        /// </summary>
        const int MaxReminders = Config.MaxReminders;
        const int MaxReminderText = Reminder.MaxText;

        /// <summary>
        /// Stretch reminder page: four numeric settings (interval 5–240 minutes, break reset 1–60,
        /// snooze 1–120, bubble life 10–600 seconds) and three switches. Each number gets its own
        /// error block, passed both to Number and to Row so the message shows under that row's
        /// label.
        /// </summary>
        FrameworkElement BuildRemind()
        {
            var intervalError = ErrorText();
            var resetError = ErrorText();
            var snoozeError = ErrorText();
            var lifeError = ErrorText();
            var interval = Number(() => brain.Cfg.intervalMinutes, v => { brain.Cfg.intervalMinutes = v; Save(); }, 5, () => 240, L.T("分鐘", "min"), intervalError, L.T("提醒間隔（分鐘）", "Reminder interval (minutes)"));
            var reset = Number(() => brain.Cfg.breakResetMinutes, v => { brain.Cfg.breakResetMinutes = v; Save(); }, 1, () => 60, L.T("分鐘", "min"), resetError, L.T("休息判定（分鐘）", "Break threshold (minutes)"));
            var snooze = Number(() => brain.Cfg.snoozeMinutes, v => { brain.Cfg.snoozeMinutes = v; Save(); }, 1, () => 120, L.T("分鐘", "min"), snoozeError, L.T("晚點延後（分鐘）", "Snooze (minutes)"));
            var life = Number(() => brain.Cfg.bubbleSeconds, v => { brain.Cfg.bubbleSeconds = v; Save(); }, 10, () => 600, L.T("秒", "sec"), lifeError, L.T("泡泡自動收起（秒）", "Bubble auto-hide (seconds)"));

            return Section(L.T("伸展提醒", "Stretch reminders"), L.T("坐多久叫你起來伸展、叫了沒理怎麼辦。", "How long you sit before a reminder, and what happens if you ignore it."),
                Group(
                    Row(L.T("連續使用多久提醒一次", "Remind after this much use"), L.T("一直在用電腦才會累計，離開座位就重新計算。", "Counts only while you keep using the computer; leaving your seat resets it."), interval, intervalError),
                    Row(L.T("離開多久算休息過", "Away this long counts as a break"), L.T("這段時間沒碰鍵盤滑鼠，就從頭計算。", "With no keyboard or mouse for this long, the count starts over."), reset, resetError),
                    Row(L.T("按「晚點」延後", "“Later” snoozes for"), null, snooze, snoozeError),
                    Row(L.T("沒理它多久自動收起", "Put away if ignored for"), L.T("滑鼠停在泡泡上的時候不會收。", "It stays while the mouse is over the bubble."), life, lifeError)),
                Label(L.T("提醒的樣子", "How reminders look")),
                Group(
                    Row(L.T("先說「該伸展囉！」再顯示動作", "Say “Time to stretch!” first"), L.T("揮手打招呼約 2 秒，再換成這次的動作。", "It waves for about 2 seconds, then shows the exercise."),
                        Toggle(() => brain.Cfg.announce, v => { brain.Cfg.announce = v; Save(); }, L.T("先說該伸展囉", "Say time to stretch first"))),
                    Row(L.T("一開始就展開步驟", "Show the steps right away"), L.T("動作還不熟的時候很好用。", "Handy while the exercises are new to you."),
                        Toggle(() => brain.Cfg.expandSteps, v => { brain.Cfg.expandSteps = v; Save(); }, L.T("一開始就展開步驟", "Show the steps right away"))),
                    Row(L.T("沒理它時探頭提醒", "Peek if ignored"), L.T("20 秒沒反應，牠會從泡泡上緣探頭看你一次。", "After 20 seconds with no response, it peeks over the bubble once."),
                        Toggle(() => brain.Cfg.peekNudge, v => { brain.Cfg.peekNudge = v; Save(); }, L.T("探頭提醒", "Peek reminder"))))
            );
        }

        /// <summary>
        /// Character picker: one tile per Character.All entry in a five-column grid, each with its
        /// own 80-pixel sprite set and player. Every player is added to players so closing the
        /// window stops it; hovering plays wave and leaving returns to idle.
        /// </summary>
        FrameworkElement BuildPet()
        {
            var grid = new UniformGrid { Columns = 5, Margin = new Thickness(0, 16, 0, 0) };
            foreach (var ch in Character.All)
            {
                var thumb = new Image { Stretch = System.Windows.Media.Stretch.None, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
                var s = new Sprites(ch.Id, 80);
                var p = new Player(thumb); players.Add(p);
                p.Play(s, "idle");
                var cell = new StackPanel();
                cell.Children.Add(thumb);
                var name = T(ch.Name, "t-body-sm", null, FontWeights.Medium); name.TextAlignment = TextAlignment.Center;
                var kind = T(ch.Kind, "t-caption"); kind.TextAlignment = TextAlignment.Center;
                cell.Children.Add(name); cell.Children.Add(kind);
                var rb = new RadioButton { Style = Theme.Style("tile"), Content = cell, GroupName = "character", Margin = new Thickness(0, 0, 8, 0) };
                AutomationProperties.SetName(rb, ch.FullName);
                rb.MouseEnter += (s2, e) => p.Play(s, "wave");
                rb.MouseLeave += (s2, e) => p.Play(s, "idle");
                // Choosing a character saves and then calls Reload. Reload sets loading, so the
                // other tiles' refreshers unchecking them cannot re-enter this handler, and it
                // rebuilds the sidebar, water and exercise sprites for the new character.
                rb.Checked += (s2, e) => { if (!loading) { brain.Cfg.character = ch.Id; Save(); Reload(); } };
                refreshers.Add(() => rb.IsChecked = brain.Cfg.character == ch.Id);
                grid.Children.Add(rb);
            }
            // The position segment reads brain.Store.State.mode rather than Cfg and writes through
            // brain.SetWalking, so it bypasses Save. The sliders map scale 0.6–2.5 to a percentage
            // (1.3 shows "130%") and speed 10–150 to slow below 30, normal below 70, fast
            // otherwise.
            return Section(L.T("桌寵", "Pet"), L.T("挑一隻陪你，滑鼠移上去會跟你揮手。", "Pick a companion. It waves when the mouse passes over it."),
                grid,
                Label(L.T("位置與動作", "Position and movement")),
                Group(
                    Row(L.T("位置", "Position"), L.T("固定位置可以拖到任何地方；走來走去會沿著工作列散步。", "Fixed can be dragged anywhere; walking strolls along the taskbar."),
                        Segments("mode", new[] { new[] { "fixed", L.T("固定位置", "Fixed") }, new[] { "walk", L.T("走來走去", "Walking") } }, () => brain.Store.State.mode, v => brain.SetWalking(v == "walk"))),
                    Row(L.T("大小", "Size"), null, SliderControl(0.6, 2.5, 0.1, () => brain.Cfg.petScale, v => { brain.Cfg.petScale = v; Save(); }, v => Math.Round(v * 100) + "%", L.T("桌寵大小", "Pet size"))),
                    Row(L.T("走路速度", "Walking speed"), L.T("只有走來走去的時候有用。", "Only applies when walking."),
                        SliderControl(10, 150, 5, () => brain.Cfg.walkSpeed, v => { brain.Cfg.walkSpeed = v; Save(); },
                            v => v < 30 ? L.T("慢", "Slow") : v < 70 ? L.T("普通", "Normal") : L.T("快", "Fast"), L.T("走路速度", "Walking speed"))),
                    Row(L.T("出場方式", "Entrance"), L.T("開機、顯示桌寵或換角色的時候。", "At startup, when shown, or when you change character."),
                        Segments("entrance", new[] { new[] { "drop", L.T("掛麵條垂降", "Drop in on a noodle") }, new[] { "none", L.T("直接出現", "Just appear") } }, () => brain.Cfg.entrance, v => { brain.Cfg.entrance = v; Save(); }))
                )
            );
        }

        /// <summary>
        /// Exercise page: a radio card per focus option plus a custom option, then the list of
        /// exercise rows. Picking a focus calls brain.SetFocus and Saved rather than Save.
        /// </summary>
        FrameworkElement BuildMoves()
        {
            // 重點
            var focus = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            // ToList makes a new list, so adding the custom option leaves
            // BubbleWindow.FocusOptions unchanged; each option is id, title and caption.
            var options = BubbleWindow.FocusOptions.ToList();
            options.Add(new[] { "custom", L.T("自訂", "Custom"), L.T("自己勾選下面要輪流做的動作。", "Tick the exercises below to rotate through.") });
            foreach (var o in options)
            {
                var id = o[0];
                var cell = new StackPanel();
                cell.Children.Add(T(o[1], "t-body-sm", null, FontWeights.Medium));
                cell.Children.Add(T(o[2], "t-caption", new Thickness(0, 2, 0, 0)));
                var rb = new RadioButton { Style = Theme.Style("radio-card"), Content = cell, GroupName = "focus", Margin = new Thickness(0, 0, 0, 8) };
                AutomationProperties.SetName(rb, o[1]);
                rb.Checked += (s, e) => { if (!loading) { brain.SetFocus(id); Saved(); } };
                // Each card is checked when its id equals the stored focus; ToggleExercise sets
                // focus to custom and reloads, which moves the check to the custom card.
                refreshers.Add(() => rb.IsChecked = brain.Cfg.focus == id);
                focus.Children.Add(rb);
            }

            // 動作
            exerciseList = new StackPanel();
            BuildExercises();
            // Rows are redrawn only when the character differs from the one they were drawn for,
            // which happens after the pet page changes it and Reload runs.
            refreshers.Add(() => { if (thumbsFor != brain.Cfg.character) BuildExercises(); });
            var card = new Border { Background = Theme.Brush("surface-1"), BorderBrush = Theme.Brush("hairline"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Child = exerciseList, Margin = new Thickness(0, 16, 0, 0) };
            return Section(L.T("伸展動作", "Exercises"), L.T("選一個重點，提醒時會輪流排適合的動作。", "Pick a focus and reminders rotate through exercises that suit it."),
                focus,
                Label(L.T("動作清單", "Exercise list")),
                T(L.T("勾選的動作會輪流出現；滑鼠移到動作上可以看示範，按「試做」馬上做一組。", "Ticked exercises take turns. Hover over one to see the demo, or press “Try” to do a set now."), "t-body-sm-subtle"),
                card);
        }

        /// <summary>
        /// Redraws all exercise rows for the current character. It first stops and removes old
        /// players, removes the old rows' refreshers and clears the list, so repeated calls do not
        /// pile up handlers or animations.
        /// </summary>
        void BuildExercises()
        {
            thumbsFor = brain.Cfg.character;
            // Stops and drops each player whose Name is neither idle nor wave before the new rows
            // add theirs.
            foreach (var p in players.Where(p => p.Name != "idle" && p.Name != "wave").ToList()) { p.Stop(); players.Remove(p); }
            refreshers.RemoveAll(exerciseRefreshers.Contains); exerciseRefreshers.Clear();
            exerciseList.Children.Clear();
            // One 64-pixel sprite set is shared by every row drawn in this pass.
            var s = new Sprites(brain.Cfg.character, 64);
            int i = 0;
            foreach (var ex in brain.All)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var thumb = new Image { Stretch = System.Windows.Media.Stretch.Fill, Width = s.Size, Height = s.Size, VerticalAlignment = VerticalAlignment.Center };
                var pose = s.Get(ex.id);
                // At rest the thumbnail shows the first frame in the pose's play order; the
                // MouseLeave handler restores this same frame.
                thumb.Source = pose.Frames[pose.Index[0]];
                var player = new Player(thumb); players.Add(player);
                grid.Children.Add(thumb);
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 16, 0) };
                text.Children.Add(T(ex.name, "t-body-sm", null, FontWeights.Medium));
                text.Children.Add(T(BubbleWindow.SpecLine(ex), "t-caption"));
                text.Children.Add(T(ex.instruction, "t-body-sm-subtle", new Thickness(0, 2, 0, 0)));
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);
                // Try runs the exercise now through brain.NowPlease.
                var test = Btn(L.T("試做", "Try"), "button-secondary", () => brain.NowPlease(ex.id));
                AutomationProperties.SetName(test, L.T("試做 ", "Try ") + ex.name);
                test.VerticalAlignment = VerticalAlignment.Center;
                test.Margin = new Thickness(0, 0, 16, 0);
                Grid.SetColumn(test, 2);
                grid.Children.Add(test);
                var cb = new CheckBox { Style = Theme.Style("check") };
                AutomationProperties.SetName(cb, L.T("輪流做 ", "Rotate ") + ex.name);
                // Ticked means the exercise is among brain.Enabled(). The refresh runs once before
                // the handlers are attached, so setting the initial state cannot reach
                // ToggleExercise.
                Action refresh = () => cb.IsChecked = brain.Enabled().Any(e => e.id == ex.id);
                // Added to both lists so the next BuildExercises can find and remove exactly these
                // refreshers.
                refreshers.Add(refresh); exerciseRefreshers.Add(refresh);
                refresh();
                RoutedEventHandler h = (s2, e) => ToggleExercise(ex.id, cb);
                cb.Checked += h; cb.Unchecked += h;
                Grid.SetColumn(cb, 3);
                grid.Children.Add(cb);
                var row = new Border { Child = grid, Padding = new Thickness(16, 12, 16, 12), Background = System.Windows.Media.Brushes.Transparent,
                    BorderBrush = Theme.Brush("hairline"), BorderThickness = new Thickness(0, i++ == 0 ? 0 : 1, 0, 0) };
                // Hovering a row plays that exercise's animation on the shared sprite set and
                // highlights the row.
                row.MouseEnter += (s2, e) => { player.Play(s, ex.id); row.Background = Theme.Brush("surface-2"); };
                row.MouseLeave += (s2, e) => { player.Stop(); thumb.Source = pose.Frames[pose.Index[0]]; row.Background = System.Windows.Media.Brushes.Transparent; };
                exerciseList.Children.Add(row);
            }
        }

        /// <summary>
        /// Rebuilds the rotation from the currently enabled exercises plus or minus this one, saves
        /// it as a custom focus and reloads. Example: enabled a and c, tick b; ids become a, c, b
        /// and are saved as a, b, c, because the stored list follows brain.All order.
        /// </summary>
        void ToggleExercise(string id, CheckBox cb)
        {
            if (loading) return;
            var ids = brain.Enabled().Select(x => x.id).ToList();
            if (cb.IsChecked == true) { if (!ids.Contains(id)) ids.Add(id); }
            else
            {
                ids.Remove(id);
                if (ids.Count == 0)
                {
                    // Unticking the last exercise re-ticks it with loading set, so the resulting
                    // Checked event is ignored, then explains why.
                    loading = true; cb.IsChecked = true; loading = false;
                    Dialog.Info(this, L.T("至少要留一個動作", "Keep at least one exercise"), L.T("全部取消的話就沒有東西可以輪了。", "With none ticked there is nothing to rotate through."));
                    return;
                }
            }
            brain.Cfg.exercises = brain.All.Where(x => ids.Contains(x.id)).Select(x => x.id).ToList();
            brain.Cfg.focus = "custom";
            // Writes config directly instead of calling Save, and Reload then updates the focus
            // cards and every tick to match.
            brain.Store.SaveConfig();
            Saved();
            Reload();
        }

        // ---- 喝水 ---------------------------------------------------------------

        FrameworkElement BuildWater()
        {
            // Water page: an on/off switch, an interval of 15–240 minutes, and a demo row that
            // previews the drinking animation on hover and can trigger a real reminder through
            // brain.Demo.
            var err = ErrorText();
            waterImg = new Image { VerticalAlignment = VerticalAlignment.Center };
            waterPlayer = new Player(waterImg);
            var demo = new Grid { Background = System.Windows.Media.Brushes.Transparent };
            demo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            demo.ColumnDefinitions.Add(new ColumnDefinition());
            demo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            demo.Children.Add(waterImg);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 16, 0) };
            text.Children.Add(T(L.T("時間到了，桌寵會拿杯水在旁邊喝給你看", "When it's time, the pet drinks a glass of water next to you"), "t-body-sm", null, FontWeights.Medium));
            text.Children.Add(T(L.T("按「喝了」算一杯並重新計算，按「晚點」延後。滑鼠移到這裡可以先看動作。", "“Drank it” logs a glass and restarts the count; “Later” snoozes. Hover here to preview the animation."), "t-caption", new Thickness(0, 2, 0, 0)));
            waterToday = T("", "t-caption", new Thickness(0, 6, 0, 0));
            text.Children.Add(waterToday);
            Grid.SetColumn(text, 1);
            demo.Children.Add(text);
            var test = Btn(L.T("試試看", "Try it"), "button-secondary", () => brain.Demo("water"));
            AutomationProperties.SetName(test, L.T("試試喝水提醒", "Try the water reminder"));
            test.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(test, 2);
            demo.Children.Add(test);
            // Hovering before the first refresh has created the sprites does nothing.
            demo.MouseEnter += (s, e) => { if (waterSprites != null) waterPlayer.Play(waterSprites, "drink"); };
            // Leaving stops the animation and shows the still first frame again.
            demo.MouseLeave += (s, e) => { waterPlayer.Stop(); ShowWaterStill(); };
            // Creates the 72-pixel sprites on the first run and again after a character change,
            // stopping the old animation first; the glass count updates on every run.
            refreshers.Add(() =>
            {
                if (waterSprites == null || waterSprites.Character != brain.Cfg.character)
                {
                    waterPlayer.Stop();
                    waterSprites = new Sprites(brain.Cfg.character, 72);
                    ShowWaterStill();
                }
                waterToday.Text = L.T("今天喝了 " + brain.WaterToday + " 杯", "Glasses today: " + brain.WaterToday);
            });
            // Turning the reminder on also sets brain.WaterSeconds to 0, so the count starts fresh
            // from the moment it is enabled.
            return Section(L.T("喝水", "Water"), L.T("每隔一段時間，桌寵會拿杯水提醒你補充水分。", "Every so often the pet holds up a glass to remind you to drink."),
                Group(
                    Row(L.T("喝水提醒", "Water reminder"), null,
                        Toggle(() => brain.Cfg.water, v => { brain.Cfg.water = v; if (v) brain.WaterSeconds = 0; Save(); }, L.T("喝水提醒", "Water reminder"))),
                    Row(L.T("多久提醒一次", "How often"), L.T("用電腦的時間才算；按「喝了」就重新計算，離開座位不會歸零。", "Only computer time counts. “Drank it” restarts the count; leaving your seat doesn't reset it."),
                        Number(() => brain.Cfg.waterMinutes, v => { brain.Cfg.waterMinutes = v; Save(); }, 15, () => 240, L.T("分鐘", "min"), err, L.T("喝水提醒間隔（分鐘）", "Water reminder interval (minutes)")), err),
                    demo),
                T(L.T("「晚點」延後幾分鐘、泡泡多久自動收起，跟伸展提醒用同一個設定。勿擾時段、暫停提醒、開會時都不會叫你喝水。",
                      "The snooze length and bubble auto-hide use the same settings as stretch reminders. No water reminders during quiet hours, while paused, or in meetings."),
                  "t-caption", new Thickness(0, 12, 0, 0)));
        }

        /// <summary>
        /// Shows the drink pose's first frame at the sprite size; it does nothing until sprites
        /// exist or when the character has no drink pose.
        /// </summary>
        void ShowWaterStill()
        {
            if (waterSprites == null) return;
            var pose = waterSprites.Get("drink");
            if (pose == null) return;
            waterImg.Width = waterImg.Height = waterSprites.Size;
            waterImg.Source = pose.Frames[pose.Index[0]];
        }

        // ---- 自訂提醒 -----------------------------------------------------------

        FrameworkElement BuildReminders()
        {
            // FillReminders draws this list on each Reload and each time Go shows the page.
            reminderList = new StackPanel();
            refreshers.Add(FillReminders);
            var card = new Border { Background = Theme.Brush("surface-1"), BorderBrush = Theme.Brush("hairline"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Child = reminderList, Margin = new Thickness(0, 16, 0, 0) };
            // A null reminder makes EditReminder open the form for a new entry.
            var add = Btn(L.T("新增提醒", "New reminder"), "button-primary", () => EditReminder(null));
            add.HorizontalAlignment = HorizontalAlignment.Left;
            add.Margin = new Thickness(0, 16, 0, 0);
            return Section(L.T("自訂提醒", "Custom reminders"), L.T("到時間桌寵會出來說一聲（不做動作），按「知道了」才收起來。", "At the set time the pet comes out and says it (no exercise), and stays until you press “Got it”."),
                card,
                add,
                T(L.T("暫停提醒、安靜時段不會擋自訂提醒。全螢幕時等你離開全螢幕再說；桌寵收起來時改用 Windows 通知。電腦睡著錯過的，醒來 12 小時內會補說。",
                      "Pause and quiet hours don't block custom reminders. In full screen it waits until you leave full screen; when the pet is hidden it uses a Windows notification. Reminders missed while the computer slept are said within 12 hours of waking."),
                  "t-caption", new Thickness(0, 12, 0, 0)));
        }

        /// <summary>
        /// Redraws every reminder row from config, sorted by time string and then by text. The
        /// ordinal comparison puts zero-padded HH:mm strings in clock order, for example 09:05
        /// before 12:00. An empty list gets a single placeholder row with an example instead.
        /// </summary>
        void FillReminders()
        {
            if (reminderList == null) return;
            reminderList.Children.Clear();
            // One now value is used for every row, so all next-time captions are worked out
            // against the same moment.
            var now = DateTime.Now;
            var list = brain.Cfg.reminders.OrderBy(x => x.time, StringComparer.Ordinal).ThenBy(x => x.text).ToList();
            if (list.Count == 0)
            {
                reminderList.Children.Add(new Border { Padding = new Thickness(16, 14, 16, 14),
                    Child = T(L.T("還沒有提醒。按「新增提醒」設定第一個，例如每天 12:00「去吃飯囉」。", "No reminders yet. Press “New reminder” to add the first, for example “Lunch time” every day at 12:00."), "t-body-sm-subtle") });
                return;
            }
            var latin = (FontFamily)Application.Current.FindResource("font-latin");
            int i = 0;
            foreach (var r in list)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
                // The title keeps to one line with an ellipsis; the time is in the Latin font and
                // bold, followed by the text.
                var title = new TextBlock { Style = Theme.Style("t-body-sm"), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
                title.Inlines.Add(new System.Windows.Documents.Run(r.time) { FontFamily = latin, FontWeight = FontWeights.SemiBold });
                title.Inlines.Add(new System.Windows.Documents.Run(L.T("\u3000", "  ") + r.text));
                // Disabled reminders are shown dimmed.
                if (!r.enabled) title.Foreground = Theme.Brush("ink-subtle");
                text.Children.Add(title);
                // Caption is the repeat description and the next-run text from NextText, joined by
                // a middle dot.
                text.Children.Add(T(r.RepeatText() + " · " + NextText(r, now), "t-caption", new Thickness(0, 2, 0, 0)));
                grid.Children.Add(text);
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The row buttons capture r itself; ToggleReminder and DeleteReminder look it up
                // by id in config again.
                var test = Btn(L.T("試試看", "Try it"), "button-tertiary", () => brain.DemoSay(r.text));
                var edit = Btn(L.T("編輯", "Edit"), "button-tertiary", () => EditReminder(r));
                var del = Btn(L.T("刪除", "Delete"), "button-tertiary", () => DeleteReminder(r));
                AutomationProperties.SetName(test, L.T("試試看：", "Try it: ") + r.text);
                AutomationProperties.SetName(edit, L.T("編輯：", "Edit: ") + r.text);
                AutomationProperties.SetName(del, L.T("刪除：", "Delete: ") + r.text);
                var on = new CheckBox { Style = Theme.Style("toggle"), IsChecked = r.enabled, Margin = new Thickness(12, 0, 0, 0) };
                AutomationProperties.SetName(on, L.T("啟用：", "Enable: ") + r.text);
                // The same handler serves both Checked and Unchecked and ignores changes made
                // while loading.
                RoutedEventHandler h = (s, e) => ToggleReminder(r, on);
                on.Checked += h; on.Unchecked += h;
                actions.Children.Add(test);
                actions.Children.Add(edit);
                actions.Children.Add(del);
                actions.Children.Add(on);
                Grid.SetColumn(actions, 1);
                grid.Children.Add(actions);
                reminderList.Children.Add(new Border { Child = grid, Padding = new Thickness(16, 10, 16, 10),
                    BorderBrush = Theme.Brush("hairline"), BorderThickness = new Thickness(0, i++ == 0 ? 0 : 1, 0, 0) });
            }
        }

        /// <summary>
        /// Next-run caption. A disabled one-time reminder whose date and time are now or earlier
        /// reads as already reminded, and any other disabled one reads as off. An enabled one shows
        /// r.Next(now) as today, tomorrow, or month/day with the weekday. Example: Monday 10:00
        /// with the next run on Wednesday at 09:00 gives the date, weekday and 09:00.
        /// </summary>
        static string NextText(Reminder r, DateTime now)
        {
            if (!r.enabled)
            {
                DateTime date; TimeSpan time;
                bool past = r.repeat == "once" && Reminder.TryDate(r.date, out date) && Reminder.TryTime(r.time, out time) && date.Date + time <= now;
                return past ? L.T("已經提醒過了", "Already reminded") : L.T("已關閉", "Off");
            }
            var next = r.Next(now);
            if (next == null) return L.T("沒有下一次", "No next time");
            var day = next.Value.Date;
            string when = day == now.Date ? L.T("今天", "today")
                : day == now.Date.AddDays(1) ? L.T("明天", "tomorrow")
                : day.ToString("M/d", CultureInfo.InvariantCulture) + L.T("（週", " (") + Reminder.DayNames[Reminder.Weekday(day) - 1] + L.T("）", ")");
            return L.T("下次 ", "Next: ") + when + " " + next.Value.ToString("HH:mm");
        }

        /// <summary>
        /// Writes the enabled flag of one reminder. A one-time reminder whose Next is null cannot
        /// be turned on; the switch is reverted under loading and a dialog explains. The config
        /// entry is found by id, and if it has been deleted the list is simply redrawn.
        /// </summary>
        void ToggleReminder(Reminder r, CheckBox on)
        {
            if (loading) return;
            bool enabled = on.IsChecked == true;
            if (enabled && r.repeat == "once" && r.Next(DateTime.Now) == null)
            {
                loading = true; on.IsChecked = false; loading = false;
                Dialog.Info(this, L.T("這個時間已經過了", "That time has passed"),
                    L.T("單次提醒要先按「編輯」改成之後的日期或時間，才能再打開。", "For a one-time reminder, press “Edit” and choose a later date or time before turning it back on."));
                return;
            }
            var saved = brain.Cfg.reminders.FirstOrDefault(x => x.id == r.id);
            if (saved == null) { FillReminders(); return; }
            saved.enabled = enabled;
            // brain.ReminderEdited is told before the config is written, then the row is redrawn
            // with its new caption.
            brain.ReminderEdited(saved);
            brain.Store.SaveConfig();
            Saved();
            FillReminders();
        }

        /// <summary>
        /// Asks with a danger-styled dialog that shows time, text and repeat, then removes every
        /// config entry with that id and redraws.
        /// </summary>
        void DeleteReminder(Reminder r)
        {
            if (!Dialog.Confirm(this, L.T("刪除這個提醒？", "Delete this reminder?"),
                    r.time + L.T("\u3000", "  ") + r.text + L.T("（", " (") + r.RepeatText() + L.T("）", ")"),
                    null, L.T("刪除", "Delete"), L.T("取消", "Cancel"), true)) return;
            brain.Cfg.reminders.RemoveAll(x => x.id == r.id);
            brain.Store.SaveConfig();
            Saved();
            FillReminders();
        }

        /// <summary>
        /// Opens the add or edit form. Limits apply only to new reminders. The form works on a
        /// clone or a new reminder, with local repeat and day copies, and only a passing validate
        /// writes into it, so cancelling leaves config untouched.
        /// </summary>
        void EditReminder(Reminder existing)
        {
            if (existing == null && brain.Cfg.reminders.Count >= MaxReminders)
            {
                Dialog.Info(this, L.T("提醒太多了", "Too many reminders"),
                    L.T("最多 " + MaxReminders + " 個，先刪掉一些用不到的。", "The limit is " + MaxReminders + ". Delete some you no longer need."));
                return;
            }
            var now = DateTime.Now;
            // A new reminder defaults to the next whole hour: at 14:37 it starts at 15:00, and at
            // 23:20 it starts at 00:00.
            var r = existing == null ? new Reminder { time = now.AddHours(1).ToString("HH:00", CultureInfo.InvariantCulture) } : existing.Clone();
            string rep = r.repeat;
            var days = new HashSet<int>(r.days);

            var text = new TextBox { Style = Theme.Style("text-input"), MaxLength = MaxReminderText, Text = r.text };
            AutomationProperties.SetName(text, L.T("提醒內容", "Reminder text"));
            var count = T("", "t-caption", new Thickness(0, 4, 0, 0));
            // Live count such as "12 / N", where N is the text limit; the box's MaxLength stops
            // typing past it.
            Action counted = () => count.Text = text.Text.Length + " / " + MaxReminderText + L.T(" 字", " characters");
            // Editing clears any error Tag that validate set.
            text.TextChanged += (s, e) => { counted(); text.Tag = null; };
            counted();
            var textPanel = new StackPanel();
            textPanel.Children.Add(text);
            textPanel.Children.Add(count);

            var time = new TextBox { Style = Theme.Style("text-input"), Width = 88, TextAlignment = TextAlignment.Center, Text = r.time };
            AutomationProperties.SetName(time, L.T("時間（24 小時制）", "Time (24-hour)"));
            time.GotKeyboardFocus += (s, e) => time.SelectAll();
            time.TextChanged += (s, e) => time.Tag = null;
            // Up and Down move the time to the next or previous multiple of five minutes. 12:03
            // goes up to 12:05 and down to 12:00; 12:05 goes down to 12:00. The modulo wraps
            // across midnight, so 23:55 up gives 00:00 and 00:00 down gives 23:55. An unreadable
            // time starts from the current hour.
            time.PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Up && e.Key != Key.Down) return;
                TimeSpan parsed;
                int minutes = Reminder.TryTime(time.Text, out parsed) ? (int)parsed.TotalMinutes : now.Hour * 60;
                minutes = e.Key == Key.Up ? (minutes / 5 + 1) * 5 : ((minutes + 4) / 5 - 1) * 5;
                time.Text = TimeSpan.FromMinutes((minutes % 1440 + 1440) % 1440).ToString("hh\\:mm");
                time.SelectAll();
                e.Handled = true;
            };
            var timeRow = new StackPanel { Orientation = Orientation.Horizontal };
            timeRow.Children.Add(time);
            var timeHint = T(L.T("24 小時制；方向鍵上下每次 5 分鐘", "24-hour time; up/down arrows step 5 minutes"), "t-caption", new Thickness(12, 0, 0, 0));
            timeHint.VerticalAlignment = VerticalAlignment.Center;
            timeRow.Children.Add(timeHint);

            var date = new TextBox { Style = Theme.Style("text-input"), Width = 132, TextAlignment = TextAlignment.Center, Text = r.date };
            AutomationProperties.SetName(date, L.T("日期（年-月-日）", "Date (year-month-day)"));
            date.GotKeyboardFocus += (s, e) => date.SelectAll();
            date.TextChanged += (s, e) => date.Tag = null;
            // Up and Down move the date by one day, starting from today when the text does not
            // parse as a date.
            date.PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Up && e.Key != Key.Down) return;
                DateTime picked;
                if (!Reminder.TryDate(date.Text, out picked)) picked = DateTime.Today;
                date.Text = picked.AddDays(e.Key == Key.Up ? 1 : -1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                date.SelectAll();
                e.Handled = true;
            };
            var dateRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            dateRow.Children.Add(date);
            var dateHint = T(L.T("方向鍵上下換一天", "Up/down arrows change the day"), "t-caption", new Thickness(12, 0, 0, 0));
            dateHint.VerticalAlignment = VerticalAlignment.Center;
            dateRow.Children.Add(dateHint);

            var dayRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            var chips = new List<CheckBox>();
            // Chips for days 1 to 7, checked from the reminder's days; their handlers add to or
            // remove from the local days set.
            for (int d = 1; d <= 7; d++)
            {
                int day = d;
                var chip = new CheckBox { Style = Theme.Style("chip"), Content = Reminder.DayNames[day - 1], IsChecked = days.Contains(day), Margin = new Thickness(0, 0, 6, 0) };
                AutomationProperties.SetName(chip, L.T("週", "") + Reminder.DayNames[day - 1]);
                chip.Checked += (s, e) => days.Add(day);
                chip.Unchecked += (s, e) => days.Remove(day);
                chips.Add(chip);
                dayRow.Children.Add(chip);
            }

            // Shows the day chips only for chosen days and the date row only for once; it runs
            // once after building and again on each repeat change.
            Action sync = () =>
            {
                dayRow.Visibility = rep == "days" ? Visibility.Visible : Visibility.Collapsed;
                dateRow.Visibility = rep == "once" ? Visibility.Visible : Visibility.Collapsed;
            };
            var segments = new StackPanel { Orientation = Orientation.Horizontal };
            var repeats = new[]
            {
                new[] { "daily", L.T("每天", "Every day") },
                new[] { "weekdays", L.T("平日", "Weekdays") },
                new[] { "days", L.T("自選星期", "Chosen days") },
                new[] { "once", L.T("單次", "Once") }
            };
            // Changing the repeat updates rep. Switching to chosen days with none picked ticks
            // today's weekday chip, whose handler adds it to days. Switching to once with an empty
            // date fills in today if the typed time is still ahead, otherwise tomorrow: 09:00
            // entered at 10:00 gives tomorrow's date.
            foreach (var o in repeats)
            {
                var value = o[0];
                var rb = new RadioButton { Style = Theme.Style("segment"), Content = o[1], GroupName = "reminder-repeat", IsChecked = rep == value };
                rb.Checked += (s, e) =>
                {
                    rep = value;
                    if (value == "days" && days.Count == 0) chips[Reminder.Weekday(DateTime.Today) - 1].IsChecked = true;
                    if (value == "once" && date.Text.Trim().Length == 0)
                    {
                        TimeSpan at;
                        bool today = Reminder.TryTime(time.Text, out at) && DateTime.Today + at > DateTime.Now;
                        date.Text = (today ? DateTime.Today : DateTime.Today.AddDays(1)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    }
                    sync();
                };
                segments.Children.Add(rb);
            }
            var repeatPill = new Border { Background = Theme.Brush("canvas"), BorderBrush = Theme.Brush("hairline"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9999), Padding = new Thickness(3), Child = segments, HorizontalAlignment = HorizontalAlignment.Left };
            var repeat = new StackPanel();
            repeat.Children.Add(repeatPill);
            repeat.Children.Add(dayRow);
            repeat.Children.Add(dateRow);
            sync();

            var error = ErrorText();
            var form = new Grid();
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
            form.ColumnDefinitions.Add(new ColumnDefinition());
            int row = 0;
            // Adds a caption and control pair as a new grid row; the first row gets smaller top
            // margins so the form starts flush.
            Action<string, FrameworkElement> add = (label, control) =>
            {
                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var caption = T(label, "t-body-sm", new Thickness(0, row == 0 ? 8 : 20, 0, 0), FontWeights.Medium);
                caption.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetRow(caption, row);
                form.Children.Add(caption);
                control.Margin = new Thickness(0, row == 0 ? 0 : 12, 0, 0);
                Grid.SetRow(control, row);
                Grid.SetColumn(control, 1);
                form.Children.Add(control);
                row++;
            };
            add(L.T("提醒內容", "Reminder text"), textPanel);
            add(L.T("時間", "Time"), timeRow);
            add(L.T("重複", "Repeat"), repeat);
            // The shared error line takes an extra row under the last control, in the control
            // column.
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(error, row);
            Grid.SetColumn(error, 1);
            error.Margin = new Thickness(0, 12, 0, 0);
            form.Children.Add(error);

            // Checks, in order, text, time, chosen days, date and whether a one-time moment has
            // passed; the first problem wins and marks its field's Tag. Only with no problem are
            // the values written into r: time in hh:mm form, days sorted, date only for once,
            // enabled set. r.Normalize returning false becomes a general error.
            Func<bool> validate = () =>
            {
                date.Tag = null;
                // All error marks are cleared first, so only the current problem's fields stay
                // marked.
                text.Tag = time.Tag = null;
                var body = text.Text.Trim();
                TimeSpan at;
                DateTime onDate;
                bool timeOk = Reminder.TryTime(time.Text, out at);
                bool dateOk = Reminder.TryDate(date.Text, out onDate);
                string problem = null;
                if (body.Length == 0)
                {
                    problem = L.T("請輸入要提醒的內容", "Enter the reminder text");
                    text.Tag = "error";
                }
                else if (!timeOk)
                {
                    problem = L.T("時間請用 24 小時制，例如 15:30", "Use 24-hour time, for example 15:30");
                    time.Tag = "error";
                }
                else if (rep == "days" && days.Count == 0)
                {
                    // An empty day choice has no text box to mark, so only the message shows.
                    problem = L.T("至少選一天", "Choose at least one day");
                }
                else if (rep == "once" && !dateOk)
                {
                    problem = L.T("日期請寫成 2026-11-03 這樣", "Write the date like 2026-11-03");
                    date.Tag = "error";
                }
                else if (rep == "once" && onDate.Date + at <= DateTime.Now)
                {
                    problem = L.T("這個時間已經過了，請改成之後的日期或時間", "That time has passed. Choose a later date or time");
                    date.Tag = time.Tag = "error";
                }
                if (problem == null)
                {
                    r.text = body;
                    r.time = at.ToString("hh\\:mm");
                    r.repeat = rep;
                    r.days = days.OrderBy(x => x).ToList();
                    r.date = rep == "once" ? onDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
                    r.enabled = true;
                    if (!r.Normalize()) problem = L.T("內容有問題，請再檢查一次", "Something is wrong with the text. Please check again");
                }
                error.Text = problem ?? "";
                error.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
                return problem == null;
            };

            // Dialog.Confirm receives validate and the text box along with the form; a false
            // return means cancel, and config is left unchanged.
            if (!Dialog.Confirm(this, existing == null ? L.T("新增提醒", "New reminder") : L.T("編輯提醒", "Edit reminder"),
                    L.T("到時間桌寵會出來說這句話。", "At the set time the pet comes out and says this."),
                    form, L.T("儲存", "Save"), L.T("取消", "Cancel"), false, validate, text)) return;
            var reminders = brain.Cfg.reminders;
            // An edited reminder replaces its config entry by id; a new one, or one deleted while
            // the form was open, is appended.
            int index = existing == null ? -1 : reminders.FindIndex(x => x.id == existing.id);
            if (index >= 0) reminders[index] = r;
            else reminders.Add(r);
            // Tells brain about the change, writes config and redraws the list.
            brain.ReminderEdited(r);
            brain.Store.SaveConfig();
            Saved();
            FillReminders();
        }

        // ---- Google 月曆 --------------------------------------------------------

        FrameworkElement BuildCalendar()
        {
            // Calendar page: a status pill with a sync button, the three linking steps, the
            // calendar picker, options, and the link file with unlink. RefreshCalendar decides
            // which parts are visible.
            calDot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            calBadge = T("", "t-caption");
            calBadge.Foreground = Theme.Brush("ink-muted");
            var status = new StackPanel { Orientation = Orientation.Horizontal };
            status.Children.Add(calDot);
            status.Children.Add(calBadge);
            var pill = new Border { Background = Theme.Brush("surface-2"), CornerRadius = new CornerRadius(9999),
                Padding = new Thickness(8, 2, 8, 2), Child = status, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            // Sync now calls brain.Calendar.SyncNow; RefreshCalendar disables the button while a
            // sync is running.
            calSync = Btn(L.T("立即同步", "Sync now"), "button-secondary", () => brain.Calendar.SyncNow());
            var statusRow = new StackPanel { Orientation = Orientation.Horizontal };
            statusRow.Children.Add(pill);
            statusRow.Children.Add(calSync);
            calDetail = T("", "t-caption", new Thickness(0, 6, 0, 0));
            var statusPanel = new StackPanel();
            statusPanel.Children.Add(Row(L.T("連動狀態", "Status"), null, statusRow));
            statusPanel.Children.Add(calDetail);

            // Copy code runs CopyScript, which creates the key the first time.
            var copy = Btn(L.T("複製程式碼", "Copy code"), "button-primary", CopyScript);
            var open = Btn(L.T("開啟 Apps Script", "Open Apps Script"), "button-secondary", () => OpenUrl("https://script.new"));
            calUrl = new TextBox { Style = Theme.Style("text-input") };
            AutomationProperties.SetName(calUrl, L.T("Apps Script 網頁應用程式網址", "Apps Script web app URL"));
            // Typing clears the error mark and hides the URL message.
            calUrl.TextChanged += (s, e) => { calUrl.Tag = null; calUrlError.Visibility = Visibility.Collapsed; };
            // Enter in the URL box links, the same as the Link button.
            calUrl.PreviewKeyDown += (s, e) => { if (e.Key == Key.Return) { LinkUrl(); e.Handled = true; } };
            var link = Btn(L.T("連結", "Link"), "button-primary", LinkUrl);
            link.Margin = new Thickness(8, 0, 0, 0);
            var urlRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            urlRow.ColumnDefinitions.Add(new ColumnDefinition());
            urlRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            urlRow.Children.Add(calUrl);
            Grid.SetColumn(link, 1);
            urlRow.Children.Add(link);
            calUrlError = ErrorText();
            var step3 = new StackPanel();
            // Row with no control, serving as the heading for the URL field and error below it.
            step3.Children.Add(Row(L.T("3. 貼上網頁應用程式網址", "3. Paste the web app URL"), L.T("部署完成畫面上的網址，結尾是 /exec。", "The URL on the deployment screen, ending in /exec."), null));
            step3.Children.Add(urlRow);
            step3.Children.Add(calUrlError);
            // The steps stay visible until the first successful sync.
            calSteps = new StackPanel();
            calSteps.Children.Add(Label(L.T("連結步驟（大約 3 分鐘）", "How to link (about 3 minutes)")));
            calSteps.Children.Add(Group(
                Row(L.T("1. 複製 Apps Script 程式碼", "1. Copy the Apps Script code"),
                    L.T("程式碼裡有這組連結專用的金鑰；複製時不會進剪貼簿歷程記錄。", "The code contains a key just for this link. It is kept out of clipboard history."), copy),
                Row(L.T("2. 貼到 Apps Script 並部署", "2. Paste into Apps Script and deploy"),
                    L.T("用要讀行事曆的 Google 帳號開新專案、整段貼上、儲存 → 部署 → 新增部署作業 → 網頁應用程式（執行身分：我；誰可以存取：所有人）→ 授權。程式碼最上面也寫了步驟。",
                        "Open a new project with the Google account whose calendar you want, paste the whole code, save → Deploy → New deployment → Web app (Execute as: Me; Who has access: Anyone) → authorize. The steps are also at the top of the code."), open),
                step3));

            // Rows are drawn by FillCalendarPicker; the picker shows only once a linked sync has
            // listed calendars.
            calPickerList = new StackPanel();
            calPicker = new StackPanel();
            calPicker.Children.Add(Label(L.T("要讀的行事曆", "Calendars to read")));
            calPicker.Children.Add(T(L.T("勾選的行事曆才會用來判斷開會、跳出活動提醒。同事分享給你看的行事曆、節日通常不用勾。",
                "Only ticked calendars are used for meetings and event reminders. Calendars shared by colleagues and holiday calendars usually don't need ticking."), "t-body-sm-subtle"));
            calPicker.Children.Add(new Border { Background = Theme.Brush("surface-1"), BorderBrush = Theme.Brush("hairline"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Child = calPickerList, Margin = new Thickness(0, 16, 0, 0) });

            // These options live in the link file, not in Cfg, so each setter goes through
            // UpdateLink. Minutes ahead accepts 0–120, where 0 means at the start of the event.
            var ahead = ErrorText();
            var options = Group(
                Row(L.T("開會時暫停伸展、喝水提醒", "Pause stretch and water reminders in meetings"),
                    L.T("行事曆上有忙碌的活動時先不叫你，結束後再提醒。全天活動、標成「有空」、你回覆不參加的不算。",
                        "While a busy event is on your calendar it leaves you alone and reminds you afterwards. All-day events, events marked Free, and ones you declined don't count."),
                    Toggle(() => brain.Calendar.Link.pauseDuringEvents, v => UpdateLink(l => l.pauseDuringEvents = v), L.T("開會時暫停伸展、喝水提醒", "Pause stretch and water reminders in meetings"))),
                Row(L.T("活動開始前跳出提醒", "Remind before events"),
                    L.T("桌寵會說活動名稱、時間和地點；不受暫停提醒、安靜時段影響。", "The pet says the event's name, time and place. Not affected by Pause or quiet hours."),
                    Toggle(() => brain.Calendar.Link.remind, v => UpdateLink(l => l.remind = v), L.T("活動開始前跳出提醒", "Remind before events"))),
                Row(L.T("提前幾分鐘", "Minutes ahead"), L.T("0 = 活動開始的時候。", "0 = when the event starts."),
                    Number(() => brain.Calendar.Link.remindMinutes, v => UpdateLink(l => l.remindMinutes = v), 0, () => 120, L.T("分鐘", "min"), ahead,
                        L.T("活動提醒提前幾分鐘", "Minutes ahead for event reminders")), ahead));

            // Opens Explorer on the link file, or on its folder if the file doesn't exist yet.
            var folder = Btn(L.T("開啟資料夾", "Open folder"), "button-secondary", () => OpenFolder(GoogleCalendar.LinkFile));
            // Unlink asks first and then clears URL, key and calendar choice.
            calUnlink = Btn(L.T("解除連結…", "Unlink…"), "button-danger", Unlink);
            var file = Group(
                Row(L.T("連動設定檔", "Link settings file"), GoogleCalendar.LinkFile, folder),
                Row(L.T("解除連結", "Unlink"),
                    L.T("清掉網址和金鑰；有同步這個資料夾的電腦都會一起解除。Apps Script 專案不會被刪。", "Clears the URL and key; every computer syncing this folder is unlinked too. The Apps Script project is not deleted."), calUnlink));

            return Section(L.T("Google 月曆", "Google Calendar"),
                L.T("讀取你的 Google 月曆（只讀不寫）：開會時先不叫你伸展、喝水；活動快開始時，桌寵會跳出來提醒你。",
                    "Reads your Google Calendar (read-only): no stretch or water reminders during meetings, and the pet pops up when an event is about to start."),
                Group(statusPanel),
                calSteps,
                calPicker,
                Label(L.T("怎麼用", "Options")),
                options,
                Label(L.T("連動設定檔", "Link settings file")),
                file,
                T(L.T("這個檔案放在專案資料夾；資料夾用 Dropbox 之類的雲端硬碟同步的話，每台電腦會共用同一份連結。裡面有金鑰，已排除在 git 之外，不會傳到 GitHub。",
                      "This file lives in the project folder. If the folder is synced by a cloud drive such as Dropbox, every computer shares the same link. It contains the key, is excluded from git and is never pushed to GitHub."),
                  "t-caption", new Thickness(0, 12, 0, 0)));
        }

        /// <summary>
        /// Public entry point that redraws the calendar page.
        /// </summary>
        public void CalendarChanged() { RefreshCalendar(); }

        /// <summary>
        /// Redraws status, detail and visibility from brain.Calendar. There are four states: not
        /// linked; linked with a sync error; linked but never synced; synced. "Synced" means a link
        /// exists and LastSync is later than DateTime.MinValue.
        /// </summary>
        void RefreshCalendar()
        {
            // Returns until BuildCalendar has created the controls.
            if (calBadge == null) return;
            var cal = brain.Calendar;
            var now = DateTime.Now;
            bool linked = cal.Link.Linked;
            bool synced = linked && cal.LastSync > DateTime.MinValue;
            string state, detail;
            string color = "ink-subtle";
            bool bad = false;
            if (!linked)
            {
                state = L.T("未連結", "Not linked");
                // A link error wins; otherwise a stored key means step 1 is done and the user is
                // told to paste the URL.
                detail = cal.LinkError ?? (string.IsNullOrEmpty(cal.Link.token)
                    ? L.T("照下面三個步驟連結，大約 3 分鐘。", "Follow the three steps below; it takes about 3 minutes.")
                    : L.T("程式碼複製過了；部署好之後把網址貼在第 3 步。", "Code copied. After deploying, paste the URL in step 3."));
                bad = cal.LinkError != null;
            }
            else if (cal.SyncError != null)
            {
                state = L.T("連不上", "Can't connect");
                color = "semantic-danger";
                bad = true;
                // The last successful sync time is appended only if one has happened.
                detail = cal.SyncError + (synced ? L.T("（上次成功是 ", " (last success ") + cal.LastSync.ToString("HH:mm") + L.T("）", ")") : "");
            }
            else if (!synced)
            {
                state = L.T("同步中…", "Syncing…");
                detail = L.T("正在讀取行事曆…", "Reading calendars…");
            }
            else
            {
                state = L.T("已連結", "Linked");
                color = "semantic-success";
                // An empty calendar choice is counted as one, matching SelectedCalendars, which
                // then falls back to the primary calendar.
                int count = cal.Link.calendars.Count > 0 ? cal.Link.calendars.Count : 1;
                var next = cal.NextEvent(now);
                detail = L.T("上次同步 ", "Last sync ") + cal.LastSync.ToString("HH:mm") + L.T(" · 讀取 ", " · ") + count + L.T(" 個行事曆\n", " calendars\n")
                    + (next == null
                        ? L.T("接下來 36 小時沒有活動", "No events in the next 36 hours")
                        : L.T("接下來：", "Next: ")
                          + (next.Start.Date == now.Date ? L.T("今天 ", "today ") : next.Start.Date == now.Date.AddDays(1) ? L.T("明天 ", "tomorrow ") : next.Start.ToString("M/d "))
                          + next.Start.ToString("HH:mm") + L.T("\u3000", "  ")
                          + (string.IsNullOrEmpty(next.Title) ? L.T("（沒有標題）", "(no title)") : next.Title));
                // An ongoing busy event adds a line with its title and end time.
                var busy = cal.BusyNow(now);
                if (busy != null)
                    detail += L.T("\n現在在開會：", "\nIn a meeting now: ") + busy.Title + L.T("（到 ", " (until ") + busy.End.ToString("HH:mm") + L.T("）", ")");
            }
            calBadge.Text = state;
            calDot.Background = Theme.Brush(color);
            calDetail.Text = detail;
            // ClearValue returns the detail text to its style's color after an error made it red.
            if (bad) calDetail.Foreground = Theme.Brush("semantic-danger");
            else calDetail.ClearValue(TextBlock.ForegroundProperty);
            // The sync button shows only when linked and is disabled during a sync; the steps hide
            // once synced; the picker needs both a link and a fetched calendar list.
            calSync.Visibility = linked ? Visibility.Visible : Visibility.Collapsed;
            calSync.IsEnabled = !cal.Syncing;
            calSync.Content = cal.Syncing ? L.T("同步中…", "Syncing…") : L.T("立即同步", "Sync now");
            calSteps.Visibility = synced ? Visibility.Collapsed : Visibility.Visible;
            calPicker.Visibility = linked && cal.Calendars.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Unlink stays enabled while either a URL or a key remains, so a half-finished link
            // can still be cleared.
            calUnlink.IsEnabled = cal.Link.url.Length > 0 || cal.Link.token.Length > 0;
            // The stored URL is copied into the box only when the box is empty, so text being
            // typed is not overwritten.
            if (calUrl.Text.Trim().Length == 0 && cal.Link.url.Length > 0) calUrl.Text = cal.Link.url;
            FillCalendarPicker();
        }

        /// <summary>
        /// Redraws the checkbox list only when calendar ids, names or the selection have changed
        /// since the last draw. Primary calendars come first, since true sorts after false and the
        /// order is descending.
        /// </summary>
        void FillCalendarPicker()
        {
            var cal = brain.Calendar;
            var selected = SelectedCalendars();
            string sig = string.Join("|", cal.Calendars.Select(c => c.Id + "=" + c.Name)) + "#" + string.Join("|", selected);
            if (sig == calPickerSig) return;
            calPickerSig = sig;
            calPickerList.Children.Clear();
            int i = 0;
            foreach (var info in cal.Calendars.OrderByDescending(c => c.Primary))
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
                // Falls back to the id when a calendar has no name; a separate id caption appears
                // only when a name exists and differs from it.
                text.Children.Add(T((info.Name.Length > 0 ? info.Name : info.Id) + (info.Primary ? L.T("（主要）", " (primary)") : ""), "t-body-sm", null, FontWeights.Medium));
                if (info.Name != info.Id && info.Name.Length > 0) text.Children.Add(T(info.Id, "t-caption", new Thickness(0, 2, 0, 0)));
                grid.Children.Add(text);
                var cb = new CheckBox { Style = Theme.Style("check"), IsChecked = selected.Contains(info.Id) };
                AutomationProperties.SetName(cb, L.T("讀取行事曆 ", "Read calendar ") + info.Name);
                RoutedEventHandler h = (s, e) => ToggleCalendar(info.Id, cb);
                cb.Checked += h; cb.Unchecked += h;
                Grid.SetColumn(cb, 1);
                grid.Children.Add(cb);
                calPickerList.Children.Add(new Border { Child = grid, Padding = new Thickness(16, 12, 16, 12),
                    BorderBrush = Theme.Brush("hairline"), BorderThickness = new Thickness(0, i++ == 0 ? 0 : 1, 0, 0) });
            }
        }

        /// <summary>
        /// With no explicit choice in the link, every calendar marked primary counts as selected.
        /// </summary>
        List<string> SelectedCalendars()
        {
            var cal = brain.Calendar;
            if (cal.Link.calendars.Count <= 0) return cal.Calendars.Where(c => c.Primary).Select(c => c.Id).ToList();
            return cal.Link.calendars.ToList();
        }

        /// <summary>
        /// Adds or removes one calendar from the effective selection and saves it. Unticking the
        /// last one is reverted under loading with an explanation. The first change with no stored
        /// choice starts from the primaries, so ticking another saves both ids explicitly.
        /// </summary>
        void ToggleCalendar(string id, CheckBox cb)
        {
            if (loading) return;
            var ids = SelectedCalendars();
            if (cb.IsChecked == true) { if (!ids.Contains(id)) ids.Add(id); }
            else
            {
                ids.Remove(id);
                if (ids.Count == 0)
                {
                    loading = true; cb.IsChecked = true; loading = false;
                    Dialog.Info(this, L.T("至少要留一個行事曆", "Keep at least one calendar"),
                        L.T("全部取消就沒有行事曆可以讀了；不想用的話，到下面按「解除連結」。", "With none ticked there is nothing to read. To stop using it, press “Unlink” below."));
                    return;
                }
            }
            // A successful save also starts a sync so the new selection takes effect.
            if (UpdateLink(l => l.calendars = ids)) { Saved(); brain.Calendar.SyncNow(); }
        }

        /// <summary>
        /// Applies a change to a copy of the link and saves it through brain.Calendar.Set. On
        /// failure it shows the problem with the file path, then redraws so the controls show the
        /// stored values again; the return value tells the caller whether to continue.
        /// </summary>
        bool UpdateLink(Action<CalendarLink> change)
        {
            var link = brain.Calendar.Link.Copy();
            change(link);
            string problem;
            if (brain.Calendar.Set(link, out problem)) return true;
            Dialog.Info(this, L.T("存不了連動設定檔", "Can't save the link settings file"), problem + "\n" + GoogleCalendar.LinkFile);
            // The picker's selection is unchanged, so its signature is cleared to force the redraw.
            calPickerSig = null;
            RefreshCalendar();
            return false;
        }

        /// <summary>
        /// Copies the Apps Script code with this link's key to the clipboard. With no key yet, a
        /// new one is saved first through UpdateLink, so the copied code always matches the saved
        /// key; a failed save stops the copy.
        /// </summary>
        void CopyScript()
        {
            string token = brain.Calendar.Link.token;
            if (string.IsNullOrEmpty(token))
            {
                string fresh = GoogleCalendar.NewToken();
                if (!UpdateLink(l => l.token = fresh)) return;
                token = fresh;
            }
            string script;
            try { script = GoogleCalendar.Script(token); }
            catch (Exception x) { Dialog.Info(this, L.T("拿不到程式碼", "Can't get the code"), x.Message); return; }
            if (!CopyPrivate(script))
            {
                Dialog.Info(this, L.T("複製失敗", "Copy failed"), L.T("剪貼簿正被別的程式占用，請再按一次。", "Another program is using the clipboard. Please press again."));
                return;
            }
            // Saved starts the timer; the note is then replaced with a copied message, which the
            // timer still restores. RefreshCalendar switches the detail to the paste-the-URL hint
            // now that a key exists.
            Saved();
            savedNote.Text = L.T("程式碼已複製", "Code copied");
            RefreshCalendar();
        }

        // 含金鑰的文字不進剪貼簿歷程、也不上傳雲端剪貼簿；剪貼簿被占用時重試幾次。
        static bool CopyPrivate(string text)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    var data = new DataObject();
                    data.SetText(text, TextDataFormat.UnicodeText);
                    data.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
                    data.SetData("CanUploadToCloudClipboard", new MemoryStream(BitConverter.GetBytes(0)));
                    Clipboard.SetDataObject(data, true);
                    return true;
                }
                catch (ExternalException) { Thread.Sleep(80); }
            }
            return false;
        }

        /// <summary>
        /// Checks the pasted URL: not empty, accepted by GoogleCalendar.ValidUrl, and a key already
        /// saved. The first problem marks the box and shows its message. The same URL as before
        /// just resyncs; a new one is saved and then synced.
        /// </summary>
        void LinkUrl()
        {
            string url = calUrl.Text.Trim();
            string problem = null;
            if (url.Length == 0)
                problem = L.T("請貼上部署後拿到的網址", "Paste the URL you got after deploying");
            else if (!GoogleCalendar.ValidUrl(url))
                problem = L.T("這不是 Apps Script 網頁應用程式的網址：要像 https://script.google.com/macros/s/…/exec", "This is not an Apps Script web app URL. It should look like https://script.google.com/macros/s/…/exec");
            else if (string.IsNullOrEmpty(brain.Calendar.Link.token))
                problem = L.T("請先在第 1 步複製程式碼（裡面有金鑰），部署好再貼網址", "Copy the code in step 1 first (it contains the key), deploy, then paste the URL");
            if (problem != null)
            {
                calUrl.Tag = "error";
                calUrlError.Text = problem;
                calUrlError.Visibility = Visibility.Visible;
                return;
            }
            if (url == brain.Calendar.Link.url) { brain.Calendar.SyncNow(); return; }
            if (UpdateLink(l => l.url = url)) { Saved(); brain.Calendar.SyncNow(); }
        }

        /// <summary>
        /// After a danger-styled confirm, clears URL, key and calendar choice in the link file; the
        /// URL box is emptied only if the save succeeded.
        /// </summary>
        void Unlink()
        {
            if (!Dialog.Confirm(this, L.T("解除 Google 月曆連結？", "Unlink Google Calendar?"),
                    L.T("會清掉連動設定檔裡的網址和金鑰；有同步這個資料夾的其他電腦也會一起解除。Apps Script 專案不會被刪，不用的話可以到 script.google.com 刪除。",
                        "Clears the URL and key from the link settings file; other computers syncing this folder are unlinked too. The Apps Script project is not deleted; you can delete it at script.google.com if you no longer need it."),
                    null, L.T("解除連結", "Unlink"), L.T("取消", "Cancel"), true)) return;
            if (UpdateLink(l => { l.url = ""; l.token = ""; l.calendars = new List<string>(); }))
            {
                calUrl.Text = "";
                Saved();
            }
        }

        /// <summary>
        /// Opens Explorer with the file selected when it exists, otherwise its folder; the file
        /// path is quoted after /select so spaces survive.
        /// </summary>
        void OpenFolder(string file)
        {
            try
            {
                if (File.Exists(file)) Process.Start("explorer.exe", "/select,\"" + file + "\"");
                else Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(file) + "\"");
            }
            catch (Exception x) { Dialog.Info(this, L.T("打不開資料夾", "Can't open the folder"), x.Message); }
        }

        // ---- 勿擾 ---------------------------------------------------------------

        FrameworkElement BuildQuiet()
        {
            // Quiet hours page. Both time boxes share one error line: it shows the latest failing
            // commit's message, and any valid commit hides it.
            var err = ErrorText();
            var start = TimeBox(() => brain.Cfg.quietStart, v => { brain.Cfg.quietStart = v; Save(); }, err, L.T("安靜時段開始", "Quiet hours start"));
            var end = TimeBox(() => brain.Cfg.quietEnd, v => { brain.Cfg.quietEnd = v; Save(); }, err, L.T("安靜時段結束", "Quiet hours end"));
            var range = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            range.Children.Add(start);
            var to = T(L.T("到", "to"), "t-body-sm-subtle", new Thickness(12, 0, 12, 0));
            range.Children.Add(to);
            to.VerticalAlignment = VerticalAlignment.Center;
            range.Children.Add(end);
            var quiet = new StackPanel();
            quiet.Children.Add(Row(L.T("安靜時段", "Quiet hours"), L.T("這段時間不提醒，桌寵照樣在。", "No reminders during these hours; the pet stays."),
                Toggle(() => brain.Cfg.quietHours, v => { brain.Cfg.quietHours = v; Save(); }, L.T("安靜時段", "Quiet hours"))));
            quiet.Children.Add(range);
            quiet.Children.Add(err);
            return Section(L.T("勿擾", "Do not disturb"), L.T("什麼時候先不要打擾你。", "When to leave you alone."),
                Group(
                    Row(L.T("通話中不打擾", "Quiet during calls"), L.T("有程式在用麥克風或鏡頭時，先不提醒。", "No reminders while an app is using the microphone or camera."),
                        Toggle(() => brain.Cfg.holdDuringCalls, v => { brain.Cfg.holdDuringCalls = v; Save(); }, L.T("通話中不打擾", "Quiet during calls"))),
                    Row(L.T("全螢幕時躲起來", "Hide in full screen"), L.T("看影片、簡報或玩遊戲時，桌寵和提醒都先收起來。", "The pet and reminders stay away during videos, presentations and games."),
                        Toggle(() => brain.Cfg.hideInFullscreen, v => { brain.Cfg.hideInFullscreen = v; Save(); }, L.T("全螢幕時躲起來", "Hide in full screen"))),
                    quiet),
                T(L.T("開會時不打擾：在「Google 月曆」設定。這一頁和暫停提醒只管伸展、喝水；自訂提醒和行事曆提醒照常出現。",
                      "Quiet during meetings is set under Google Calendar. This page and Pause only affect stretch and water reminders; custom and calendar reminders still appear."),
                  "t-caption", new Thickness(0, 12, 0, 0)));
        }

        /// <summary>
        /// Time text box bound to a getter and setter. Commit swaps a full-width colon for an ASCII
        /// one, accepts h:mm or hh:mm below 24 hours, writes back the zero-padded form and calls
        /// set only when the value changed. Example: "7：30" becomes 07:30. Anything else marks the
        /// box and shows the 24-hour hint.
        /// </summary>
        TextBox TimeBox(Func<string> get, Action<string> set, TextBlock error, string name)
        {
            var box = new TextBox { Style = Theme.Style("text-input"), Width = 80, TextAlignment = TextAlignment.Center };
            AutomationProperties.SetName(box, name);
            // The refresher shows the stored text as it is and clears any error from a previous
            // edit.
            refreshers.Add(() => { box.Text = get(); box.Tag = null; error.Visibility = Visibility.Collapsed; });
            Action commit = () =>
            {
                TimeSpan t;
                string text = box.Text.Trim().Replace("：", ":");
                if (TimeSpan.TryParseExact(text, new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out t) && t < TimeSpan.FromHours(24))
                {
                    string v = t.ToString("hh\\:mm");
                    box.Text = v;
                    box.Tag = null; error.Visibility = Visibility.Collapsed;
                    if (v != get()) set(v);
                }
                else
                {
                    box.Tag = "error";
                    error.Text = L.T("時間請用 24 小時制，例如 22:00", "Use 24-hour time, for example 22:00");
                    error.Visibility = Visibility.Visible;
                }
            };
            box.LostKeyboardFocus += (s, e) => commit();
            box.GotKeyboardFocus += (s, e) => box.SelectAll();
            // Enter commits without moving focus; leaving the box commits too.
            box.PreviewKeyDown += (s, e) => { if (e.Key == Key.Return) { commit(); e.Handled = true; } };
            return box;
        }

        // ---- Claude Code 連動 ---------------------------------------------------

        FrameworkElement BuildClaude()
        {
            // Hook page: status with one action button, an enable switch, a long-task threshold of
            // 3–600 seconds, a minimum sitting time from 0 up to the current reminder interval,
            // and a port of 1024–65535 whose setter is ChangePort.
            var delayError = ErrorText();
            var earlyError = ErrorText();
            var portError = ErrorText();
            claudeDot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            claudeBadge = T("", "t-caption");
            claudeBadge.Foreground = Theme.Brush("ink-muted");
            var status = new StackPanel { Orientation = Orientation.Horizontal };
            status.Children.Add(claudeDot);
            status.Children.Add(claudeBadge);
            var pill = new Border { Background = Theme.Brush("surface-2"), CornerRadius = new CornerRadius(9999),
                Padding = new Thickness(8, 2, 8, 2), Child = status, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            // The button starts empty; RefreshClaude sets its text and style for the current
            // state.
            claudeButton = Btn("", "button-primary", ClaudeButtonClicked);
            var statusRow = new StackPanel { Orientation = Orientation.Horizontal };
            statusRow.Children.Add(pill);
            statusRow.Children.Add(claudeButton);
            claudeNotes = T("", "t-caption", new Thickness(0, 4, 0, 0));
            claudeNotes.Foreground = Theme.Brush("semantic-danger");
            var statusPanel = new StackPanel();
            // The row description shows the settings file path that the hooks are written to.
            statusPanel.Children.Add(Row(L.T("連動狀態", "Status"), ClaudeHooks.SettingsPath, statusRow));
            statusPanel.Children.Add(claudeNotes);
            return Section("Claude Code",
                L.T("Claude Code 跑長任務的時候，讓桌寵提早叫你起來動一動。CLI、VS Code、Cursor 和 Claude 桌面版的 Code 分頁都適用。",
                    "When Claude Code runs a long task, the pet calls you early for a stretch. Works with the CLI, VS Code, Cursor and the Code tab of the Claude desktop app."),
                Group(
                    statusPanel,
                    Row(L.T("啟用連動", "Enable"), L.T("關掉的話，就算已經連結也不會提早叫。", "When off, it never calls early, even if linked."),
                        Toggle(() => brain.Cfg.claudeHook, v => { brain.Cfg.claudeHook = v; Save(); }, L.T("啟用 Claude Code 連動", "Enable Claude Code link"))),
                    Row(L.T("Claude 忙多久才算長任務", "Claude busy this long counts as a long task"), L.T("短的問題不會打擾你。", "Short questions won't disturb you."),
                        Number(() => brain.Cfg.claudeDelaySeconds, v => { brain.Cfg.claudeDelaySeconds = v; Save(); }, 3, () => 600, L.T("秒", "sec"), delayError,
                            L.T("長任務門檻（秒）", "Long task threshold (seconds)")), delayError),
                    Row(L.T("至少坐了多久才提早叫", "Call early only after sitting this long"), L.T("剛做完一組就不會又被叫起來。", "So you are not called again right after a set."),
                        Number(() => brain.Cfg.claudeEarlyMinutes, v => { brain.Cfg.claudeEarlyMinutes = v; Save(); }, 0, () => brain.Cfg.intervalMinutes, L.T("分鐘", "min"), earlyError,
                            L.T("提早叫的最短坐姿時間（分鐘）", "Minimum sitting time for an early call (minutes)")), earlyError),
                    Row(L.T("本機連接埠", "Local port"), L.T("只聽本機 127.0.0.1，不連外網。和別的程式衝突時再換。", "Listens on 127.0.0.1 only, nothing external. Change it only if another program uses it."),
                        Number(() => brain.Cfg.claudePort, ChangePort, 1024, () => 65535, "", portError, L.T("本機連接埠", "Local port")), portError)),
                T(L.T("連結時會先顯示要改的內容、確認後才寫入，原本的 settings.json 會備份在同一個資料夾。有用同步腳本管理 .claude 設定的話，記得也同步這次的變更。",
                      "Linking shows the changes first and writes only after you confirm; the original settings.json is backed up in the same folder. If you manage .claude settings with a sync script, remember to sync this change too."),
                  "t-caption", new Thickness(0, 12, 0, 0)));
        }

        /// <summary>
        /// Reads the hook status for the configured port and maps it to badge, dot color and
        /// button. linked offers removal; partial offers repair; error offers a recheck and puts
        /// its problem first among the notes; any other state offers linking. A port error from
        /// brain goes above the other notes, and the notes line is hidden when empty.
        /// </summary>
        void RefreshClaude()
        {
            if (claudeBadge == null) return;
            string problem;
            List<string> notes;
            claudeState = ClaudeHooks.Status(brain.Cfg.claudePort, out problem, out notes);
            if (brain.HookError != null) notes.Insert(0, brain.HookError + L.T("，請換一個連接埠。", ". Please choose another port."));
            if (claudeState == "linked")
            {
                claudeBadge.Text = L.T("已連結", "Linked");
                claudeDot.Background = Theme.Brush("semantic-success");
                claudeButton.Content = L.T("移除連結…", "Remove link…");
                claudeButton.Style = Theme.Style("button-danger");
            }
            else if (claudeState == "partial")
            {
                claudeBadge.Text = L.T("只連了一部分", "Partly linked");
                claudeDot.Background = Theme.Brush("semantic-danger");
                claudeButton.Content = L.T("修好連結…", "Repair link…");
                claudeButton.Style = Theme.Style("button-primary");
            }
            else if (claudeState == "error")
            {
                claudeBadge.Text = L.T("讀不到設定檔", "Can't read settings");
                claudeDot.Background = Theme.Brush("semantic-danger");
                claudeButton.Content = L.T("重新檢查", "Check again");
                claudeButton.Style = Theme.Style("button-secondary");
                notes.Insert(0, problem);
            }
            else
            {
                claudeBadge.Text = L.T("未連結", "Not linked");
                claudeDot.Background = Theme.Brush("ink-subtle");
                claudeButton.Content = L.T("連結 Claude Code…", "Link Claude Code…");
                claudeButton.Style = Theme.Style("button-primary");
            }
            claudeNotes.Text = string.Join("\n", notes);
            claudeNotes.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Acts on the last status read. Error only rechecks. Linked removes this port's hooks and
        /// adds none. Any other state passes the current port both as the one to remove and the one
        /// to add.
        /// </summary>
        void ClaudeButtonClicked()
        {
            int port = brain.Cfg.claudePort;
            if (claudeState == "error") { RefreshClaude(); return; }
            if (claudeState == "linked")
            {
                ConfirmHooks(port, 0, L.T("移除 Claude Code 連結", "Remove Claude Code link"),
                    L.T("會從 Claude Code 的使用者設定移除桌寵的 hook，其他設定都不動。", "Removes the pet's hooks from Claude Code's user settings. Nothing else is touched. "),
                    L.T("移除", "Remove"), true);
                return;
            }
            ConfirmHooks(port, port, L.T("連結 Claude Code", "Link Claude Code"),
                L.T("會在 Claude Code 的使用者設定加入三個 http hook：送出提示詞、回應結束、回應出錯時通知桌寵。",
                    "Adds three http hooks to Claude Code's user settings, notifying the pet when a prompt is sent, a response ends, or a response fails. "),
                L.T("寫入設定", "Write settings"), false);
        }

        /// <summary>
        /// Saves the new port first. If hooks for the old port are found, it offers to rewrite them
        /// from the old port to the new one; the status is refreshed either way.
        /// </summary>
        void ChangePort(int v)
        {
            int old = brain.Cfg.claudePort;
            brain.Cfg.claudePort = v;
            Save();
            string problem;
            List<string> notes;
            if (old != v && ClaudeHooks.Status(old, out problem, out notes) != "none")
                ConfirmHooks(old, v, L.T("一起更新 Claude Code 的設定？", "Update Claude Code's settings too?"),
                    L.T("連接埠改了，Claude Code 的 hook 也要換成新的連接埠才會通。", "The port changed, so Claude Code's hooks need the new port to work. "),
                    L.T("更新設定", "Update settings"), false);
            RefreshClaude();
        }

        /// <summary>
        /// ClaudeHooks.Plan produces the file text before and after the change; a planning failure
        /// is shown and the status refreshed. A null before is diffed as empty text. If every diff
        /// line is marked unchanged, nothing is written. Otherwise the diff is shown for
        /// confirmation, and Apply writes it; a null backup path gives a note without the backup
        /// mention, and a write failure shows its problem.
        /// </summary>
        void ConfirmHooks(int removePort, int addPort, string title, string message, string ok, bool danger)
        {
            string before, after, problem;
            if (!ClaudeHooks.Plan(removePort, addPort, out before, out after, out problem))
            {
                Dialog.Info(this, L.T("沒辦法修改 settings.json", "Can't change settings.json"), problem);
                RefreshClaude();
                return;
            }
            var diff = ClaudeHooks.Diff(before ?? "", after);
            if (diff.All(d => d.Key == ' ')) { RefreshClaude(); return; }
            if (!Dialog.Confirm(this, title, message + L.T("原本的設定會先備份。", "The original settings are backed up first."),
                    Dialog.DiffView(diff, ClaudeHooks.SettingsPath), ok, L.T("取消", "Cancel"), danger)) return;
            string backup;
            if (ClaudeHooks.Apply(before, after, out backup, out problem))
            {
                RefreshClaude();
                Saved();
                savedNote.Text = backup == null ? L.T("已寫入 Claude Code 設定", "Written to Claude Code settings") : L.T("已寫入，舊設定備份好了", "Written; old settings backed up");
                return;
            }
            Dialog.Info(this, L.T("寫入失敗", "Write failed"), problem);
        }
    }
}
