/*
 * Loads each character's sprite sheet from embedded resources, cuts it into per-frame bitmaps and
 * plays them on a WPF Image with a DispatcherTimer. It also keeps the user settings, the pet's own
 * saved state, custom reminder schedules and a JSON-lines activity log, all stored in a folder
 * under the user profile. Sprites reads a sheet's JSON metadata once and builds and caches a Pose
 * the first time it is asked for, and Player steps through that pose's frames. Store.Load has to
 * run first: it creates the folder, reads state.json, then forces a read of config.json, where
 * each malformed field falls back to its default before Clamp forces values into range. Reminder
 * works out its last and next firing times from its time, repeat mode, weekday list and date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

/// 這個檔案是寵物的引擎 -- 角色動畫播放、設定檔（config.json）、狀態、記錄、提醒排程都在這裡。

namespace NoodlePet
{
    /// <summary>
    /// A fixed roster of characters; Get falls back to the first entry for an unknown or null id.
    /// </summary>
    public class Character
    {
        /// <summary>
        /// Order matters: All[0] is the fallback in Get. Config.Clamp validates ids against its own
        /// Config.Characters array, not this one.
        /// </summary>
        public static readonly Character[] All = new[]
        {
            new Character { Id = "rigatoni", Name = "Toni",   Kind = L.T("水管麵","Rigatoni") },
            new Character { Id = "spaghetti", Name = "Sammy", Kind = L.T("直麵","Spaghetti") },
            new Character { Id = "penne", Name = "Patty",   Kind = L.T("筆管麵","Penne") },
            new Character { Id = "lasagna", Name = "Lenny",  Kind = L.T("千層麵","Lasagna") },
            new Character { Id = "sprout", Name = "Sprout", Kind = L.T("小芽","Sprout") },
        };
        public string Id;
        public string Name;
        public string Kind;
        public string FullName { get { return Kind + " " + Name; } }
        public static Character Get(string id)
        {
            // A null or unmatched id matches nothing, so the result is never null.
            return All.FirstOrDefault(c => c.Id == id) ?? All[0];
        }
    }

    /// 一個姿勢的逐格動畫：每格的圖、播放順序和每步的毫秒數。
    public class Pose
    {
        /// <summary>
        /// Decoded frames in sheet order; Index and Ms are parallel arrays with one entry per
        /// playback step, so a frame can appear several times or not at all.
        /// </summary>
        public BitmapSource[] Frames;
        public int[] Index;
        public int[] Ms;
    }

    /// 讀角色的精靈表（嵌入資源 <id>.sprites.json）。
    public class Sprites
    {
        /// <summary>
        /// Only the metadata is read here; each pose's bitmap is decoded lazily in Get. cols is the
        /// number of frames per row in each pose's PNG.
        /// </summary>
        public Sprites(string character, double size)
        {
            Character = character;
            Size = size;
            var json = Res.Json<Dictionary<string, object>>(character + ".sprites.json");
            cell = Convert.ToInt32(json["cell"]) * Convert.ToInt32(json["scale"]);
            cols = Convert.ToInt32(json["cols"]);
            poses = (Dictionary<string, object>)json["poses"];
        }
        public readonly string Character;
        public readonly double Size;
        readonly Dictionary<string, object> poses;
        readonly int cell, cols;
        readonly Dictionary<string, Pose> cache = new Dictionary<string, Pose>();
        /// <summary>
        /// Static, so it applies to every Sprites instance. Poses already in a cache keep the pixel
        /// size they were decoded at.
        /// </summary>
        public static double DpiScale = 1;

        public bool Has(string name) { return poses.ContainsKey(name); }

        /// 載入一個姿勢，缺的回退到 idle。
        public Pose Get(string name)
        {
            Pose cached;
            if (cache.TryGetValue(name, out cached)) return cached;
            // A missing pose resolves to idle and is cached only under "idle", so this check runs
            // again on each call for that name. If idle itself is missing the result is null.
            if (!poses.ContainsKey(name))
                return name == "idle" ? null : Get("idle");

            var m = (Dictionary<string, object>)poses[name];
            int n = Convert.ToInt32(m["frames"]);
            // Target pixel size of one frame, never below 8. Example: Size 96 at DpiScale 1.25
            // gives 120 px.
            int px = Math.Max(8, (int)Math.Round(Size * DpiScale));
            var full = new BitmapImage();
            using (var stream = Res.Open(Character + "." + name + ".png"))
            {
                full.BeginInit();
                // OnLoad decodes the whole image during EndInit, so disposing the stream when the
                // using block ends is fine.
                full.CacheOption = BitmapCacheOption.OnLoad;
                // The sheet is decoded so that each column is px wide, and the height scales with
                // the aspect ratio. Example: 6 frames, cols 4, px 120 decodes to 480 px wide.
                full.DecodePixelWidth = Math.Min(n, cols) * px;
                full.StreamSource = stream;
                full.EndInit();
            }
            // Frozen bitmaps are immutable, so the CroppedBitmaps below and any cached Pose can
            // share this one image.
            full.Freeze();

            var frames = new BitmapSource[n];
            for (int i = 0; i < n; i++)
            {
                // Frames are laid out row-major. Example: i 5 with cols 4 gives column 1, row 1,
                // so x = y = px.
                int x = (i % cols) * px, y = (i / cols) * px;
                // Width and height are clipped to the decoded image, so rounding in the decoded
                // height cannot push the last row's rectangle past the edge.
                var region = new CroppedBitmap(full, new Int32Rect(
                    x, y, Math.Min(px, full.PixelWidth - x), Math.Min(px, full.PixelHeight - y)));
                region.Freeze();
                frames[i] = region;
            }
            // seq is a list of [frameIndex, milliseconds] pairs. Example: [[0,100],[1,8]] gives
            // Index {0,1} and Ms {100,16}, because each step is floored at 16 ms.
            var seq = ((System.Collections.IEnumerable)m["seq"]).Cast<object>().Select(x =>
                ((System.Collections.IEnumerable)x).Cast<object>().Select(v => Convert.ToInt32(v)).ToArray()).ToArray();
            var pose = new Pose
            {
                Frames = frames,
                Index = seq.Select(x => x[0]).ToArray(),
                Ms = seq.Select(x => Math.Max(16, x[1])).ToArray(),
            };
            cache[name] = pose;
            return pose;
        }

        /// 不再用的姿勢放掉，免得記憶體越攢越多。
        public void Release(string name) { cache.Remove(name); }
    }

    /// <summary>
    /// Drives one Image element. The frame on screen and the timer interval both come from the
    /// current step.
    /// </summary>
    public class Player
    {
        readonly System.Windows.Controls.Image image;
        Sprites sprites;
        Pose pose;
        int step;

        public string Name { get; private set; }

        /// <summary>
        /// Render priority keeps frame changes in step with rendering on the UI thread.
        /// </summary>
        readonly DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Render);
        public Player(System.Windows.Controls.Image img)
        {
            image = img;
            image.Stretch = Stretch.Fill;
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            // Wraps back to step 0 after the last step. Show then restarts the timer with the new
            // step's duration, so steps can have different lengths.
            timer.Tick += (s, e) =>
            {
                step = (step + 1) % pose.Index.Length;
                Show();
            };
        }

        /// <summary>
        /// Asking again for the same Sprites instance and pose name returns at once, so a running
        /// animation is not restarted from its first frame.
        /// </summary>
        public void Play(Sprites sp, string name)
        {
            if (sp == sprites && name == Name) return;
            var p = sp.Get(name);
            // With no such pose and no idle fallback, the previous animation keeps playing.
            if (p == null) return;
            // The element is sized in logical units while the frames are Size×DpiScale pixels;
            // Stretch.Fill maps one onto the other.
            image.Width = image.Height = sp.Size;
            sprites = sp;
            pose = p;
            Name = name;
            step = 0;
            Show();
        }

        void Show()
        {
            // Stopping before restarting resets the interval for every step. A pose with one step
            // shows a still frame and runs no timer.
            image.Source = pose.Frames[pose.Index[step]];
            timer.Stop();
            if (pose.Index.Length > 1)
            {
                timer.Interval = TimeSpan.FromMilliseconds(pose.Ms[step]);
                timer.Start();
            }
        }

        public void Pause() { timer.Stop(); }
        /// <summary>
        /// Shows the current step again and gives it a full interval; it does nothing while already
        /// running or when no animated pose is loaded.
        /// </summary>
        public void Resume() { if (pose != null && pose.Index.Length > 1 && !timer.IsEnabled) Show(); }
        /// <summary>
        /// Clearing Name and sprites makes the next Play call with the same arguments start fresh
        /// instead of returning early.
        /// </summary>
        public void Stop()
        {
            timer.Stop();
            Name = null;
            sprites = null;
            pose = null;
        }
    }

    /// 設定檔 ~/.noodle-pet/config.json 的欄位和預設值。
    public class Config
    {
        /// <summary>
        /// Property names are the JSON keys: Parse and SaveConfig both walk these properties by
        /// reflection, and their order is the order written to the file.
        /// </summary>
        public int intervalMinutes { get; set; }
        public int breakResetMinutes { get; set; }
        public int snoozeMinutes { get; set; }
        public int bubbleSeconds { get; set; }
        public string character { get; set; }
        public string focus { get; set; }
        public List<string> exercises { get; set; }
        public bool announce { get; set; }
        public bool expandSteps { get; set; }
        public bool peekNudge { get; set; }
        public string entrance { get; set; }
        public double petScale { get; set; }
        public double walkSpeed { get; set; }
        public bool holdDuringCalls { get; set; }
        public bool hideInFullscreen { get; set; }
        public bool quietHours { get; set; }
        public string quietStart { get; set; }
        public string quietEnd { get; set; }
        public bool claudeHook { get; set; }
        public int claudePort { get; set; }
        public int claudeDelaySeconds { get; set; }
        public int claudeEarlyMinutes { get; set; }
        public bool water { get; set; }
        public int waterMinutes { get; set; }
        public List<Reminder> reminders { get; set; }

        /// <summary>
        /// Applied in Clamp after invalid reminders have been dropped, so up to 50 valid ones are
        /// kept.
        /// </summary>
        public const int MaxReminders = 50;

        /// <summary>
        /// These defaults apply when the file is missing or unreadable, or when a key is absent or
        /// has the wrong type.
        /// </summary>
        public Config()
        {
            intervalMinutes = 30;
            breakResetMinutes = 5;
            snoozeMinutes = 10;
            bubbleSeconds = 60;
            character = "rigatoni";
            focus = "all";
            exercises = new List<string>();
            announce = false;
            expandSteps = false;
            peekNudge = true;
            entrance = "drop";
            petScale = 1;
            walkSpeed = 40;
            holdDuringCalls = true;
            hideInFullscreen = true;
            quietHours = false;
            quietStart = "22:00";
            quietEnd = "07:00";
            claudeHook = true;
            claudePort = 47615;
            claudeDelaySeconds = 15;
            claudeEarlyMinutes = 20;
            water = true;
            waterMinutes = 60;
            reminders = new List<Reminder>();
        }

        public static readonly string[] Characters = { "rigatoni", "spaghetti", "penne", "lasagna", "sprout" };

        /// <summary>
        /// intervalMinutes is clamped before claudeEarlyMinutes because it is the upper bound of
        /// that field. Example: interval 300 becomes 240, and then early 250 becomes 240.
        /// </summary>
        public void Clamp()
        {
            intervalMinutes = Fit(intervalMinutes, 5, 240);
            breakResetMinutes = Fit(breakResetMinutes, 1, 60);
            snoozeMinutes = Fit(snoozeMinutes, 1, 120);
            bubbleSeconds = Fit(bubbleSeconds, 10, 600);
            // Also rounded to two decimals, e.g. 1.234 becomes 1.23, and 3 becomes 2.5.
            petScale = Math.Round(Math.Max(0.6, Math.Min(2.5, petScale)), 2);
            walkSpeed = Math.Max(10, Math.Min(150, walkSpeed));
            claudePort = Fit(claudePort, 1024, 65535);
            claudeDelaySeconds = Fit(claudeDelaySeconds, 3, 600);
            claudeEarlyMinutes = Fit(claudeEarlyMinutes, 0, intervalMinutes);
            waterMinutes = Fit(waterMinutes, 15, 240);
            var ids = new HashSet<string>();
            // Normalize changes each reminder in place and reports whether it is usable. Null and
            // unusable entries are removed before Take, so the cap counts only survivors.
            reminders = (reminders ?? new List<Reminder>()).Where(r => r != null && r.Normalize()).Take(MaxReminders).ToList();
            // Normalize has already replaced blank ids. A repeated id keeps its first holder, and
            // each later holder gets a fresh id.
            foreach (var r in reminders)
                if (!ids.Add(r.id)) r.id = Reminder.NewId();
            if (Array.IndexOf(Characters, character) < 0) character = "rigatoni";
            if (focus != "neck" && focus != "hips" && focus != "custom") focus = "all";
            // Any value other than "none", including null, becomes "drop".
            if (entrance != "none") entrance = "drop";
            if (exercises == null) exercises = new List<string>();
            // Removes nulls and duplicates and keeps the first occurrence in its original order.
            exercises = exercises.Where(x => x != null).Distinct().ToList();
            TimeSpan t;
            // A parsable quiet time is kept exactly as written, not reformatted; only unparsable
            // or null values are reset.
            if (quietStart == null || !TimeSpan.TryParse(quietStart, CultureInfo.InvariantCulture, out t))
                quietStart = "22:00";
            if (quietEnd == null || !TimeSpan.TryParse(quietEnd, CultureInfo.InvariantCulture, out t))
                quietEnd = "07:00";
        }

        /// <summary>
        /// Inclusive clamp, e.g. Fit(2, 5, 240) is 5.
        /// </summary>
        static int Fit(int v, int lo, int hi) { return Math.Max(lo, Math.Min(hi, v)); }
    }

    /// 一筆自訂提醒，存在 config.json 裡。
    public class Reminder
    {
        public string id { get; set; }
        public string text { get; set; }
        public string time { get; set; }       // HH:mm（局部時間）
        public string repeat { get; set; }     // daily、weekdays、days、once
        public List<int> days { get; set; }    // 1=一…7=日，只用在 repeat=days
        public string date { get; set; }       // yyyy-MM-dd，只用在 repeat=once
        public bool enabled { get; set; }

        public const int MaxText = 60;
        /// <summary>
        /// Index is Weekday(day) minus one, so entry 0 is Monday and entry 6 is Sunday.
        /// </summary>
        public static readonly string[] DayNames = L.Zh ? new[] { "一", "二", "三", "四", "五", "六", "日" }
                                                        : new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };

        public Reminder()
        {
            id = NewId(); text = ""; time = "09:00"; repeat = "daily";
            days = new List<int>(); date = ""; enabled = true;
        }

        /// <summary>
        /// A GUID in "N" format is 32 hex digits with no hyphens; the first 12 are kept.
        /// </summary>
        public static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 12); }
        /// <summary>
        /// days is copied into a new list, so editing the clone's days leaves the original
        /// untouched.
        /// </summary>
        public Reminder Clone() { return new Reminder { id = id, text = text, time = time, repeat = repeat,
                                                        days = new List<int>(days ?? new List<int>()), date = date, enabled = enabled }; }

        /// 收口：過長截斷、排程不對就不要
        public bool Normalize()
        {
            // Blank ids and ids longer than 40 characters are replaced, so ids are non-null after
            // normalizing.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 40) id = NewId();
            // Line breaks become spaces, so a reminder always fits on one line. Blank text rejects
            // the reminder, and text over 60 characters is cut.
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length == 0) return false;
            if (text.Length > MaxText) text = text.Substring(0, MaxText);
            TimeSpan t;
            if (!TryTime(time, out t)) return false;
            // Stored in canonical form. Example: "7：05" becomes "07:05".
            time = t.ToString(@"hh\:mm");
            // Example: [3, 9, 1, 3] becomes [1, 3].
            days = (days ?? new List<int>()).Where(d => d >= 1 && d <= 7).Distinct().OrderBy(d => d).ToList();
            // A one-off reminder needs a valid date. The date is rewritten zero-padded so On can
            // compare it as a string.
            if (repeat == "once")
            {
                DateTime d;
                if (!TryDate(date, out d)) return false;
                date = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else
            {
                // Any other value, including null, becomes daily.
                if (repeat != "weekdays" && repeat != "days") repeat = "daily";
                if (repeat == "days" && days.Count == 0) return false; // 一天都沒選 == 永遠不會到
                date = "";
            }
            // days is kept only in days mode, and date only in once mode.
            if (repeat != "days") days = new List<int>();
            return true;
        }

        /// <summary>
        /// Fields that are not strings turn into null through as, and Normalize then rejects or
        /// repairs them. A non-bool enabled, a days value that is not a list, or a day that will
        /// not convert makes the whole entry null, which Parse counts as skipped.
        /// </summary>
        public static Reminder From(Dictionary<string, object> d)
        {
            if (d == null) return null;
            var r = new Reminder();
            try
            {
                object o;
                if (d.TryGetValue("id", out o)) r.id = o as string;
                if (d.TryGetValue("text", out o)) r.text = o as string;
                if (d.TryGetValue("time", out o)) r.time = o as string;
                if (d.TryGetValue("repeat", out o)) r.repeat = o as string;
                if (d.TryGetValue("date", out o)) r.date = o as string;
                if (d.TryGetValue("enabled", out o)) { if (!(o is bool)) return null; r.enabled = (bool)o; }
                if (d.TryGetValue("days", out o) && o != null)
                {
                    if (!(o is System.Collections.IEnumerable) || o is string) return null;
                    r.days = ((System.Collections.IEnumerable)o).Cast<object>().Select(x => Convert.ToInt32(x, CultureInfo.InvariantCulture)).ToList();
                }
            }
            catch { return null; }
            return r.Normalize() ? r : null;
        }

        /// 收 H:mm 或 HH:mm（全形冒號也行）
        public static bool TryTime(string s, out TimeSpan t)
        {
            // Accepts a full-width colon and one- or two-digit hours, e.g. "9:30". The result must
            // be under 24 hours.
            t = TimeSpan.Zero;
            if (s == null) return false;
            var v = s.Trim().Replace("：", ":");
            return TimeSpan.TryParseExact(v, new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out t) && t < TimeSpan.FromDays(1);
        }

        public static bool TryDate(string s, out DateTime d)
        {
            // Slashes become dashes, and month and day may be unpadded. Null becomes empty and
            // fails to parse.
            var v = (s ?? "").Trim().Replace('/', '-');
            return DateTime.TryParseExact(v, new[] { "yyyy-M-d", "yyyy-MM-dd" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        /// 1=星期一…7=星期日
        public static int Weekday(DateTime day) { return day.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)day.DayOfWeek; }

        /// <summary>
        /// Whether the reminder applies on this calendar day. Daily, the fallback, applies on every
        /// day.
        /// </summary>
        bool On(DateTime day)
        {
            var w = Weekday(day);
            if (repeat == "weekdays") return w <= 5;
            if (repeat == "days") return days.Contains(w);
            if (repeat == "once") return date == day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// The most recent occurrence at or before now that is no more than 12 hours old, checking
        /// today and then yesterday. Example: time 23:30 at now 01:00 skips today's future 23:30
        /// and returns yesterday's if On accepts yesterday. A disabled reminder gives null.
        /// </summary>
        public DateTime? Last(DateTime now)
        {
            TimeSpan t;
            if (!enabled || !TryTime(time, out t)) return null;
            for (int back = 0; back <= 1; back++)
            {
                var day = now.Date.AddDays(-back);
                var cand = day + t;
                if (cand <= now && now - cand <= TimeSpan.FromHours(12) && On(day)) return cand;
            }
            return null;
        }

        /// <summary>
        /// Returns the first occurrence strictly after now. Once mode uses its stored date; the
        /// other modes scan today and the next 7 days.
        /// </summary>
        public DateTime? Next(DateTime now)
        {
            TimeSpan t;
            if (!TryTime(time, out t)) return null;
            if (repeat == "once")
            {
                DateTime d;
                if (!TryDate(date, out d)) return null;
                var cand = d.Date + t;
                return cand > now ? cand : (DateTime?)null;
            }
            // Example: weekdays at 09:00, asked on a Friday at 10:00: Friday has passed and
            // Saturday and Sunday fail On, so the result is Monday at ahead 3.
            for (int ahead = 0; ahead <= 7; ahead++)
            {
                var day = now.Date.AddDays(ahead);
                var cand = day + t;
                if (cand > now && On(day)) return cand;
            }
            return null;
        }

        public string RepeatText()
        {
            if (repeat == "weekdays") return L.T("平日", "Weekdays");
            if (repeat == "days")
                return days.Count == 7 ? L.T("每天", "Every day")
                    : L.T("每週", "Weekly ") + string.Join(L.T("、", ", "), days.Select(d => DayNames[d - 1]));
            if (repeat == "once")
            {
                DateTime d;
                return TryDate(date, out d)
                    ? d.ToString("M/d", CultureInfo.InvariantCulture) + L.T("（週", " (") + DayNames[Weekday(d) - 1] + L.T("）單次", "), once")
                    : L.T("單次", "Once");
            }
            return L.T("每天", "Every day");
        }
    }

    /// 寵物記住的位置等（state.json，不歸設定檔管，這是自己的狀態）
    public class PetState
    {
        /// <summary>
        /// After Store.Load this is either "walk" or "fixed".
        /// </summary>
        public string mode { get; set; }
        public bool hasPos { get; set; }
        public double x { get; set; }
        public double y { get; set; }
        public int rotation { get; set; }
        /// <summary>
        /// Empty string when not set; Load replaces null with empty.
        /// </summary>
        public string pausedUntil { get; set; }
        public bool hidden { get; set; }
        public bool introDone { get; set; }
        /// 提醒觸發的紀錄：提醒 id → 那一次觸發的時間。
        public Dictionary<string, string> reminderLast { get; set; }
        /// 行事曆事件提前提示記過了沒
        public Dictionary<string, string> eventsReminded { get; set; }

        /// <summary>
        /// The serializer builds this default object and then overwrites the keys present in the
        /// file, so keys that are absent keep these values. Store.Load repairs nulls afterwards.
        /// </summary>
        public PetState()
        {
            mode = "fixed";
            pausedUntil = "";
            reminderLast = new Dictionary<string, string>();
            eventsReminded = new Dictionary<string, string>();
        }
    }

    public class Store
    {
        /// <summary>
        /// Every file this class reads or writes lives in this folder.
        /// </summary>
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".noodle-pet");
        public static readonly string ConfigFile = Path.Combine(Dir, "config.json");
        static readonly string StateFile = Path.Combine(Dir, "state.json");
        static readonly string LogFile = Path.Combine(Dir, "log.jsonl");
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Written without a BOM; the reads use Encoding.UTF8, which also accepts a file that
        /// starts with one.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// ReloadConfig replaces this object rather than updating it, so a reference taken before a
        /// reload keeps the old values.
        /// </summary>
        public Config Config = new Config();
        public PetState State = new PetState();
        /// <summary>
        /// Null after a clean parse or a successful save; otherwise a readable message from a read
        /// failure or from Parse's warnings.
        /// </summary>
        public string ConfigError;

        public static Store Load()
        {
            // The folder is created before any read or write.
            Directory.CreateDirectory(Dir);
            var s = new Store();
            try
            {
                if (File.Exists(StateFile))
                    s.State = Json.Deserialize<PetState>(File.ReadAllText(StateFile, Encoding.UTF8)) ?? new PetState();
            }
            catch { s.State = new PetState(); }
            if (s.State.mode != "walk") s.State.mode = "fixed";
            if (s.State.pausedUntil == null) s.State.pausedUntil = "";
            if (s.State.reminderLast == null) s.State.reminderLast = new Dictionary<string, string>();
            if (s.State.eventsReminded == null) s.State.eventsReminded = new Dictionary<string, string>();
            // Forced, so the config is read even though configStamp has not been set yet.
            s.ReloadConfig(true);
            return s;
        }

        /// <summary>
        /// Last-write time of the config file seen by the last read or save, in UTC.
        /// </summary>
        DateTime configStamp = DateTime.MinValue;

        /// 重讀設定檔：檔案沒變（又不強制）就不讀；沒有檔就寫一份預設的。
        public bool ReloadConfig(bool force = false)
        {
            // A missing file is recreated from defaults and counts as a change.
            if (!File.Exists(ConfigFile))
            {
                Config = new Config();
                SaveConfig();
                return true;
            }
            var stamp = File.GetLastWriteTimeUtc(ConfigFile);
            // Only the timestamp is compared, so polling is cheap. The stamp is stored before
            // reading, so a file that fails to read is not retried until it changes again.
            if (!force && stamp == configStamp) return false;
            configStamp = stamp;
            string raw;
            try { raw = File.ReadAllText(ConfigFile, Encoding.UTF8); }
            catch (Exception e) { ConfigError = e.Message; return false; }
            Config = Parse(raw, out ConfigError);
            return true;
        }

        /// 讀設定：任一欄格式不對就用那一欄的預設值，並把原因回報出來。
        static Config Parse(string text, out string error)
        {
            // Starts from defaults and overwrites only the keys that are present and well-typed,
            // collecting the names of failed fields.
            var result = new Config();
            var bad = new List<string>();
            int skippedReminders = 0;
            Dictionary<string, object> dict = null;
            try { dict = Json.DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception e)
            {
                error = L.T("格式錯誤，整份改用預設值（", "Malformed; using defaults for everything (") + e.Message + L.T("）", ")");
                result.Clamp();
                return result;
            }
            if (dict == null)
            {
                // Reached when the top level is valid JSON but not an object, e.g. an array or
                // null.
                error = L.T("內容不是 JSON 物件，改用預設值", "The content is not a JSON object; using defaults");
                result.Clamp();
                return result;
            }
            foreach (var prop in typeof(Config).GetProperties())
            {
                object v;
                if (!dict.TryGetValue(prop.Name, out v)) continue;
                // Numeric fields go through Convert.ChangeType, so a quoted number such as "45" is
                // also accepted for an int field.
                try
                {
                    // Any array works, and its items are converted to strings, e.g. [1, "a"]
                    // becomes ["1", "a"].
                    if (prop.PropertyType == typeof(List<string>))
                    {
                        var inner = v as System.Collections.IEnumerable;
                        if (inner == null || v is string) throw new FormatException();
                        prop.SetValue(result, inner.Cast<object>().Select(o =>
                            Convert.ToString(o, CultureInfo.InvariantCulture)).ToList(), null);
                    }
                    else if (prop.PropertyType == typeof(List<Reminder>))
                    {
                        var inner = v as System.Collections.IEnumerable;
                        // A non-array reminders value marks the whole field bad. Inside an array,
                        // bad entries are skipped one by one.
                        if (inner == null || v is string) throw new FormatException();
                        // 讀得到的提醒留著，格式壞的那幾筆略過並回報出來。
                        var restored = new List<Reminder>();
                        foreach (var o in inner)
                        {
                            var r = Reminder.From(o as Dictionary<string, object>);
                            if (r != null) restored.Add(r); else skippedReminders++;
                        }
                        prop.SetValue(result, restored, null);
                    }
                    else
                    {
                        // 字串和 bool 欄位直接判型別，收到別的型別就是格式不對。
                        if (prop.PropertyType == typeof(string))
                        {
                            if (!(v is string)) throw new FormatException();
                            prop.SetValue(result, v, null);
                        }
                        else if (prop.PropertyType == typeof(bool))
                        {
                            if (!(v is bool)) throw new FormatException();
                            prop.SetValue(result, v, null);
                        }
                        else
                            prop.SetValue(result, Convert.ChangeType(v, prop.PropertyType, CultureInfo.InvariantCulture), null);
                    }
                }
                catch { bad.Add(prop.Name); }
            }
            // Clamp runs after every field has been read, so cross-field limits use the parsed
            // interval.
            result.Clamp();
            var warnings = new List<string>();
            if (bad.Count > 0) warnings.Add(L.T("這幾個欄位格式不對，先用預設值：", "These fields are malformed; using defaults: ") + string.Join(L.T("、", ", "), bad));
            if (skippedReminders > 0) warnings.Add(L.T("自訂提醒有 ", "Custom reminders: ") + skippedReminders + L.T(" 筆格式不對，先略過", " malformed, skipped"));
            // Null when nothing was wrong; otherwise the field and reminder warnings joined
            // together.
            error = warnings.Count == 0 ? null : string.Join(L.T("；", "; "), warnings);
            return result;
        }

        public void SaveConfig()
        {
            // Clamping first means the file never holds out-of-range values.
            Config.Clamp();
            var props = typeof(Config).GetProperties();
            var sb = new StringBuilder("{\n");
            for (int i = 0; i < props.Length; i++)
            {
                var v = props[i].GetValue(Config, null);
                var reminders = v as List<Reminder>;
                // 一欄一行、提醒一筆一行，開檔看也看得明白
                sb.Append("  \"").Append(props[i].Name).Append("\": ");
                // Non-empty reminder lists go one per line; every other value, including an empty
                // list, is written by the serializer inline.
                if (reminders != null && reminders.Count > 0)
                {
                    sb.Append("[\n")
                      .Append(string.Join(",\n", reminders.Select(r => "    " + Json.Serialize(r))))
                      .Append("\n  ]");
                }
                else sb.Append(Json.Serialize(v));
                sb.Append(i < props.Length - 1 ? ",\n" : "\n");
            }
            sb.Append("}\n");
            // Recording the new stamp makes the next unforced ReloadConfig skip this file's own
            // write. On failure ConfigError is left as it was.
            try { File.WriteAllText(ConfigFile, sb.ToString(), Utf8); configStamp = File.GetLastWriteTimeUtc(ConfigFile); ConfigError = null; }
            catch (Exception e) { LogError(e); }
        }

        public void SaveState()
        {
            // One-line JSON; a write failure goes to error.log only.
            try { File.WriteAllText(StateFile, Json.Serialize(State), Utf8); }
            catch (Exception e) { LogError(e); }
        }

        /// 記一筆到 log.jsonl（一行一個 JSON 物件）。
        public void Log(string exercise, string outcome, string trigger)
        {
            // ts carries the local offset. CountToday matches raw lines that begin with {"ts":"
            // and today's date, so ts must stay the first key.
            var entry = new Dictionary<string, object> {
                { "ts", DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture) },
                { "exercise", exercise }, { "outcome", outcome }, { "trigger", trigger } };
            try { File.AppendAllText(LogFile, Json.Serialize(entry) + "\n", Utf8); }
            catch (Exception e) { LogError(e); }
        }

        /// 今天做完幾次休息（不含喝水，只算做完的）。
        public int DoneToday() { return CountToday(false); }
        /// 今天喝了幾次水（只算做完的）。
        public int WaterToday() { return CountToday(true); }

        /// <summary>
        /// Counts log lines from today, by local date, with outcome done. water true counts only
        /// exercise "water", and false counts everything else. A missing or unreadable log gives 0.
        /// </summary>
        int CountToday(bool water)
        {
            var prefix = "{\"ts\":\"" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            try
            {
                return !File.Exists(LogFile) ? 0 : File.ReadLines(LogFile)
                    .Count(l => l.StartsWith(prefix) && l.Contains("\"outcome\":\"done\"") && l.Contains("\"exercise\":\"water\"") == water);
            }
            catch { return 0; }
        }

        public static void LogError(Exception e)
        {
            if (e == null) return;
            // Appends the timestamp and the full exception text. Failures here are swallowed, so
            // logging never throws.
            try { File.AppendAllText(Path.Combine(Dir, "error.log"), DateTime.Now.ToString("s") + " " + e + "\n", Utf8); }
            catch { }
        }
    }

    /// 嵌入資源（png 和 json 編進組件裡）。
    static class Res
    {
        /// <summary>
        /// Throws a named FileNotFoundException instead of returning null. Pose images are looked
        /// up as "&lt;character&gt;.&lt;pose&gt;.png".
        /// </summary>
        public static Stream Open(string name)
        {
            var s = typeof(Res).Assembly.GetManifestResourceStream(name);
            if (s == null) throw new FileNotFoundException(L.T("缺少內嵌資源：", "Missing embedded resource: ") + name);
            return s;
        }
        public static bool Has(string name) { return typeof(Res).Assembly.GetManifestResourceInfo(name) != null; }
        /// <summary>
        /// Disposing the reader also closes the resource stream.
        /// </summary>
        public static T Json<T>(string name)
        {
            using (var r = new StreamReader(Open(name), Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<T>(r.ReadToEnd());
        }
    }
}
