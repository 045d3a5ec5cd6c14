using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using Xunit;

namespace NoodlePet.Tests
{
    /// <summary>
    /// Syncs through the program's own GoogleCalendar against stubs/apps-script, which runs the
    /// relay script the settings page copies. .NET's default web proxy points at the stand-in,
    /// and its throwaway certificate is accepted in this test alone.
    /// </summary>
    public class CalendarTests : IDisposable
    {
        const string Url = "https://script.google.com/macros/s/AKfycbTestDeploymentId0123456789/exec";
        readonly string dir = Path.Combine(Path.GetTempPath(), "apps-script-" + Guid.NewGuid().ToString("N"));
        readonly Process host;
        readonly IWebProxy proxy = WebRequest.DefaultWebProxy;

        public CalendarTests()
        {
            Sandbox.Reset();
            Directory.CreateDirectory(dir);
            int port = HookServerTests.FreePort();
            string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "apps-script", "server.js"));
            File.WriteAllText(Path.Combine(dir, "data.json"), "{}");
            host = Process.Start(new ProcessStartInfo("node", "\"" + stub + "\" " + port + " \"" + Script + "\" \"" + Data + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.StartsWith("listening", host.StandardOutput.ReadLine());
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => true;
        }

        public void Dispose()
        {
            ServicePointManager.ServerCertificateValidationCallback = null;
            WebRequest.DefaultWebProxy = proxy;
            host.Kill();
            host.WaitForExit();
            Directory.Delete(dir, true);
            File.Delete(GoogleCalendar.LinkFile);
        }

        string Script { get { return Path.Combine(dir, "relay.gs"); } }
        string Data { get { return Path.Combine(dir, "data.json"); } }

        static object Event(string id, string title, DateTime start, DateTime end, bool allDay = false, string status = "OWNER", string transparency = "OPAQUE")
        {
            return new { id, title, location = "Room " + id, start = new DateTimeOffset(start).ToUnixTimeMilliseconds(), end = new DateTimeOffset(end).ToUnixTimeMilliseconds(),
                         allDay, myStatus = status, transparency };
        }

        /// <summary>
        /// Runs the UI thread's queue until the sync's result has been brought back to it.
        /// </summary>
        static void SyncAndWait(GoogleCalendar cal)
        {
            cal.SyncNow();
            Assert.True(cal.Syncing);
            var until = DateTime.Now.AddSeconds(30);
            while (cal.Syncing && DateTime.Now < until)
            {
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                Thread.Sleep(20);
            }
            Assert.False(cal.Syncing);
        }

        [Fact]
        public void Sync_ReadsTickedCalendar_MeetingsAndRemindersFollow_WrongKeyKeepsLastEvents()
        {
            var now = DateTime.Now;
            var today = DateTime.Today;
            File.WriteAllText(Data, new JavaScriptSerializer().Serialize(new
            {
                calendars = new object[]
                {
                    new { id = "me@example.com", name = "Work", primary = true, events = new[]
                    {
                        Event("standup", "Standup", now.AddMinutes(-10), now.AddMinutes(20)),
                        Event("declined", "Declined", now.AddMinutes(-5), now.AddMinutes(10), status: "NO"),
                        Event("free", "Focus time", now.AddMinutes(-5), now.AddMinutes(8), transparency: "TRANSPARENT"),
                        Event("holiday", "Day off", today, today.AddDays(1), allDay: true),
                        Event("review", "Review", now.AddMinutes(5), now.AddMinutes(35)),
                        Event("later", "Next week", now.AddDays(3), now.AddDays(3).AddHours(1)),
                    } },
                    new { id = "team@example.com", name = "Team", primary = false, events = new[] { Event("team", "Team lunch", now.AddMinutes(2), now.AddMinutes(60)) } },
                }
            }));
            var cal = new GoogleCalendar();
            string token = GoogleCalendar.NewToken(), error;
            File.WriteAllText(Script, GoogleCalendar.Script(token));
            Assert.True(cal.Set(new CalendarLink { url = Url, token = token }, out error), error);
            Assert.True(File.Exists(GoogleCalendar.LinkFile));

            SyncAndWait(cal);
            Assert.Null(cal.SyncError);
            Assert.Equal(new[] { "me@example.com|Work|True", "team@example.com|Team|False" }, cal.Calendars.Select(c => c.Id + "|" + c.Name + "|" + c.Primary));
            // Only the primary calendar is read when none is ticked, and only the next 36 hours.
            Assert.Equal(new[] { "Day off", "Declined", "Focus time", "Review", "Standup" }, cal.Events.Select(e => e.Title).OrderBy(t => t, StringComparer.Ordinal));
            Assert.True(cal.Events.Single(e => e.Title == "Day off").AllDay);
            Assert.Equal("Room standup", cal.Events.Single(e => e.Title == "Standup").Location);
            now = DateTime.Now;
            Assert.Equal("Standup", cal.BusyNow(now).Title);
            Assert.Equal(new[] { "Review" }, cal.Due(now).Select(e => e.Title));
            Assert.Equal("Review", cal.NextEvent(now).Title);

            // Ticking the team calendar asks for its events instead.
            var link = cal.Link.Copy();
            link.calendars.Add("team@example.com");
            Assert.True(cal.Set(link, out error), error);
            SyncAndWait(cal);
            Assert.Equal(new[] { "Team lunch" }, cal.Events.Select(e => e.Title));

            // The deployed script holds another key now: the error says so, and the events stay.
            File.WriteAllText(Script, GoogleCalendar.Script(GoogleCalendar.NewToken()));
            SyncAndWait(cal);
            Assert.Equal(L.T("金鑰對不上：請重新複製程式碼貼到 Apps Script，再部署新版本", "The key doesn't match. Copy the code again, paste it into Apps Script and deploy a new version"), cal.SyncError);
            Assert.Equal(new[] { "Team lunch" }, cal.Events.Select(e => e.Title));
        }
    }
}
