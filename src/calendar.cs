using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Threading;

namespace NoodlePet
{
    // The pet's link to Google: the address of a small script the user deploys under their own
    // account, and the token that script checks on every request. Stored in plain text.
    public class CalendarLink
    {
        public string url { get; set; }
        public string token { get; set; }
        public List<string> calendars { get; set; }
        public bool pauseDuringEvents { get; set; }
        // A nudge as an event approaches, so nothing is missed, not just so the pet can hold its
        // tongue while somebody is on a call.
        public bool remind { get; set; }
        public int remindMinutes { get; set; }

        public CalendarLink()
        {
            url = ""; token = ""; calendars = new List<string>();
            pauseDuringEvents = true; remind = true; remindMinutes = 10;
        }
        // Both have to be present: a link with no token reaches a script that refuses every request,
        // and a token against somebody else's address is not something that was ever set up here.
        public bool Linked { get { return GoogleCalendar.ValidUrl(url) && !string.IsNullOrEmpty(token); } }
        public CalendarLink Copy()
        {
            // The calendar list is copied, so ticking boxes on the copy leaves the live link
            // alone.
            return new CalendarLink { url = url, token = token, calendars = calendars.ToList(),
                pauseDuringEvents = pauseDuringEvents, remind = remind, remindMinutes = remindMinutes };
        }
    }

    // One event as the pet uses it, trimmed when it is read rather than at every use of it.
    public class CalEvent
    {
        public string Key;
        public string CalendarId;
        public string Title;
        public string Location;
        public DateTime Start;
        public DateTime End;
        public bool AllDay, Busy, Declined;
    }

    // A calendar the link can see - the pickers itemise these rather than reading the stored
    // events, so an unticked box still has a name to show next to it.
    public class CalInfo
    {
        public string Id, Name;
        public bool Primary;
    }

    internal class CalendarException : Exception
    {
        public CalendarException(string m) : base(m) { }
    }

    // Talks to the user's own Google Calendar through a script they host and deploy under
    // their own account, so the pet never sees a password or a client secret.
    //
    // Sync is a plain POST with a small JSON answer.
    public class GoogleCalendar
    {
        public static readonly string LinkFile = Path.Combine(ProjectDir(), "calendar-link.json");
        static string ProjectDir()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // When run from a "dist" folder, the link file is kept one folder up.
            return string.Equals(Path.GetFileName(dir), "dist", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(dir) : dir;
        }

        public const int ScriptVersion = 1;
        const string Agent = "NoodlePet/" + Program.Version;
        /// <summary>
        /// The deployment id must be at least 20 characters; the a/macros/domain form also allows
        /// addresses under a Workspace domain.
        /// </summary>
        static readonly Regex UrlRule = new Regex(@"^https://script\.google\.com/(macros|a/macros/[A-Za-z0-9.-]+)/s/[A-Za-z0-9_-]{20,}/exec$");
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly Encoding Utf8 = new UTF8Encoding(false);

        public bool Syncing { get; private set; }
        // Sync results are brought back onto the UI thread before this is raised.
        public event Action Changed;

        public CalendarLink Link = new CalendarLink();
        public List<CalEvent> Events = new List<CalEvent>();
        public List<CalInfo> Calendars = new List<CalInfo>();
        public DateTime LastSync = DateTime.MinValue;
        // Set only when the link file was there but would not read: the window says that instead
        // of showing a blank link that looks as though the link was never made.
        public string LinkError;
        public string SyncError;

        /// <summary>
        /// The dispatcher of the constructing thread receives every sync result, so this has to be
        /// created on the UI thread.
        /// </summary>
        readonly Dispatcher ui = Dispatcher.CurrentDispatcher;
        DateTime stamp = DateTime.MinValue;
        DateTime lastTry = DateTime.MinValue;
        int generation;

        public GoogleCalendar()
        {
            Reload(true);
        }

        public static bool ValidUrl(string url)
        {
            return url != null && UrlRule.IsMatch(url.Trim());
        }

