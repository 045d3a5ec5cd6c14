using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace NoodlePet.Tests
{
    public class ClaudeHooksTests
    {
        const string Unrelated = "{\n  \"model\": \"opus\",\n  \"hooks\": {\n    \"Stop\": [\n      {\n        \"hooks\": [\n          {\n            \"type\": \"command\",\n            \"command\": \"say 'done' > /dev/null\"\n          }\n        ]\n      }\n    ]\n  }\n}\n";

        public ClaudeHooksTests() { Sandbox.Reset(); }

        static void Write(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ClaudeHooks.SettingsPath));
            File.WriteAllText(ClaudeHooks.SettingsPath, text);
        }

        static string Status(int port, out List<string> notes)
        {
            string problem;
            return ClaudeHooks.Status(port, out problem, out notes);
        }

        static string Change(int removePort, int addPort, out string backup)
        {
            string before, after, problem;
            Assert.True(ClaudeHooks.Plan(removePort, addPort, out before, out after, out problem), problem);
            Assert.True(ClaudeHooks.Apply(before, after, out backup, out problem), problem);
            return before;
        }

        [Fact]
        public void LinkJob_HooksReachThePet_UnlinkLeavesTheRest()
        {
            int port = HookServerTests.FreePort();
            Write(Unrelated);
            List<string> notes;
            Assert.Equal("none", Status(port, out notes));

            string backup;
            Change(0, port, out backup);
            Assert.Equal("linked", Status(port, out notes));
            Assert.Empty(notes);
            Assert.Equal(Unrelated, File.ReadAllText(backup));
            string linked = File.ReadAllText(ClaudeHooks.SettingsPath);
            Assert.Contains("\"model\": \"opus\"", linked);
            Assert.Contains("\"command\": \"say 'done' > /dev/null\"", linked);

            // Claude Code's part: post each hook's input to the URLs the settings now hold.
            var heard = new BlockingCollection<string>();
            var server = new HookServer();
            Assert.True(server.Start(port, (path, sid) => heard.Add(path + "|" + sid)));
            try
            {
                var urls = Regex.Matches(linked, "\"url\": \"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
                Assert.Equal(3, urls.Count);
                foreach (string url in urls) Assert.Equal(200, HookServerTests.Post(url, "{\"session_id\": \"s1\"}"));
                var got = new List<string>();
                string hook;
                while (got.Count < 3 && heard.TryTake(out hook, 5000)) got.Add(hook);
                Assert.Equal(new[] { "prompt|s1", "stop|s1", "stop|s1" }, got.OrderBy(x => x));
            }
            finally { server.Stop(); }

            Change(port, 0, out backup);
            Assert.Equal("none", Status(port, out notes));
            string unlinked = File.ReadAllText(ClaudeHooks.SettingsPath);
            Assert.DoesNotContain("127.0.0.1", unlinked);
            Assert.Contains("\"command\": \"say 'done' > /dev/null\"", unlinked);
            Assert.Contains("\"model\": \"opus\"", unlinked);
        }

        [Fact]
        public void Rules_NoFile_Malformed_Partial_OtherPort_Changed_Diff()
        {
            List<string> notes;
            string before, after, problem, backup;
            Assert.Equal("none", Status(47615, out notes));
            // With no file there is no backup, and the .claude folder is made.
            Assert.Null(Change(0, 47615, out backup));
            Assert.Null(backup);
            Assert.Equal("linked", Status(47615, out notes));

            // Another port: the pet's hooks are there, but not for this one.
            Assert.Equal("none", Status(47616, out notes));
            Assert.Single(notes);
            Assert.Contains("47615", notes[0]);

            // Partial: one of the three taken out by hand.
            string text = File.ReadAllText(ClaudeHooks.SettingsPath);
            int cut = text.IndexOf("\"StopFailure\"");
            Write(text.Substring(0, text.LastIndexOf(',', cut)) + "\n  }\n}\n");
            Assert.Equal("partial", Status(47615, out notes));
            // Repair removes and adds the same port, which gives back the full set once.
            Change(47615, 47615, out backup);
            Assert.Equal("linked", Status(47615, out notes));
            Assert.Equal(3, Regex.Matches(File.ReadAllText(ClaudeHooks.SettingsPath), "127.0.0.1").Count);

            Write("{\"disableAllHooks\": true}");
            Assert.Equal("none", Status(47615, out notes));
            Assert.Single(notes);

            // A file that changed after Plan read it is not overwritten.
            Assert.True(ClaudeHooks.Plan(0, 47615, out before, out after, out problem));
            Write("{}");
            Assert.False(ClaudeHooks.Apply(before, after, out backup, out problem));
            Assert.NotNull(problem);
            Assert.Equal("{}", File.ReadAllText(ClaudeHooks.SettingsPath));

            foreach (string bad in new[] { "{ not json", "[1, 2]", "{\"hooks\": [1]}" })
            {
                Write(bad);
                Assert.False(ClaudeHooks.Plan(0, 47615, out before, out after, out problem));
                Assert.NotNull(problem);
            }
            Write("{ not json");
            Assert.Equal("error", ClaudeHooks.Status(47615, out problem, out notes));
            Assert.NotNull(problem);

            var diff = ClaudeHooks.Diff("a\nb\nc\n", "a\nc\nd\n");
            Assert.Equal(new[] { " a", "-b", " c", "+d" }, diff.Select(d => d.Key + d.Value));
        }
    }
}
