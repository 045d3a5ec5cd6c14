/*
 * Builds one prompt, either from a custom reminder at a given time or from a calendar event, and
 * formats its timing text. Each one gets a key that tells its occurrences apart.
 */
using System;

namespace NoodlePet
{
    public class Say
    {
        public string Key;
        public string Kind;     // event · custom
        public string Title;
        public string Place;
        public DateTime Due;
        public DateTime At, End;
        public bool IsEvent;

        /// <summary>
        /// The key includes the occurrence's ticks, so one reminder firing at two different times
        /// gets two distinct keys.
        /// </summary>
        public static Say Custom(Reminder r, DateTime at)
            => new Say { Key = "r|" + r.id + "|" + at.Ticks, Kind = "custom", Title = r.text, Due = at, At = at };

        public static Say Event(CalEvent e) => new Say
        {
            Key = "e|" + e.Key, Kind = "event", IsEvent = true,
            Title = string.IsNullOrEmpty(e.Title) ? L.T("（沒有標題的活動）", "(untitled event)") : e.Title,
            Place = e.Location,
            Due = DateTime.Now,
            At = e.Start, End = e.End
        };

        public string Eyebrow => IsEvent ? L.T("行事曆", "Calendar") : L.T("提醒", "Reminder");

        public string When(DateTime now)
        {
            if (IsEvent)
            {
                // Example: 4.2 minutes left shows 5 minutes. Anything from just over -1 up to
                // below 0.5 counts as starting now. At -3.7 it shows started 3 minutes ago.
                double left = (At - now).TotalMinutes;
                if (left >= 0.5)  return L.T(Math.Ceiling(left) + " 分鐘後開始", "Starts in " + Math.Ceiling(left) + " min");
                if (left > -1)    return L.T("現在開始", "Starting now");
                return L.T("已經開始 " + Math.Floor(-left) + " 分鐘", "Started " + Math.Floor(-left) + " min ago");
            }
            // A reminder shown more than two minutes after its time gets the "was due" prefix.
            if (now - At > TimeSpan.FromMinutes(2))
                return L.T("原定 ", "Was due ") + At.ToString("HH:mm");
            return At.ToString("HH:mm");
        }

        public string Detail()
        {
            // Only events have a detail line of time range and optional place. Reminders return
            // null.
            if (!IsEvent) return null;
            string t = At.ToString("HH:mm") + "–" + End.ToString("HH:mm");
            return string.IsNullOrEmpty(Place) ? t : t + " · " + Place;
        }
    }
}
