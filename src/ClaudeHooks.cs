using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace NoodlePet
{
    /// <summary>
    /// Links and unlinks the pet's three http hooks in Claude Code's user settings. Each hook sits
    /// in a matcher group under "hooks" → event name, as Claude Code's settings hold them:
    /// {"hooks": {"Stop": [{"hooks": [{"type": "http", "url": "…"}]}]}}.
    /// </summary>
    public static class ClaudeHooks
    {
        public static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");

        /// <summary>
        /// Event name and the pet's path: a prompt is sent, a response ends, a response fails.
        /// </summary>
        static readonly string[][] Events = { new[] { "UserPromptSubmit", "prompt" }, new[] { "Stop", "stop" }, new[] { "StopFailure", "stop" } };
        static readonly Regex PetUrl = new Regex(@"^http://127\.0\.0\.1:(\d+)/(prompt|stop)$");
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly Encoding Utf8 = new UTF8Encoding(false);

        static string Url(int port, string path) { return "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/" + path; }

        /// <summary>
        /// "linked", "partial", "none" or "error". notes names what keeps linked hooks from
        /// reaching the pet.
        /// </summary>
        public static string Status(int port, out string problem, out List<string> notes)
        {
            notes = new List<string>();
            string text;
            Dictionary<string, object> root;
            if (!Read(out text, out root, out problem)) return "error";
            if (root == null) return "none";
            int found = Events.Count(e => Hooks(root, e[0]).Any(h => Is(h, Url(port, e[1]))));
            var others = new SortedSet<int>();
            foreach (var e in Events)
                foreach (var h in Hooks(root, e[0]))
                {
                    var m = PetUrl.Match(Field(h, "url") ?? "");
                    int other;
                    if (Field(h, "type") == "http" && m.Success && int.TryParse(m.Groups[1].Value, out other) && other != port) others.Add(other);
                }
            foreach (int other in others)
                notes.Add(L.T("有桌寵的 hook 指向連接埠 " + other + "，桌寵現在聽的是 " + port, "Some of the pet's hooks point at port " + other + ", but the pet listens on " + port));
            object off;
            if (root.TryGetValue("disableAllHooks", out off) && off is bool && (bool)off)
                notes.Add(L.T("Claude Code 設定裡有 \"disableAllHooks\": true，所有 hook 都不會執行", "Claude Code's settings have \"disableAllHooks\": true, so no hook runs"));
            return found == Events.Length ? "linked" : found > 0 ? "partial" : "none";
        }

        /// <summary>
        /// before is the file's text (null with no file); after is the same settings without the
        /// pet's hooks for removePort and, when addPort &gt; 0, with the three for addPort.
        /// </summary>
        public static bool Plan(int removePort, int addPort, out string before, out string after, out string problem)
        {
            Dictionary<string, object> root;
            after = null;
            if (!Read(out before, out root, out problem)) return false;
            if (root == null) root = new Dictionary<string, object>();
            object value;
            var hooks = root.TryGetValue("hooks", out value) ? value as Dictionary<string, object> : null;
            if (hooks == null && value != null)
            {
                problem = L.T("settings.json 裡的 \"hooks\" 不是 JSON 物件", "\"hooks\" in settings.json is not a JSON object");
                return false;
            }
            // Rebuilt in the same order, so everything but the pet's hooks stays where it was.
            var next = new Dictionary<string, object>();
            bool removed = false;
            foreach (var kv in hooks ?? next)
            {
                var e = Events.FirstOrDefault(x => x[0] == kv.Key);
                if (e == null || !(kv.Value is IList)) { next[kv.Key] = kv.Value; continue; }
                string url = Url(removePort, e[1]);
                var groups = new List<object>();
                foreach (var g in (IList)kv.Value)
                {
                    var group = g as Dictionary<string, object>;
                    var all = Inner(g).ToList();
                    var kept = all.Where(h => !Is(h, url)).ToList();
                    if (group == null || kept.Count == all.Count) { groups.Add(g); continue; }
                    removed = true;
                    // A group that only held the pet's hook goes with it.
                    if (kept.Count > 0) { group["hooks"] = kept; groups.Add(group); }
                }
                if (groups.Count > 0) next[kv.Key] = groups;
            }
            if (addPort > 0)
                foreach (var e in Events)
                {
                    string url = Url(addPort, e[1]);
                    var groups = next.TryGetValue(e[0], out value) && value is IList ? ((IList)value).Cast<object>().ToList() : new List<object>();
                    if (groups.Any(g => Inner(g).Any(h => Is(h, url)))) continue;
                    groups.Add(new Dictionary<string, object> { { "hooks", new List<object> { new Dictionary<string, object> { { "type", "http" }, { "url", url } } } } });
                    next[e[0]] = groups;
                }
            if (next.Count > 0 || (hooks != null && !removed)) root["hooks"] = next;
            else root.Remove("hooks");
            var sb = new StringBuilder();
            Write(sb, root, "");
            after = sb.Append('\n').ToString();
            return true;
        }

        /// <summary>
        /// The line diff in order: ' ' unchanged, '-' removed, '+' added.
        /// </summary>
        public static List<KeyValuePair<char, string>> Diff(string before, string after)
        {
            string[] a = Lines(before), b = Lines(after);
            // lcs[i, j] is the longest common run of lines from a[i] and b[j] on.
            var lcs = new int[a.Length + 1, b.Length + 1];
            for (int i = a.Length - 1; i >= 0; i--)
                for (int j = b.Length - 1; j >= 0; j--)
                    lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            var diff = new List<KeyValuePair<char, string>>();
            int x = 0, y = 0;
            while (x < a.Length || y < b.Length)
            {
                if (x < a.Length && y < b.Length && a[x] == b[y]) { diff.Add(new KeyValuePair<char, string>(' ', a[x])); x++; y++; }
                else if (y >= b.Length || (x < a.Length && lcs[x + 1, y] >= lcs[x, y + 1])) diff.Add(new KeyValuePair<char, string>('-', a[x++]));
                else diff.Add(new KeyValuePair<char, string>('+', b[y++]));
            }
            return diff;
        }

        /// <summary>
        /// Writes after, first copying the file Plan read to a backup beside it (backup is null
        /// when there was none). Refuses when the file changed since Plan read it.
        /// </summary>
        public static bool Apply(string before, string after, out string backup, out string problem)
        {
            backup = null;
            try
            {
                string now = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath, Encoding.UTF8) : null;
                if (now != before)
                {
                    problem = L.T("settings.json 在這段時間被改過了，請再試一次", "settings.json changed in the meantime. Please try again");
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                if (before != null)
                {
                    backup = SettingsPath + ".noodle-pet-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".bak";
                    File.Copy(SettingsPath, backup, true);
                }
                File.WriteAllText(SettingsPath, after, Utf8);
                problem = null;
                return true;
            }
            catch (Exception e)
            {
                Store.LogError(e);
                problem = e.Message;
                return false;
            }
        }

        /// <summary>
        /// False when the file can't be read or isn't a JSON object; root is null with no file.
        /// </summary>
        static bool Read(out string text, out Dictionary<string, object> root, out string problem)
        {
            text = null; root = null; problem = null;
            try
            {
                if (!File.Exists(SettingsPath)) return true;
                text = File.ReadAllText(SettingsPath, Encoding.UTF8);
                root = Json.DeserializeObject(text) as Dictionary<string, object>;
                if (root == null) problem = L.T("settings.json 的內容不是 JSON 物件", "settings.json is not a JSON object");
            }
            catch (ArgumentException e) { problem = L.T("settings.json 不是正確的 JSON（", "settings.json is not valid JSON (") + e.Message + L.T("）", ")"); }
            catch (Exception e) { problem = L.T("讀不到 settings.json：", "Can't read settings.json: ") + e.Message; }
            return problem == null;
        }

        static IEnumerable<object> Hooks(Dictionary<string, object> root, string eventName)
        {
            object v;
            var hooks = root.TryGetValue("hooks", out v) ? v as Dictionary<string, object> : null;
            if (hooks == null || !hooks.TryGetValue(eventName, out v) || !(v is IList)) return Enumerable.Empty<object>();
            return ((IList)v).Cast<object>().SelectMany(Inner);
        }

        static IEnumerable<object> Inner(object group)
        {
            var g = group as Dictionary<string, object>;
            object v;
            return g != null && g.TryGetValue("hooks", out v) && v is IList ? ((IList)v).Cast<object>() : Enumerable.Empty<object>();
        }

        static bool Is(object hook, string url) { return Field(hook, "type") == "http" && Field(hook, "url") == url; }

        static string Field(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as string : null;
        }

        static string[] Lines(string s)
        {
            if (string.IsNullOrEmpty(s)) return new string[0];
            return s.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        }

        /// <summary>
        /// Indented JSON, one value a line, so the diff reads well. Strings escape only what JSON
        /// requires, so text the user wrote stays readable.
        /// </summary>
        static void Write(StringBuilder sb, object v, string indent)
        {
            string inner = indent + "  ";
            var d = v as Dictionary<string, object>;
            if (d != null)
            {
                if (d.Count == 0) { sb.Append("{}"); return; }
                sb.Append("{\n");
                int i = 0;
                foreach (var kv in d)
                {
                    sb.Append(inner);
                    Quote(sb, kv.Key);
                    sb.Append(": ");
                    Write(sb, kv.Value, inner);
                    sb.Append(++i < d.Count ? ",\n" : "\n");
                }
                sb.Append(indent).Append('}');
                return;
            }
            if (v is string) { Quote(sb, (string)v); return; }
            if (v is IList)
            {
                var items = ((IList)v).Cast<object>().ToList();
                if (items.Count == 0) { sb.Append("[]"); return; }
                sb.Append("[\n");
                for (int i = 0; i < items.Count; i++)
                {
                    sb.Append(inner);
                    Write(sb, items[i], inner);
                    sb.Append(i < items.Count - 1 ? ",\n" : "\n");
                }
                sb.Append(indent).Append(']');
                return;
            }
            sb.Append(Json.Serialize(v));
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }
}
