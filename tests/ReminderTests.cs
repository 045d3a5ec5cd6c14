/*
 * Tests Reminder parsing and scheduling, and the Say cards built from reminders and calendar
 * events. Every time is an offset from the fixed Monday midnight, which keeps the weekday rules
 * predictable. Expected text goes through L.T, so the assertions hold in either language.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace NoodlePet.Tests
{
    public class ReminderTests
    {
        // 2026-12-14 is a Monday.
        static readonly DateTime Monday = new DateTime(2026, 12, 14);

        /// <summary>
        /// Fails the test if Normalize rejects the fields, so each schedule case starts from a
        /// valid reminder.
        /// </summary>
        static Reminder At(string time, string repeat, List<int> days = null, string date = "")
        {
            var r = new Reminder { text = "Stand up", time = time, repeat = repeat, days = days ?? new List<int>(), date = date };
            Assert.True(r.Normalize());
            return r;
        }

        [Fact]
        public void From_NormalizesGoodEntries_RejectsBadOnes()
        {
            // From trims the text and turns the newline into a space, pads the hour to 09:05, maps
            // the unknown repeat to daily, ends with no days, and replaces the empty id with a
            // 12-character one.
            var good = Reminder.From(new Dictionary<string, object> {
                { "id", "" }, { "text", "  Call\nmum  " }, { "time", "9:05" }, { "repeat", "sometimes" }, { "days", new object[] { 3, 9 } } });
            Assert.Equal("Call mum", good.text);
            Assert.Equal("09:05", good.time);
            Assert.Equal("daily", good.repeat);
            Assert.Empty(good.days);
            Assert.Equal(12, good.id.Length);

            // Each null case has one bad input: null, blank text, a non-boolean enabled, days
            // given as a string, day 8, or an unparseable once date.
            Assert.Null(Reminder.From(null));
            Assert.Null(Reminder.From(new Dictionary<string, object> { { "text", " " } }));
            Assert.Null(Reminder.From(new Dictionary<string, object> { { "text", "x" }, { "enabled", "yes" } }));
            Assert.Null(Reminder.From(new Dictionary<string, object> { { "text", "x" }, { "days", "135" } }));
            Assert.Null(Reminder.From(new Dictionary<string, object> { { "text", "x" }, { "repeat", "days" }, { "days", new object[] { 8 } } }));
            Assert.Null(Reminder.From(new Dictionary<string, object> { { "text", "x" }, { "repeat", "once" }, { "date", "soon" } }));
            // Text longer than MaxText is cut to that length rather than rejected.
            Assert.Equal(Reminder.MaxText, Reminder.From(new Dictionary<string, object> { { "text", new string('a', 80) } }).text.Length);
        }

        [Fact]
        public void Last_FindsTheLatestOccurrenceWithinTwelveHours()
        {
            var daily = At("09:00", "daily");
            Assert.Equal(Monday.AddHours(9), daily.Last(Monday.AddHours(10)));
            // At 08:00 the previous 09:00 is 23 hours back, outside the twelve-hour window.
            Assert.Null(daily.Last(Monday.AddHours(8)));
            // From Monday 01:00, the 23:30 occurrence is Sunday's, 1.5 hours back across midnight.
            Assert.Equal(Monday.AddDays(-1).AddHours(23.5), At("23:30", "daily").Last(Monday.AddHours(1)));

            var weekdays = At("23:30", "weekdays");
            // Sunday 01:00 looks back at Saturday, which is not a weekday; Saturday 01:00 finds Friday.
            Assert.Null(weekdays.Last(Monday.AddDays(-1).AddHours(1)));
            Assert.Equal(Monday.AddDays(-3).AddHours(23.5), weekdays.Last(Monday.AddDays(-2).AddHours(1)));

            var wednesdays = At("09:00", "days", new List<int> { 3 });
            // The most recent Wednesday 09:00 is days back, so nothing is found.
            Assert.Null(wednesdays.Last(Monday.AddHours(10)));
            Assert.Equal(Monday.AddDays(2).AddHours(9), wednesdays.Last(Monday.AddDays(2).AddHours(10)));

            // A slash-separated date is accepted and stored in dash form.
            var once = At("09:00", "once", date: "2026/12/14");
            Assert.Equal("2026-12-14", once.date);
            Assert.Equal(Monday.AddHours(9), once.Last(Monday.AddHours(10)));
            // The day after its date, a once reminder has no occurrence in the window.
            Assert.Null(once.Last(Monday.AddDays(1).AddHours(10)));

            // Disabling a reminder hides even an occurrence that is due.
            daily.enabled = false;
            Assert.Null(daily.Last(Monday.AddHours(10)));
        }

        [Fact]
        public void Next_FindsTheNextOccurrence()
        {
            Assert.Equal(Monday.AddDays(1).AddHours(9), At("09:00", "daily").Next(Monday.AddHours(10)));
            // Thursday 10:00 is past the time, so the next weekday 09:00 is Friday.
            Assert.Equal(Monday.AddDays(4).AddHours(9), At("09:00", "weekdays").Next(Monday.AddDays(3).AddHours(10)));
            // Day 1 is Monday. Once today's time has passed, the next occurrence is a week later.
            Assert.Equal(Monday.AddDays(7).AddHours(9), At("09:00", "days", new List<int> { 1 }).Next(Monday.AddHours(10)));
            Assert.Equal(Monday.AddHours(9), At("09:00", "once", date: "2026-12-14").Next(Monday.AddHours(8)));
            // Once its time has passed, a once reminder has no next occurrence.
            Assert.Null(At("09:00", "once", date: "2026-12-14").Next(Monday.AddHours(10)));
        }

        [Fact]
        public void Say_ShowsReminderAndEvent()
        {
            var r = At("09:00", "daily");
            var custom = Say.Custom(r, Monday.AddHours(9));
            // The key joins a tag, the reminder id and the due time in ticks, so each occurrence
            // gets its own key.
            Assert.Equal("r|" + r.id + "|" + Monday.AddHours(9).Ticks, custom.Key);
            Assert.Equal("Stand up", custom.Title);
            Assert.Equal(L.T("提醒", "Reminder"), custom.Eyebrow);
            // One minute late shows only the time, while three minutes late adds the was-due
            // prefix.
            Assert.Equal("09:00", custom.When(Monday.AddHours(9).AddMinutes(1)));
            Assert.Equal(L.T("原定 ", "Was due ") + "09:00", custom.When(Monday.AddHours(9).AddMinutes(3)));
            Assert.Null(custom.Detail());

            // The empty title falls back to a placeholder, and the detail joins the start–end
            // range with the location.
            var ev = Say.Event(new CalEvent { Key = "k", Title = "", Location = "Room 3", Start = Monday.AddHours(10), End = Monday.AddHours(11) });
            Assert.Equal("e|k", ev.Key);
            Assert.Equal(L.T("（沒有標題的活動）", "(untitled event)"), ev.Title);
            Assert.Equal(L.T("行事曆", "Calendar"), ev.Eyebrow);
            Assert.Equal("10:00–11:00 · Room 3", ev.Detail());
            // 4.2 minutes early reads as 5, so the count rounds up.
            Assert.Equal(L.T("5 分鐘後開始", "Starts in 5 min"), ev.When(Monday.AddHours(10).AddMinutes(-4.2)));
            Assert.Equal(L.T("現在開始", "Starting now"), ev.When(Monday.AddHours(10).AddMinutes(0.5)));
            // 2.7 minutes after the start reads as 2, so elapsed minutes round down.
            Assert.Equal(L.T("已經開始 2 分鐘", "Started 2 min ago"), ev.When(Monday.AddHours(10).AddMinutes(2.7)));
        }
    }
}