        public static string NewToken()
        {
            byte[] bytes = new byte[32];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
            // 32 bytes give 44 Base64 characters with one '=' pad; trimmed and made URL-safe that
            // is 43.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // The Apps Script source with the token filled in.
        public static string Script(string token)
        {
            // Every {{TOKEN}} placeholder in the script is replaced with the same token.
            using (StreamReader r = new StreamReader(Res.Open(L.Zh ? "calendar-relay.gs" : "calendar-relay.en.gs"), Encoding.UTF8))
                return r.ReadToEnd().Replace("{{TOKEN}}", token);
        }

        // Rereads the link file when it changed on disk, or always when forced.
        public bool Reload(bool force = false)
        {
            DateTime now;
            // If the file cannot even be checked, nothing changes and stamp stays, so the next
            // call retries.
            try { now = File.Exists(LinkFile) ? File.GetLastWriteTimeUtc(LinkFile) : DateTime.MinValue; }
            catch { return false; }
            if (!force && now == stamp) return false;
            stamp = now;

            CalendarLink l = new CalendarLink();
            string error = null;
            // A missing file gives the defaults with no LinkError, the same as never linked.
            if (now != DateTime.MinValue)
            {
                try
                {
                    Dictionary<string, object> d = Json.DeserializeObject(File.ReadAllText(LinkFile, Encoding.UTF8)) as Dictionary<string, object>;
                    if (d == null) throw new FormatException(L.T("內容不是 JSON 物件", "The content is not a JSON object"));
                    object v;
                    if (d.TryGetValue("url", out v) && v is string) l.url = ((string)v).Trim();
                    if (d.TryGetValue("token", out v) && v is string) l.token = (string)v;
                    if (d.TryGetValue("calendars", out v) && v is System.Collections.IEnumerable && !(v is string))
                        l.calendars = ((System.Collections.IEnumerable)v).OfType<string>().Where(x => x.Length > 0).Distinct().ToList();
                    if (d.TryGetValue("pauseDuringEvents", out v) && v is bool) l.pauseDuringEvents = (bool)v;
                    if (d.TryGetValue("remind", out v) && v is bool) l.remind = (bool)v;
                    // The serializer can hand back int, long or decimal here; a value outside the
                    // int range throws and is reported as a malformed file.
                    if (d.TryGetValue("remindMinutes", out v) && v != null && !(v is string) && !(v is bool))
                        l.remindMinutes = Convert.ToInt32(v, CultureInfo.InvariantCulture);
                }
                catch (IOException) { stamp = DateTime.MaxValue; return false; }
                catch (Exception e) { error = L.T("連動設定檔格式不對（", "The link settings file is malformed (") + e.Message + L.T("）", ")"); }
            }
            LinkError = error;
            Apply(l);
            return true;
        }

        // Returns (not shows) its failure, so the window can say it somewhere a user reads rather
        // than as a dialog over somebody who is in the middle of somebody else's work.
        public bool Set(CalendarLink next, out string error)
        {
            // Clamped before writing, so the file never holds an out-of-range value: 300 becomes
            // 120 and -5 becomes 0.
            next.remindMinutes = Math.Max(0, Math.Min(120, next.remindMinutes));
            StringBuilder o = new StringBuilder("{\n");
            o.Append("  \"url\": ").Append(Json.Serialize(next.url ?? "")).Append(",\n");
            o.Append("  \"token\": ").Append(Json.Serialize(next.token ?? "")).Append(",\n");
            o.Append("  \"calendars\": ").Append(Json.Serialize(next.calendars)).Append(",\n");
            o.Append("  \"pauseDuringEvents\": ").Append(next.pauseDuringEvents ? "true" : "false").Append(",\n");
            o.Append("  \"remind\": ").Append(next.remind ? "true" : "false").Append(",\n");
            o.Append("  \"remindMinutes\": ").Append(next.remindMinutes.ToString(CultureInfo.InvariantCulture)).Append("\n}\n");
            // Recording the file's own write time keeps the next unforced Reload from rereading
            // what was just written.
            try { File.WriteAllText(LinkFile, o.ToString(), Utf8); stamp = File.GetLastWriteTimeUtc(LinkFile); }
            catch (Exception e) { error = e.Message; Store.LogError(e); return false; }
            error = null; LinkError = null;
            // The object passed in becomes Link itself, so later edits to it change the live link;
            // Copy gives a separate one.
            Apply(next);
            return true;
        }

        // Dropping what was fetched only happens when what is asked of the script changes: a new
        // address asks a different script, and a changed calendar choice asks for other events.
        // A sync already in flight is left alone; its results are discarded because the
        // generation has moved on.
        void Apply(CalendarLink link)
        {
            // Reload does not clamp, so this is where a hand-edited file's value is brought into 0
            // to 120.
            link.remindMinutes = Math.Max(0, Math.Min(120, link.remindMinutes));
            bool reach = link.url != Link.url || link.token != Link.token;
            // The comparison is order-sensitive, so the same calendars ticked in a different order
            // also count as a change and drop the events.
            bool pick = !link.calendars.SequenceEqual(Link.calendars);
            Link = link;
            // Bumping the generation makes the in-flight result stale, and resetting lastTry lets
            // the next Tick fetch for the new link without waiting.
            if (reach || pick) { generation++; Events = new List<CalEvent>(); lastTry = DateTime.MinValue; SyncError = null; }
            // A calendar-choice change alone keeps the calendar list, so the pickers still have
            // names while the new events load.
            if (reach) { Calendars = new List<CalInfo>(); LastSync = DateTime.MinValue; }
            Raise();
        }

        void Raise()
        {
            Action c = Changed;
            if (c != null) c();
        }

        // Every five minutes while linked and not mid-sync. If the clock went back past lastTry,
        // it syncs right away.
        public void Tick(DateTime now)
        {
            // SyncNow and Tick share this guard, so a manual sync still never starts a second
            // request while one is running.
            if (!Link.Linked || Syncing) return;
            // After Apply resets lastTry to MinValue, the gap is huge, so the next tick syncs at
            // once.
            if (lastTry <= now && (now - lastTry).TotalMinutes < 5) return;
            Sync();
        }

        public void SyncNow()
        {
            if (!Link.Linked || Syncing) return;
            Sync();
        }

        void Sync()
        {
            Syncing = true;
            // This is stamped before the request, so a failed sync also waits the full five
            // minutes before the next automatic try.
            lastTry = DateTime.Now;
            int gen = generation;
            // The worker gets its own copy of the address, token and calendar list, so an Apply on
            // the UI thread during the request cannot change what is sent.
            string url = Link.url.Trim(), token = Link.token;
            List<string> cals = Link.calendars.ToList();
            Raise();

            ThreadPool.QueueUserWorkItem(delegate
            {
                List<CalEvent> events = null; List<CalInfo> infos = null; string error = null;
                try { Fetch(url, token, cals, out events, out infos); }
                catch (Exception e) { error = Friendly(e); }
                ui.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                {
                    Syncing = false;
                    // Syncing is cleared whatever the generation, so a link change made
                    // mid-request does not block the next sync.
                    if (gen == generation)
                    {
                        // On failure the last good Events and Calendars stay in place; only
                        // SyncError changes.
                        if (error == null) { Events = events; Calendars = infos; LastSync = DateTime.Now; SyncError = null; }
                        else SyncError = error;
                    }
                    Raise();
                }));
            });
        }

