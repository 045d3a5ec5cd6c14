using System;
using System.IO;
using Xunit;

// Store, ClaudeHooks and the calendar link share files, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoodlePet.Tests
{
    /// <summary>
    /// Every test starts from an empty profile. The README's test command points HOME at a fresh
    /// temporary folder; this refuses to run against any other, so no real settings are touched.
    /// </summary>
    static class Sandbox
    {
        public static void Reset()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Assert.True(home.StartsWith(Path.GetTempPath().TrimEnd('/')), "HOME must be a temporary folder: " + home);
            foreach (string dir in new[] { Store.Dir, Path.GetDirectoryName(ClaudeHooks.SettingsPath) })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            File.Delete(GoogleCalendar.LinkFile);
        }

        /// <summary>
        /// Makes a hand edit visible to an unforced reload even within the file system's time
        /// resolution.
        /// </summary>
        public static void Edit(string file, string text, int step)
        {
            File.WriteAllText(file, text);
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(step));
        }
    }
}
