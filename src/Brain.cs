/*
 * Runs a desktop pet's break cycle. A two-second dispatcher timer adds up sitting time and time
 * since the last drink, and when a threshold or a long Claude Code session is reached and nothing
 * blocks it, the pet asks for a stretch or a drink. The single Phase field is the state machine
 * that every handler checks before acting, and each handler returns to Idle when it finishes.
 * Custom reminders and calendar events queue up as Say messages and are shown ahead of break
 * prompts. Start must follow construction, because the windows and tray exist only from then;
 * outcomes are logged through Store and counters persist in Store.State.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NoodlePet
{
    /// <summary>
    /// State changes run on the dispatcher thread: the loop is a DispatcherTimer, and the display
    /// and hook callbacks are posted there with BeginInvoke.
    /// </summary>
    public class Brain
    {
        public readonly Store Store;
        /// <summary>
        /// Exercise catalogue, loaded once in the constructor from a resource chosen by language;
        /// Enabled filters it, and explicit ids are looked up in it.
        /// </summary>
        public readonly List<Exercise> All;
        /// <summary>
        /// Current step of the state machine; most public handlers return at once unless it holds
        /// the phase they expect.
        /// </summary>
        public Phase Phase = Phase.Idle;
        /// <summary>
        /// Exercise of the current or latest nudge; completing or skipping a stretch releases its
        /// sprite by this id.
        /// </summary>
        public Exercise Current;
        /// <summary>
        /// Seconds sat since the last break. It is reset when the user is away or after a completed
        /// stretch, and Later sets it just under the threshold so the next nudge comes after the
        /// snooze.
        /// </summary>
        public double ActiveSeconds;
        /// <summary>
        /// Seconds since the last drink; it stops counting while a water prompt is open.
        /// </summary>
        public double WaterSeconds;
        public readonly GoogleCalendar Calendar = new GoogleCalendar();
        /// <summary>
        /// Cached daily counts, reread from Store at construction and when the date changes.
        /// </summary>
        public int DoneToday, WaterToday;
        public PetWindow Pet;
        public BubbleWindow Bubble;
        /// <summary>
        /// Seconds Demo waits before running; zero or less runs at once.
        /// </summary>
        public int DemoCountdown;
        /// <summary>
        /// DemoQuickTimer cuts a demo stretch to 5 seconds; DemoQuickPeek makes PeekAfter 3 instead
        /// of 20.
        /// </summary>
        public bool DemoQuickTimer, DemoQuickPeek;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Maps a Claude session id to the time of its latest prompt; an entry goes away on a stop
        /// hook or after an hour in Tick.
        /// </summary>
        private readonly Dictionary<string, DateTime> claudeBusy = new Dictionary<string, DateTime>();
        /// <summary>
        /// Pending messages, each with a Due time; Enqueue keeps Keys unique.
        /// </summary>
        private readonly List<Say> sayQueue = new List<Say>();
        /// <summary>
        /// Message on screen while Phase is Say; handlers that leave Say set it to null.
        /// </summary>
        private Say saying;
        private Tray tray;
        private SettingsWindow settings;
        private HookServer hooks;
        private int hookPort;
        /// <summary>
        /// Set while the open prompt was started as a demo; demo prompts log nothing and leave
        /// counters, timers and the rotation alone.
        /// </summary>
        private bool demo;
        /// <summary>
        /// Reason the open prompt appeared; it is logged together with the outcome.
        /// </summary>
        private string trigger = "timer";
        private bool fullscreen;
        /// <summary>
        /// Used to measure the real gap between ticks, so a gap far above two seconds shows the
        /// machine slept or the thread stalled.
        /// </summary>
        private DateTime lastTick = DateTime.Now;
        private DateTime today = DateTime.Today;
        /// <summary>
        /// Earliest time a new break prompt may show: one minute after a completed one, or the
        /// snooze length after a deferral.
        /// </summary>
        private DateTime nextAllowed = DateTime.MinValue;
        private int ticks;
        /// <summary>
        /// Last deferred exercise id, or "water", with the time it was deferred; a pet click within
        /// 30 minutes brings it back.
        /// </summary>
        private string missedId;
        private DateTime missedAt;

        /// <summary>
        /// Id lists that Enabled uses for the "neck" and "hips" focus; an id not in the catalogue
        /// simply matches nothing.
        /// </summary>
        public static readonly string[] FocusNeck = { "chin-tuck", "neck-side", "scap", "doorway", "t-ext", "walk" };
        public static readonly string[] FocusHips = { "hip-flexor", "calf-raise", "walk", "t-ext" };

        /// <summary>
        /// Loads data and wires events but creates no windows. Pet and Bubble stay null until
        /// Start, which is also where the timer starts, so Tick cannot run before them.
        /// </summary>
        public Brain(Store store)
        {
            Store = store;
            All = Res.Json<List<Exercise>>(L.Zh ? "exercises.json" : "exercises.en.json");
            DoneToday = store.DoneToday();
            WaterToday = store.WaterToday();
            timer.Tick += (s, e) => Tick();
            Calendar.Changed += () => { if (settings != null) settings.CalendarChanged(); };
        }

        public Config Cfg => Store.Config;
        public bool Walking => Store.State.mode == "walk";
        public bool Hidden => Store.State.hidden;
        public bool Fullscreen => fullscreen;
        /// <summary>
        /// Only the yes/no part of PausedUntil is kept; the resume time is discarded.
        /// </summary>
        public bool IsPaused { get { return PausedUntil(out var _); } }
        public Character CharacterInfo => Character.Get(Cfg.character);
        /// <summary>
        /// The pet may wander only when idle and no bubble kind is set.
        /// </summary>
        public bool CanWander => Phase == Phase.Idle && Bubble.Kind == null;
        public double PeekAfter => demo && DemoQuickPeek ? 3 : 20;
        public string HookError { get; private set; }

        /// <summary>
        /// Both windows are created and linked before Pet.Init, the hook server and the timer,
        /// because callbacks from any of these reach into both. The pet appears without an
        /// entrance, and AfterArrival may begin the intro once it has landed.
        /// </summary>
        public void Start(Tray t)
        {
            tray = t;
            Pet = new PetWindow(this);
            Bubble = new BubbleWindow(this, Pet);
            Pet.Moved += () => Bubble.Follow();
            Bubble.BubbleClosed += () => { if (Phase == Phase.Idle) Pet.SetPose("idle"); };
            Pet.Init();
            // Fullscreen is checked before the first appearance so the pet does not show over a
            // fullscreen app.
            fullscreen = Cfg.hideInFullscreen && Native.FullscreenBusy();
            if (!Hidden && !fullscreen) Pet.Appear(entrance: false, done: AfterArrival);
            RestartHooks();
            timer.Start();
            SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
            tray.Refresh();
            if (Store.ConfigError != null) tray.Warn(L.T("設定檔有問題：", "Problem with the settings file: ") + Store.ConfigError);
        }

        private void OnDisplayChanged(object sender, EventArgs e)
        {
            // SystemEvents can raise this off the UI thread, so the window work is posted to the
            // pet's dispatcher.
            Pet.Dispatcher.BeginInvoke(new Action(() => { Pet.OnDisplayChanged(); Bubble.Follow(); }));
        }

        private void AfterArrival()
        {
            // The first-run intro begins only after the pet has appeared, and only if nothing else
            // has taken the phase meanwhile.
            if (!Store.State.introDone && Phase == Phase.Idle) StartIntro();
        }

        public void Shutdown()
        {
            // Unhooks the static SystemEvents handler, which would otherwise keep a reference to
            // this Brain.
            SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
            if (Pet != null) Pet.SavePos();
            Store.SaveState();
            if (hooks != null) hooks.Stop();
        }

        // ------------------------------------------------------------ Loop

        private void Tick()
        {
            // dt is wall-clock seconds since the last tick, normally about 2; a large value means
            // sleep or a blocked thread.
            var now = DateTime.Now;
            var dt = (now - lastTick).TotalSeconds;
            lastTick = now;
            // When the date changes, the daily counts are read again from the store rather than
            // zeroed.
            if (now.Date != today)
            {
                today = now.Date;
                DoneToday = Store.DoneToday();
                WaterToday = Store.WaterToday();
            }
            // The config file is checked on every tick; a changed file is applied and an open
            // settings window reloads.
            if (Store.ReloadConfig())
            {
                ApplyConfig();
                if (settings != null) settings.Reload();
                if (Store.ConfigError != null)
                    tray.Warn(L.T("設定檔有問題：", "Problem with the settings file: ") + Store.ConfigError);
            }
            Calendar.Reload();

            // Entering or leaving fullscreen hides or shows the pet without an entrance animation.
            var fs = Cfg.hideInFullscreen && Native.FullscreenBusy();
            if (fs != fullscreen)
            {
                fullscreen = fs;
                ApplyVisibility(entrance: false);
            }

            // Away from the desk: the sitting timer starts over.
            if (dt > 120 || Native.IdleSeconds() >= Cfg.breakResetMinutes * 60)
            {
                // Example: with breakResetMinutes 5, 300 idle seconds count as a break. An open,
                // non-demo nudge or water prompt then closes as "away", and after a long gap the
                // calendar syncs at once.
                ActiveSeconds = 0;
                if (Phase == Phase.Nudge && !demo) Finish("away");
                else if (Phase == Phase.Water && !demo) FinishWater("away");
                if (dt > 120) Calendar.SyncNow();
            }
            else
            {
                // Sitting time does not grow during a stretch, and water time does not grow while
                // the water prompt is open.
                if (Phase != Phase.Stretch) ActiveSeconds += dt;
                if (Phase != Phase.Water) WaterSeconds += dt;
            }
            // A session with no stop for over an hour is dropped, so it cannot keep the Claude
            // trigger alive.
            foreach (var k in claudeBusy.Where(p => (now - p.Value).TotalHours > 1).Select(p => p.Key).ToList())
                claudeBusy.Remove(k);

            Bubble.KeepOnTop();

            // The tray is refreshed every fifth tick, about every ten seconds.
            if (++ticks % 5 == 0) tray.Refresh();

            Calendar.Tick(now);
            QueueReminders(now);
            // A message on screen, or one that has just started, ends the tick, so break prompts
            // wait their turn.
            if (SpeakNext(now)) return;

            // An open prompt, or a lingering done or bye bubble, blocks a new prompt.
            if (Phase != Phase.Idle || Bubble.Kind == "done" || Bubble.Kind == "bye") return;
            if (Hidden || fullscreen || IsPaused || InQuietHours(now)) return;
            if (now < nextAllowed) return;

            // Example: intervalMinutes 45 means 2700 s. With claudeDelaySeconds 60 and
            // claudeEarlyMinutes 20, a Claude run busy for 60 s after 20 minutes of sitting
            // triggers a nudge early.
            var sat = ActiveSeconds >= Cfg.intervalMinutes * 60;
            var claudeWaiting = Cfg.claudeHook
                && ClaudeBusySeconds(now) >= Cfg.claudeDelaySeconds
                && ActiveSeconds >= Cfg.claudeEarlyMinutes * 60;
            var thirsty = Cfg.water && WaterSeconds >= Cfg.waterMinutes * 60;
            if (!sat && !claudeWaiting && !thirsty) return;
            // Calls and meetings defer the prompt without touching the timers, so it comes on the
            // first free tick afterwards.
            if (Cfg.holdDuringCalls && Native.MicOrCameraInUse()) return;
            if (InMeeting(now) != null) return;

            // Stretching beats water when both are due, and "timer" beats "claude" as the logged
            // reason.
            if (sat || claudeWaiting) Nudge(sat ? "timer" : "claude");
            else WaterNudge(isDemo: false);
        }

        // ------------------------------------------------------------ Calendar

        public CalEvent InMeeting(DateTime now)
        {
            // Returns null, which counts as free, unless the calendar is linked and set to pause
            // during events.
            if (!Calendar.Link.Linked || !Calendar.Link.pauseDuringEvents) return null;
            return Calendar.BusyNow(now);
        }

        // ------------------------------------------------------------ Exercises

        public List<Exercise> Enabled()
        {
            // Any other focus value uses the whole catalogue.
            IEnumerable<string> ids = null;
            if (Cfg.focus == "neck") ids = FocusNeck;
            else if (Cfg.focus == "hips") ids = FocusHips;
            else if (Cfg.focus == "custom") ids = Cfg.exercises;
            var list = ids == null ? All : All.Where(x => ids.Contains(x.id)).ToList();
            // If filtering leaves nothing, the whole catalogue is used, so the pool is empty only
            // when All is.
            return list.Count > 0 ? list : All;
        }

        /// <summary>
        /// An explicit id is looked up in the whole catalogue and falls back to pool[0]. Otherwise
        /// rotation is round-robin: a stored rotation of 7 with a pool of 4 picks index 3 and saves
        /// 0. Math.Abs covers a negative stored value, and demos leave the rotation as it is.
        /// </summary>
        private void Nudge(string why, string id = null, bool isDemo = false)
        {
            demo = isDemo;
            var pool = Enabled();
            if (id != null)
            {
                Current = All.FirstOrDefault(x => x.id == id) ?? pool[0];
            }
            else
            {
                int i = Math.Abs(Store.State.rotation) % pool.Count;
                Current = pool[i];
                if (!isDemo)
                {
                    Store.State.rotation = (i + 1) % pool.Count;
                    Store.SaveState();
                }
            }
            trigger = why;
            Phase = Phase.Nudge;
            Pet.SetPose("wave");
            Bubble.ShowNudge(Current, ReasonLine(why), pool.IndexOf(Current) + 1, pool.Count, Cfg.announce);
        }

        private string ReasonLine(string why)
        {
            // The timer reason shows whole minutes sat, at least 1.
            if (why == "claude") return L.T("Claude 還在忙，正好動一下", "Claude is still busy. A good time to move");
            if (why == "manual") return L.T("現在就來一組", "A set right now");
            if (why == "again") return L.T("補做剛剛那組", "Catching up on the last one");
            if (why == "demo") return L.T("示範", "Demo");
            return L.T("已經坐了 " + Math.Max(1, (int)(ActiveSeconds / 60)) + " 分鐘",
                       "Sitting for " + Math.Max(1, (int)(ActiveSeconds / 60)) + " min");
        }

        public void StartStretch()
        {
            // A stretch can start only from an open nudge. The bubble shows the next set number,
            // or 0 for a demo, and a Claude-triggered stretch with no busy session left reports
            // Claude done at once.
            if (Phase != Phase.Nudge) return;
            Phase = Phase.Stretch;
            Pet.SetPose(Current.id);
            int sec = demo && DemoQuickTimer ? 5 : Current.seconds;
            Bubble.ShowStretch(Current, sec, demo ? 0 : DoneToday + 1);
            if (claudeBusy.Count == 0 && trigger == "claude") Bubble.ClaudeDone();
        }

        public void CompleteStretch()
        {
            // A real completion logs and counts the set, clears a missed exercise but keeps a
            // missed water, restarts sitting time, and blocks prompts for a minute.
            if (Phase != Phase.Stretch) return;
            if (!demo)
            {
                Store.Log(Current.id, "done", trigger);
                DoneToday++;
                if (missedId != null && missedId != "water") missedId = null;
                ActiveSeconds = 0;
                nextAllowed = DateTime.Now.AddMinutes(1);
            }
            Phase = Phase.Idle;
            Pet.SetPose("wave");
            Pet.Hop(1);
            Pet.Sprites.Release(Current.id);
            Bubble.ShowDone(demo ? 1 : DoneToday);
            tray.Refresh();
        }

        public void DoneShown()
        {
            // Clears the demo flag that a demo completion or the celebrate demo leaves set once
            // Phase is back to Idle.
            demo = false;
            if (Bubble.Kind == "done") Bubble.Dismiss();
        }

        public void SkipStretch()
        {
            // Stopping mid-stretch defers like a snooze but is not recorded as missed, so a pet
            // click will not recall it.
            if (Phase != Phase.Stretch) return;
            if (!demo)
            {
                Store.Log(Current.id, "stopped", trigger);
                Later();
            }
            Phase = Phase.Idle;
            Pet.Sprites.Release(Current.id);
            demo = false;
            Bubble.Dismiss();
        }

        public void Snooze()
        {
            // Snooze and Ignore both log, defer and record the exercise as missed; Snooze also
            // shows a bye bubble, while Ignore just dismisses.
            if (Phase != Phase.Nudge) return;
            if (!demo)
            {
                Store.Log(Current.id, "snoozed", trigger);
                Later();
                Missed(Current.id);
            }
            Phase = Phase.Idle;
            demo = false;
            Pet.SetPose("wave");
            Bubble.ShowBye(Cfg.snoozeMinutes);
        }

        public void ByeShown()
        {
            if (Bubble.Kind == "bye") Bubble.Dismiss();
        }

        public void Ignore()
        {
            if (Phase != Phase.Nudge) return;
            if (!demo)
            {
                Store.Log(Current.id, "ignored", trigger);
                Later();
                Missed(Current.id);
            }
            Phase = Phase.Idle;
            demo = false;
            Bubble.Dismiss();
        }

        private void Finish(string outcome)
        {
            // Used for "away": sitting time restarts at zero rather than being deferred, and
            // nothing is marked missed.
            Store.Log(Current.id, outcome, trigger);
            ActiveSeconds = 0;
            Phase = Phase.Idle;
            Bubble.Dismiss();
        }

        private void Later()
        {
            // Example: interval 45 and snooze 10 give 2100 s, so the threshold comes back in 10
            // minutes, the same time nextAllowed allows. A snooze at least as long as the interval
            // clamps to 0.
            ActiveSeconds = Math.Max(0, (Cfg.intervalMinutes - Cfg.snoozeMinutes) * 60);
            nextAllowed = DateTime.Now.AddMinutes(Cfg.snoozeMinutes);
        }

        private void Missed(string id)
        {
            missedId = id;
            missedAt = DateTime.Now;
        }

        private string RecentMissed()
        {
            // A missed item lapses after 30 minutes; the field itself is not cleared here.
            if (missedId == null || (DateTime.Now - missedAt).TotalMinutes > 30) return null;
            return missedId;
        }

        public Exercise MissedExercise
        {
            get
            {
                var id = RecentMissed();
                // Water is left out, since this returns an exercise.
                return id == null || id == "water" ? null : All.FirstOrDefault(x => x.id == id);
            }
        }

        private bool Recall()
        {
            // Consumes the missed item only when it is recent and reminders are not paused;
            // otherwise it stays and false is returned.
            var id = RecentMissed();
            if (id == null || IsPaused) return false;
            missedId = null;
            if (id == "water") WaterNudge(false, "again");
            else Nudge("again", id);
            return true;
        }

        public void NowPlease(string id)
        {
            // Does nothing during a stretch; intro, hidden, message and water states are cleared
            // first.
            if (Phase == Phase.Stretch) return;
            if (Hidden) SetHidden(false);
            if (Phase == Phase.Intro) FinishIntro();
            // A message on screen goes back in the queue, due now, as a demo does it, and an open
            // water prompt lets go of its pose. Both come back after the stretch.
            if (Phase == Phase.Say) { if (saying.Kind != "demo") { saying.Due = DateTime.Now; sayQueue.Add(saying); } saying = null; }
            if (Phase == Phase.Water) Pet.Sprites.Release("drink");
            // With no id given, a recently missed exercise goes first; otherwise Nudge takes the
            // next one in rotation as "manual".
            var recall = id == null ? MissedExercise : null;
            Nudge(recall != null ? "again" : "manual", recall != null ? recall.id : id);
            // Goes straight into the stretch and skips the nudge bubble.
            StartStretch();
        }

        // ------------------------------------------------------------ Water

        private void WaterNudge(bool isDemo, string why = "timer")
        {
            // The bubble shows the glass number this drink would be, or 0 in a demo.
            demo = isDemo;
            trigger = why;
            Phase = Phase.Water;
            Pet.SetPose("drink");
            Bubble.ShowWater(isDemo ? 0 : WaterToday + 1);
        }

        public void WaterDone()
        {
            if (Phase != Phase.Water) return;
            // A real drink logs, counts, clears a missed water, restarts the water timer, and
            // blocks prompts for a minute.
            if (!demo)
            {
                Store.Log("water", "done", trigger);
                WaterToday++;
                if (missedId == "water") missedId = null;
                WaterSeconds = 0;
                nextAllowed = DateTime.Now.AddMinutes(1);
            }
            Phase = Phase.Idle;
            Pet.SetPose("wave");
            Pet.Hop(1);
            Pet.Sprites.Release("drink");
            // Example: the third drink today shows "Glass 3 today"; a demo always reads as the
            // first glass.
            int n = demo ? 1 : WaterToday;
            Bubble.ShowDone(L.T("喝好了！", "Drank it!"),
                n <= 1 ? L.T("今天第一杯水", "First glass today")
                       : L.T("今天第 " + n + " 杯水了", "Glass " + n + " today"));
            tray.Refresh();
        }

        public void WaterSnooze()
        {
            // Water snooze and ignore mirror Snooze and Ignore, and they also release the drink
            // pose.
            if (Phase != Phase.Water) return;
            if (!demo)
            {
                Store.Log("water", "snoozed", trigger);
                WaterLater();
                Missed("water");
            }
            Phase = Phase.Idle;
            demo = false;
            Pet.SetPose("wave");
            Pet.Sprites.Release("drink");
            Bubble.ShowBye(Cfg.snoozeMinutes);
        }

        public void WaterIgnore()
        {
            if (Phase != Phase.Water) return;
            if (!demo)
            {
                Store.Log("water", "ignored", trigger);
                WaterLater();
                Missed("water");
            }
            Phase = Phase.Idle;
            demo = false;
            Pet.Sprites.Release("drink");
            Bubble.Dismiss();
        }

        private void FinishWater(string outcome)
        {
            // Unlike Finish, a water prompt closed by being away is deferred and recorded as
            // missed.
            Store.Log("water", outcome, trigger);
            WaterLater();
            Missed("water");
            Phase = Phase.Idle;
            Pet.Sprites.Release("drink");
            Bubble.Dismiss();
        }

        private void WaterLater()
        {
            // Example: waterMinutes 60 and snooze 10 give 3000 s, so the prompt returns in 10
            // minutes.
            WaterSeconds = Math.Max(0, (Cfg.waterMinutes - Cfg.snoozeMinutes) * 60);
            nextAllowed = DateTime.Now.AddMinutes(Cfg.snoozeMinutes);
        }

        public void WaterLogged()
        {
            // A real water prompt that is open counts as answered; otherwise the drink is logged
            // as manual, and the celebration shows only when idle and visible.
            if (Phase == Phase.Water && !demo) { WaterDone(); return; }
            Store.Log("water", "done", "manual");
            WaterToday++;
            WaterSeconds = 0;
            if (missedId == "water") missedId = null;
            tray.Refresh();
            if (Hidden || fullscreen || Phase != Phase.Idle) return;
            Pet.SetPose("wave");
            Pet.Hop(1);
            Bubble.ShowDone(L.T("記好了！", "Logged!"),
                WaterToday <= 1 ? L.T("今天第一杯水", "First glass today")
                                : L.T("今天第 " + WaterToday + " 杯水了", "Glass " + WaterToday + " today"));
        }

        // ------------------------------------------------------------ Reminders

        private void QueueReminders(DateTime now)
        {
            // Reminder and event bookkeeping lives in Store.State, and the state is saved at most
            // once per tick.
            var state = Store.State;
            var dirty = false;
            foreach (var r in Cfg.reminders.ToList())
            {
                // A reminder seen for the first time records now as its baseline, so its past
                // occurrences do not fire.
                if (!state.reminderLast.TryGetValue(r.id, out var last))
                {
                    state.reminderLast[r.id] = Iso(now);
                    dirty = true;
                    continue;
                }
                // Only an occurrence newer than the stored one fires, and the stored value moves
                // to it, so each occurrence is shown once.
                var due = r.Last(now);
                if (due == null || due.Value <= ParseIso(last)) continue;
                state.reminderLast[r.id] = Iso(due.Value);
                dirty = true;
                Enqueue(Say.Custom(r, due.Value));
                // A "once" reminder is switched off in the config after it fires.
                if (r.repeat == "once")
                {
                    r.enabled = false;
                    Store.SaveConfig();
                    if (settings != null) settings.Reload();
                }
            }
            // Entries for reminders no longer in the config are removed.
            foreach (var k in state.reminderLast.Keys.Where(k => !Cfg.reminders.Any(r => r.id == k)).ToList())
            {
                state.reminderLast.Remove(k);
                dirty = true;
            }
            // Each calendar event Key is reminded once.
            foreach (var ev in Calendar.Due(now))
            {
                if (state.eventsReminded.ContainsKey(ev.Key)) continue;
                state.eventsReminded[ev.Key] = Iso(ev.Start);
                dirty = true;
                Enqueue(Say.Event(ev));
            }
            // Event keys are kept until two days after the event starts and then pruned.
            foreach (var k in state.eventsReminded.Where(p => ParseIso(p.Value) < now.AddDays(-2)).Select(p => p.Key).ToList())
            {
                state.eventsReminded.Remove(k);
                dirty = true;
            }
            if (dirty) Store.SaveState();
        }

        private void Enqueue(Say s)
        {
            // Skips a message whose Key is already on screen or already waiting.
            if (saying != null && saying.Key == s.Key) return;
            if (sayQueue.Any(x => x.Key == s.Key)) return;
            sayQueue.Add(s);
        }

        private bool SpeakNext(DateTime now)
        {
            // Returns true when the tick should stop, either because a message is showing or
            // because one has just started. The oldest due message goes first.
            if (Phase == Phase.Say) return true;

            var due = sayQueue.Where(s => s.Due <= now).OrderBy(s => s.Due).FirstOrDefault();
            if (due == null) return false;

            // While hidden the message goes to the tray; otherwise the queue
            // waits out a full screen, exercising, the intro or the entrance.
            if (Hidden)
            {
                // While hidden, the message goes to the tray instead, and false lets the tick go
                // on.
                sayQueue.Remove(due);
                tray.Notify(due.Eyebrow + " · " + due.When(now), due.Title + (due.IsEvent ? "\n" + due.Detail() : ""));
                return false;
            }
            // Fullscreen, a stretch, the intro or a pet still arriving keep the message queued.
            if (fullscreen || Phase == Phase.Stretch || Phase == Phase.Intro || Pet.Arriving) return false;
            if (Phase == Phase.Nudge || Phase == Phase.Water)
            {
                // Pause the break banner so they don't both expect an answer.
                if (!demo) nextAllowed = now.AddMinutes(1);
                if (Phase == Phase.Water) Pet.Sprites.Release("drink");
                Phase = Phase.Idle;
                demo = false;
            }
            sayQueue.Remove(due);
            Speak(due, now);
            return true;
        }

        private void Speak(Say s, DateTime now)
        {
            saying = s;
            Phase = Phase.Say;
            Pet.SetPose("wave");
            // The bubble also gets how many other messages are already due.
            Bubble.ShowSay(s, now, sayQueue.Count(x => x.Due <= now));
        }

        public void SayDone()
        {
            if (Phase != Phase.Say) return;
            saying = null;
            Phase = Phase.Idle;
            Bubble.Dismiss();
        }

        public void SaySnooze()
        {
            if (Phase != Phase.Say) return;
            // A snoozed message is queued again, due after the snooze; a demo message is dropped.
            if (saying.Kind != "demo")
            {
                saying.Due = DateTime.Now.AddMinutes(Cfg.snoozeMinutes);
                sayQueue.Add(saying);
            }
            saying = null;
            Phase = Phase.Idle;
            Pet.SetPose("wave");
            Bubble.ShowBye(Cfg.snoozeMinutes);
        }

        public void ReminderEdited(Reminder r)
        {
            // Resets an edited reminder's baseline to now, so its earlier occurrences do not fire.
            Store.State.reminderLast[r.id] = Iso(DateTime.Now);
            Store.SaveState();
        }

        /// <summary>
        /// The "o" round-trip format keeps the Kind, so ParseIso reads it back exactly.
        /// </summary>
        private static string Iso(DateTime t) => t.ToString("o", Inv);

        private static DateTime ParseIso(string s)
        {
            // Unreadable text gives MinValue: a reminder then fires on its latest occurrence, and
            // an event entry is pruned.
            return DateTime.TryParse(s, Inv, DateTimeStyles.RoundtripKind, out DateTime t) ? t : DateTime.MinValue;
        }

        // ------------------------------------------------------------ First meeting

        public void StartIntro()
        {
            // Unhides the pet first; a running stretch keeps the phase and the intro does not
            // start.
            if (Hidden) SetHidden(false);
            if (Phase == Phase.Stretch) return;
            Phase = Phase.Intro;
            Pet.SetPose("wave");
            Bubble.ShowIntro(0);
        }

        public void IntroGo(int step)
        {
            if (Phase != Phase.Intro) return;
            // Reaching IntroCount ends the intro and marks it done.
            if (step >= BubbleWindow.IntroCount) { FinishIntro(); return; }
            Bubble.ShowIntro(step);
        }

        public void FinishIntro()
        {
            if (Phase != Phase.Intro) return;
            Phase = Phase.Idle;
            Store.State.introDone = true;
            Store.SaveState();
            Bubble.Dismiss();
        }

        public void IntroTry()
        {
            // Ends the intro and starts a stretch at once.
            FinishIntro();
            NowPlease(null);
        }

        // ------------------------------------------------------------ Clicks

        public void PetClicked()
        {
            // What a click means depends on the phase: start the nudged stretch, toggle the steps,
            // close the hello bubble, recall a missed item, or say hello.
            if (Phase == Phase.Nudge && Bubble.Kind == "nudge") StartStretch();
            else if (Phase == Phase.Stretch) Bubble.ToggleSteps();
            else if (Phase == Phase.Idle)
            {
                if (Bubble.Kind == "hello") Bubble.Dismiss();
                else if (!Recall()) ShowHello();
            }
        }

        public void ShowHello()
        {
            // When hidden, the call only unhides the pet.
            if (Hidden) { SetHidden(false); return; }
            if (Phase != Phase.Idle) return;
            Pet.SetPose("wave");
            Bubble.ShowHello(HelloLine(), TodayLine());
        }

        public string TodayLine()
        {
            // The water part shows if water reminders are on or any drink was logged today.
            return L.T("今天完成 ", "Today: ") + DoneToday + L.T(" 組", " sets")
                   + (Cfg.water || WaterToday > 0 ? L.T("、喝水 ", ", water ") + WaterToday + L.T(" 杯", "") : "");
        }

        public void ShowMenu() { tray.ShowMenu(); }

        private string HelloLine()
        {
            var now = DateTime.Now;
            // Reasons are checked in the same order as Tick's gates, so the line names the first
            // one that holds.
            if (PausedUntil(out var until))
                return until.Date > now.Date
                    ? L.T("暫停中，明天再提醒你", "Paused. Reminders resume tomorrow")
                    : L.T("暫停中，", "Paused until ") + until.ToString("HH:mm") + L.T(" 再提醒你", "");
            if (InQuietHours(now))
                return L.T("安靜時段，先不提醒", "Quiet hours. No reminders for now");
            if (Cfg.holdDuringCalls && Native.MicOrCameraInUse())
                return L.T("你在通話中，先不打擾", "You're on a call. Not disturbing you");
            var meeting = InMeeting(now);
            if (meeting != null)
                return L.T("行事曆上在開會，", "In a meeting until ") + meeting.End.ToString("HH:mm") + L.T(" 結束再叫你", "");
            // Example: 2 minutes left reads "in 2 min"; 1 or 0 reads "About to".
            int left = MinutesLeft();
            return left > 1
                ? L.T("再 " + left + " 分鐘叫你起來動一動", "Calling you for a stretch in " + left + " min")
                : L.T("快要叫你起來動一動了", "About to call you for a stretch");
        }

        private int MinutesLeft()
        {
            // Rounds up: with 45 minutes and 2650 s sat, 50 s are left, which gives 1.
            return Math.Max(0, (int)Math.Ceiling((Cfg.intervalMinutes * 60 - ActiveSeconds) / 60));
        }

        public string StatusLine()
        {
            string left = IsPaused ? L.T("暫停中", "Paused")
                        : Hidden ? L.T("已收起", "Hidden")
                        : L.T("再 " + MinutesLeft() + " 分鐘", MinutesLeft() + " min left");
            return TodayLine() + " · " + left;
        }

        // ------------------------------------------------------------ Pause / hide

        private bool PausedUntil(out DateTime until)
        {
            // Empty, unreadable or past values count as not paused.
            until = DateTime.MinValue;
            var s = Store.State.pausedUntil;
            if (string.IsNullOrEmpty(s)) return false;
            if (!DateTime.TryParse(s, Inv, DateTimeStyles.RoundtripKind, out until)) return false;
            return until > DateTime.Now;
        }

        public void PauseFor(TimeSpan? span)
        {
            // A null span pauses until midnight. Ignore and WaterIgnore act only in their own
            // phase and close an open break prompt.
            var until = span.HasValue ? DateTime.Now + span.Value : DateTime.Today.AddDays(1);
            Store.State.pausedUntil = until.ToString("o", Inv);
            Store.SaveState();
            Ignore();
            WaterIgnore();
            tray.Refresh();
        }

        public void Resume()
        {
            Store.State.pausedUntil = "";
            Store.SaveState();
            // Sitting time keeps growing during a pause, so it is capped one minute under the
            // threshold; with 45 minutes that is 2640 s.
            ActiveSeconds = Math.Min(ActiveSeconds, Cfg.intervalMinutes * 60 - 60);
            tray.Refresh();
        }

        public void SetHidden(bool hidden)
        {
            // Hiding closes the open prompt through its own handler, so logging and deferral still
            // happen. An intro closed this way is not marked done and returns on showing.
            if (Store.State.hidden == hidden) return;
            Store.State.hidden = hidden;
            Store.SaveState();
            if (hidden)
            {
                if (Phase == Phase.Nudge) Ignore();
                else if (Phase == Phase.Stretch) SkipStretch();
                else if (Phase == Phase.Water) WaterIgnore();
                else if (Phase == Phase.Say) SayDone();
                else if (Phase == Phase.Intro) { Phase = Phase.Idle; Bubble.Dismiss(); }
                else Bubble.Dismiss();
            }
            ApplyVisibility(entrance: !hidden);
            tray.Refresh();
            if (!hidden && !Store.State.introDone && Phase == Phase.Idle) StartIntro();
        }

        private void ApplyVisibility(bool entrance)
        {
            // The pet shows only when neither hidden nor fullscreen; otherwise the bubble is
            // suppressed too.
            bool show = !Hidden && !fullscreen;
            Pet.SetShown(show, entrance);
            Bubble.SetSuppressed(!show);
        }

        // ------------------------------------------------------------ Movement and config

        public void SetWalking(bool on)
        {
            // Saves the mode, then moves the pet and bubble and updates the tray and settings.
            Store.State.mode = on ? "walk" : "fixed";
            Store.SaveState();
            Pet.ApplyMode();
            Bubble.Follow();
            tray.Refresh();
            if (settings != null) settings.Reload();
        }

        public void ApplyConfig()
        {
            // The character is read before Pet.ApplyConfig so a change can be seen; with no
            // sprites loaded yet, the pet does not re-enter.
            var oldCharacter = Pet.Sprites != null ? Pet.Sprites.Character : null;
            Pet.ApplyConfig();
            if (oldCharacter != null && oldCharacter != Cfg.character) Pet.Reenter();
            Bubble.Follow();
            RestartHooks();
            tray.Refresh();
        }

        public void SaveAndApply()
        {
            // The config is saved before it is applied.
            Store.SaveConfig();
            ApplyConfig();
        }

        public void SetFocus(string focus)
        {
            // Switching into custom starts the custom list from the exercises the old focus
            // enabled.
            if (focus == "custom" && Cfg.focus != "custom")
                Cfg.exercises = Enabled().Select(x => x.id).ToList();
            Cfg.focus = focus;
            Store.SaveConfig();
            if (settings != null) settings.Reload();
        }

        public void OpenSettings(string section)
        {
            // Keeps one settings window; its Closed event clears the field so the next call makes
            // a new one.
            if (settings == null)
            {
                settings = new SettingsWindow(this);
                settings.Closed += (s, e) => settings = null;
                settings.Show();
            }
            if (settings.WindowState == System.Windows.WindowState.Minimized) settings.WindowState = System.Windows.WindowState.Normal;
            settings.Activate();
            if (section != null) settings.Go(section);
        }

        // ------------------------------------------------------------ Demo and hooks

        private string sayText;

        public void DemoSay(string text)
        {
            // The text is used once by the "say" demo and then cleared; without it a sample line
            // is shown.
            sayText = text;
            Demo("say");
        }

        public void Demo(string what)
        {
            // Clears whatever is on screen first; a real message goes back in the queue, due now.
            // Any unknown value is taken as an exercise id, which Nudge falls back from to the
            // first enabled exercise.
            Action go = () =>
            {
                if (Hidden) SetHidden(false);
                if (Phase == Phase.Stretch) SkipStretch();
                if (Phase == Phase.Nudge) { Phase = Phase.Idle; demo = false; Bubble.Dismiss(); }
                if (Phase == Phase.Water) { Phase = Phase.Idle; demo = false; Pet.Sprites.Release("drink"); Bubble.Dismiss(); }
                if (Phase == Phase.Say)
                {
                    if (saying.Kind != "demo") { saying.Due = DateTime.Now; sayQueue.Add(saying); }
                    saying = null;
                    Phase = Phase.Idle;
                    Bubble.Dismiss();
                }
                if (Phase == Phase.Intro) { Phase = Phase.Idle; Bubble.Dismiss(); }
                var now = DateTime.Now;
                if (what == "water") { WaterNudge(true); return; }
                if (what == "say")
                {
                    Speak(new Say { Key = "demo", Kind = "demo",
                        Title = sayText ?? L.T("三點了，記得回覆廠商的信！", "It's 3. Remember to reply to the vendor!"),
                        Due = now, At = now }, now);
                    sayText = null;
                    return;
                }
                if (what == "event")
                {
                    Speak(new Say { Key = "demo", Kind = "demo", IsEvent = true,
                        Title = L.T("產品週會", "Product weekly"), Place = L.T("三樓會議室", "Meeting room 3F"),
                        Due = now, At = now.AddMinutes(10), End = now.AddMinutes(70) }, now);
                    return;
                }
                if (what == "intro") { Phase = Phase.Intro; Pet.SetPose("wave"); Bubble.ShowIntro(0); return; }
                if (what == "drop") { Pet.Reenter(); return; }
                if (what == "peek") { Nudge("demo", isDemo: true); return; }
                if (what == "celebrate")
                {
                    // The celebrate demo sets no phase; its demo flag stays until DoneShown.
                    demo = true;
                    Pet.SetPose("wave");
                    Pet.Hop(1);
                    Bubble.ShowDone(DoneToday + 1);
                    return;
                }
                if (what == "claude")
                {
                    Nudge("demo", isDemo: true);
                    StartStretch();
                    Bubble.ClaudeDone();
                    return;
                }
                Nudge("demo", what, isDemo: true);
            };

            if (DemoCountdown <= 0) { go(); return; }
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(DemoCountdown) };
            // A one-shot timer: it stops itself before running the demo.
            t.Tick += (s, e) => { t.Stop(); go(); };
            t.Start();
        }

        private bool InQuietHours(DateTime now)
        {
            // A window may wrap past midnight: 22:00 to 07:00 includes 23:30 and 06:59 but not
            // 07:00. Equal start and end match nothing; an unreadable time turns quiet hours off.
            if (!Cfg.quietHours) return false;
            if (!TimeSpan.TryParse(Cfg.quietStart, Inv, out var start)) return false;
            if (!TimeSpan.TryParse(Cfg.quietEnd, Inv, out var end)) return false;
            var t = now.TimeOfDay;
            return start <= end ? t >= start && t < end : t >= start || t < end;
        }

        private void RestartHooks()
        {
            // The server restarts only when the port changed. A failed start leaves hooks null, so
            // the next ApplyConfig tries again.
            if (hooks != null && hookPort == Cfg.claudePort) return;
            if (hooks != null) hooks.Stop();
            hookPort = Cfg.claudePort;
            hooks = new HookServer();
            var ui = Dispatcher.CurrentDispatcher;
            // Hook callbacks are posted with BeginInvoke to the dispatcher of the thread that
            // called this.
            bool ok = hooks.Start(hookPort, (path, sid) => ui.BeginInvoke(new Action(() => OnHook(path, sid))));
            if (ok) { HookError = null; return; }
            hooks = null;
            HookError = L.T("本機連接埠 ", "Local port ") + hookPort + L.T(" 被別的程式占用了", " is in use by another program");
            tray.Warn(HookError + L.T("，Claude Code 連動先關閉（可以在設定裡換一個）", ". The Claude Code link is off for now (choose another port in Settings)"));
        }

        private void OnHook(string path, string sid)
        {
            // "hello" is answered even when the Claude hook is off.
            if (path == "hello") { ShowHello(); return; }
            if (!Cfg.claudeHook) return;
            // Each prompt overwrites its session's time, so busy time counts from the latest
            // prompt; the last stop tells the bubble.
            if (path == "prompt") { claudeBusy[sid] = DateTime.Now; return; }
            if (path == "stop")
            {
                claudeBusy.Remove(sid);
                if (claudeBusy.Count == 0) Bubble.ClaudeDone();
            }
        }

        private double ClaudeBusySeconds(DateTime now)
        {
            // Measured from the oldest stamp among busy sessions: stamps 90 s and 30 s old give
            // 90.
            if (claudeBusy.Count == 0) return 0;
            return (now - claudeBusy.Values.Min()).TotalSeconds;
        }
    }
}