        // One trip returns both the calendars the script can see and the events, since what the
        // pickers itemise and what the pet reads come from the same request.
        static void Fetch(string url, string token, List<string> cals, out List<CalEvent> events, out List<CalInfo> infos)
        {
            if (!ValidUrl(url)) throw new CalendarException(L.T("網址不是 Apps Script 網頁應用程式的網址", "The URL is not an Apps Script web app URL"));
            JavaScriptSerializer j = new JavaScriptSerializer();
            string payload = j.Serialize(new Dictionary<string, object> { { "token", token }, { "calendars", cals }, { "v", ScriptVersion } });
            Dictionary<string, object> root;
            // JavaScriptSerializer throws ArgumentException on text that is not JSON, such as an
            // HTML error page; that is reported as unexpected content.
            try { root = j.DeserializeObject(Post(url, payload)) as Dictionary<string, object>; }
            catch (ArgumentException) { root = null; }
            if (root == null) throw new CalendarException(L.T("Apps Script 回傳的不是預期的內容：確認程式碼有整段貼上，而且部署的是最新版本", "Apps Script returned something unexpected. Check that the whole code was pasted and the latest version is deployed"));

            object v;
            // Only a literal boolean true counts as success; a missing "ok" or the string "true"
            // is a failure.
            if (!(root.TryGetValue("ok", out v) && v is bool && (bool)v))
            {
                string code = root.TryGetValue("error", out v) ? v as string : null;
                if (code == "unauthorized") throw new CalendarException(L.T("金鑰對不上：請重新複製程式碼貼到 Apps Script，再部署新版本", "The key doesn't match. Copy the code again, paste it into Apps Script and deploy a new version"));
                throw new CalendarException(L.T("Apps Script 出錯了：", "Apps Script error: ") + Short(code ?? L.T("沒有說明", "no details"), 120));
            }
            infos = new List<CalInfo>();
            if (root.TryGetValue("calendars", out v) && v is System.Collections.IEnumerable)
                foreach (object o in (System.Collections.IEnumerable)v)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d != null && Str(d, "id").Length > 0) infos.Add(new CalInfo { Id = Str(d, "id"), Name = Short(Str(d, "name"), 80), Primary = Flag(d, "primary", false) });
                }
            events = new List<CalEvent>();
            if (root.TryGetValue("events", out v) && v is System.Collections.IEnumerable)
                foreach (object o in (System.Collections.IEnumerable)v)
                {
                    CalEvent e = ParseEvent(o as Dictionary<string, object>);
                    if (e != null) events.Add(e);
                }
        }

        static CalEvent ParseEvent(Dictionary<string, object> e)
        {
            if (e == null) return null;
            try
            {
                // A missing start or end throws here and drops just this event, not the whole
                // sync.
                CalEvent c = new CalEvent {
                    CalendarId = Str(e, "cal"), Title = Short(Str(e, "title"), 200), Location = Short(Str(e, "location"), 120),
                    Start = FromMs(e["start"]), End = FromMs(e["end"]),
                    AllDay = Flag(e, "allDay", false), Declined = Flag(e, "declined", false)
                };
                // Busy defaults to true when the script omits it, and a declined event is never
                // busy.
                c.Busy = Flag(e, "busy", true) && !c.Declined;
                // An end before the start becomes a zero-length event, which BusyNow can never
                // match because it needs now < End.
                if (c.End < c.Start) c.End = c.Start;
                // The start ticks are part of the key, so two occurrences sharing an id but
                // starting at different times stay distinct.
                c.Key = c.CalendarId + "|" + Str(e, "id") + "|" + c.Start.Ticks.ToString(CultureInfo.InvariantCulture);
                return c;
            }
            catch { return null; }
        }

        /// <summary>
        /// Times are converted to local time here, matching the local DateTime.Now used everywhere
        /// else.
        /// </summary>
        static DateTime FromMs(object v) { return DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(v, CultureInfo.InvariantCulture)).LocalDateTime; }
        static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v is string ? (string)v : ""; }
        static bool Flag(Dictionary<string, object> d, string k, bool fallback) { object v; return d.TryGetValue(k, out v) && v is bool ? (bool)v : fallback; }
        /// <summary>
        /// Line breaks become spaces before the cut; a 130-character location becomes its first 120
        /// characters plus "…".
        /// </summary>
        static string Short(string s, int n) { s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); return s.Length <= n ? s : s.Substring(0, n) + "…"; }

        // Apps Script answers the POST with a redirect to a googleusercontent address, which is
        // followed by hand so it can be checked first.
        static string Post(string url, string json)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST"; req.ContentType = "application/json; charset=utf-8"; req.UserAgent = Agent;
            req.AllowAutoRedirect = false;
            req.Timeout = req.ReadWriteTimeout = 20000;
            byte[] body = Utf8.GetBytes(json);
            req.ContentLength = body.Length;
            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);

            using (HttpWebResponse res = Respond(req))
            {
                int code = (int)res.StatusCode;
                // Any status outside 300 to 399 is read as the answer; error statuses have already
                // been thrown by Respond.
                if (code < 300 || code >= 400) return Read(res);
                Uri next;
                // The redirect is only followed to an HTTPS address on Google's content host.
                if (!Uri.TryCreate(res.Headers["Location"] ?? "", UriKind.Absolute, out next) || next.Scheme != Uri.UriSchemeHttps)
                    throw new CalendarException(L.T("Apps Script 轉址的網址不對", "Apps Script redirected to an invalid URL"));
                // Checked before the content-host rule so a sign-in redirect gets its own message
                // instead of "unknown site".
                if (next.Host == "accounts.google.com")
                    throw new CalendarException(L.T("Apps Script 要求登入：部署時「誰可以存取」要選「所有人」", "Apps Script asks for sign-in: set “Who has access” to “Anyone” when deploying"));
                if (!next.Host.EndsWith(".googleusercontent.com", StringComparison.OrdinalIgnoreCase))
                    throw new CalendarException(L.T("Apps Script 轉址到不認識的網站（", "Apps Script redirected to an unknown site (") + next.Host + L.T("），先停止", "); stopped"));

                // The redirected request has no method set, so it goes out as a GET with no body.
                HttpWebRequest again = (HttpWebRequest)WebRequest.Create(next);
                again.UserAgent = Agent; again.AllowAutoRedirect = false;
                again.Timeout = again.ReadWriteTimeout = 20000;
                // A second redirect is not followed; its body is read as it is.
                using (HttpWebResponse r = Respond(again)) return Read(r);
            }
        }

        // Error statuses come back as exceptions carrying the response; they are turned into
        // readable messages here.
        static HttpWebResponse Respond(HttpWebRequest req)
        {
            try { return (HttpWebResponse)req.GetResponse(); }
            catch (WebException e)
            {
                HttpWebResponse res = e.Response as HttpWebResponse;
                // With no response, such as a DNS or connection failure, the original WebException
                // is rethrown so Friendly can sort it by Status.
                if (res == null) throw;
                int code = (int)res.StatusCode;
                // The status is taken first, because the response is disposed before the exception
                // is thrown.
                res.Dispose();
                if (code == 401 || code == 403) throw new CalendarException(L.T("Apps Script 拒絕存取（", "Apps Script denied access (") + code + L.T("）：部署時「誰可以存取」要選「所有人」", "): set “Who has access” to “Anyone” when deploying"));
                if (code == 404) throw new CalendarException(L.T("找不到這個 Apps Script（404）：確認網址是部署後拿到的 …/exec，而且部署還在", "Apps Script not found (404): check that the URL is the …/exec one from deployment and the deployment still exists"));
                throw new CalendarException(L.T("Apps Script 回應錯誤（", "Apps Script responded with an error (") + code + L.T("），稍後會自動再試", "); will retry automatically"));
            }
        }

        static string Read(HttpWebResponse res)
        {
            using (Stream a = res.GetResponseStream())
            using (MemoryStream m = new MemoryStream())
            {
                byte[] b = new byte[8192]; int n;
                // The limit is 2,097,152 bytes, checked after each write, so at most one 8192-byte
                // buffer beyond it is read before stopping.
                while ((n = a.Read(b, 0, b.Length)) > 0) { m.Write(b, 0, n); if (m.Length > 2 * 1048576L) throw new CalendarException(L.T("Apps Script 回傳的資料太大", "Apps Script returned too much data")); }
                return Utf8.GetString(m.ToArray());
            }
        }

        static string Friendly(Exception e)
        {
            if (e is CalendarException) return e.Message;
            WebException w = e as WebException;
            if (w != null)
            {
                if (w.Status == WebExceptionStatus.NameResolutionFailure || w.Status == WebExceptionStatus.ConnectFailure) return L.T("連不上網路，稍後會自動再試", "No network. Will retry automatically");
                if (w.Status == WebExceptionStatus.Timeout) return L.T("Google 太久沒回應，稍後會自動再試", "Google took too long to respond. Will retry automatically");
                if (w.Status == WebExceptionStatus.TrustFailure || w.Status == WebExceptionStatus.SecureChannelFailure) return L.T("安全連線失敗（可能是公司網路或防毒擋住了），稍後會自動再試", "Secure connection failed (a company network or antivirus may be blocking it). Will retry automatically");
            }
            // Only errors without a readable message of their own are logged.
            Store.LogError(e);
            return L.T("同步失敗：", "Sync failed: ") + Short(e.Message, 120);
        }

        // The busy, timed event going on now; the one ending soonest if several overlap.
        public CalEvent BusyNow(DateTime now)
        {
            return Events.Where(e => e.Busy && !e.AllDay && e.Start <= now && now < e.End).OrderBy(e => e.End).FirstOrDefault();
        }

        // Timed, not-declined events from the reminder lead time before they start until five
        // minutes after.
        public IEnumerable<CalEvent> Due(DateTime now)
        {
            if (!Link.Linked || !Link.remind) return Enumerable.Empty<CalEvent>();
            // With remindMinutes 10 and a start at 14:00, the event is due from 13:50 until just
            // before 14:05; with 0 it is due only from 14:00 on. Events marked free still remind.
            return Events.Where(e => !e.AllDay && !e.Declined && e.Start.AddMinutes(-Link.remindMinutes) <= now && now < e.Start.AddMinutes(5)).ToList();
        }

        // The next timed, not-declined event that has not started yet.
        public CalEvent NextEvent(DateTime now)
        {
            // Strictly after now, so an event starting this very moment is no longer the next one.
            return Events.Where(e => !e.AllDay && !e.Declined && e.Start > now).OrderBy(e => e.Start).FirstOrDefault();
        }
    }
}
