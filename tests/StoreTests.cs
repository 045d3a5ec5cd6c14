/*
 * Runs Store against the sandboxed profile, which the constructor resets before each test. The
 * tests cover the config file written with defaults on first load and reloads after hand edits.
 * They also cover how bad JSON, wrong types and out-of-range values are reported or corrected, and
 * today's counts read from the log.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace NoodlePet.Tests
{
    public class StoreTests
    {
        public StoreTests() { Sandbox.Reset(); }

        [Fact]
        public void ConfigJob_DefaultsWritten_HandEditReloaded_MalformedFieldNamed()
        {
            var store = Store.Load();
            Assert.True(File.Exists(Store.ConfigFile));
            Assert.Null(store.ConfigError);
            Assert.Equal(30, store.Config.intervalMinutes);
            // Nothing changed on disk, so an unforced reload returns false.
            Assert.False(store.ReloadConfig());

            string text = File.ReadAllText(Store.ConfigFile);
            // Each edit moves the write time further ahead than the last, so every reload sees a
            // newer file.
            Sandbox.Edit(Store.ConfigFile, text.Replace("\"intervalMinutes\": 30", "\"intervalMinutes\": 45"), 5);
            Assert.True(store.ReloadConfig());
            Assert.Equal(45, store.Config.intervalMinutes);
            Assert.Null(store.ConfigError);

            // The wrong-typed snoozeMinutes is named in ConfigError and keeps its default, while
            // the valid character change in the same file still applies.
            Sandbox.Edit(Store.ConfigFile, text.Replace("\"snoozeMinutes\": 10", "\"snoozeMinutes\": \"soon\"")
                                                .Replace("\"character\": \"rigatoni\"", "\"character\": \"penne\""), 10);
            Assert.True(store.ReloadConfig());
            Assert.Contains("snoozeMinutes", store.ConfigError);
            Assert.Equal(10, store.Config.snoozeMinutes);
            Assert.Equal("penne", store.Config.character);
        }

        [Fact]
        public void ConfigRules_WholeFileErrors_BadReminderSkipped_ValuesClamped()
        {
            var store = Store.Load();
            // Unparseable text sets an error and leaves the defaults in place.
            Sandbox.Edit(Store.ConfigFile, "{ not json", 5);
            store.ReloadConfig();
            Assert.NotNull(store.ConfigError);
            Assert.Equal(30, store.Config.intervalMinutes);

            // Valid JSON that is not an object is also a whole-file error.
            Sandbox.Edit(Store.ConfigFile, "[1, 2]", 10);
            store.ReloadConfig();
            Assert.NotNull(store.ConfigError);

            // claudeEarlyMinutes 50 comes back as 10, the interval given here, petScale 9 comes
            // back as 2.5, and the unknown focus becomes all.
            Sandbox.Edit(Store.ConfigFile, "{\"intervalMinutes\": 10, \"claudeEarlyMinutes\": 50, \"petScale\": 9, \"focus\": \"toes\", \"reminders\": ["
                + "{\"text\": \"Lunch\", \"time\": \"12:00\", \"repeat\": \"daily\", \"enabled\": true},"
                + "{\"text\": \"Broken\", \"time\": \"25:00\"}]}", 15);
            store.ReloadConfig();
            // An interval of 10 is accepted and not flagged.
            Assert.DoesNotContain("intervalMinutes", store.ConfigError);
            // The reminder timed 25:00 is skipped, while the valid one is kept.
            Assert.Single(store.Config.reminders);
            Assert.Equal("Lunch", store.Config.reminders[0].text);
            Assert.Equal(10, store.Config.claudeEarlyMinutes);
            Assert.Equal(2.5, store.Config.petScale);
            Assert.Equal("all", store.Config.focus);
        }

        [Fact]
        public void TodaysCounts_OnlyTodaysDoneEntries()
        {
            var store = Store.Load();
            store.Log("chin-tuck", "done", "timer");
            store.Log("scap", "snoozed", "timer");
            store.Log("water", "done", "manual");
            store.Log("water", "ignored", "timer");
            store.Log("walk", "done", "claude");
            string yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A done entry dated yesterday is appended by hand and must not be counted.
            File.AppendAllText(Path.Combine(Store.Dir, "log.jsonl"),
                "{\"ts\":\"" + yesterday + "T10:00:00+00:00\",\"exercise\":\"scap\",\"outcome\":\"done\",\"trigger\":\"timer\"}\n");

            // Only chin-tuck and walk count: done water entries are excluded, and snoozed entries
            // are not done.
            Assert.Equal(2, store.DoneToday());
            // Only the done water entry counts, not the ignored one.
            Assert.Equal(1, store.WaterToday());
        }
    }
}
