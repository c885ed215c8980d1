using System;
using System.Collections.Generic;

namespace dradaria.agent.framework
{
    /// <summary>
    /// A cron schedule as the server sends it for discovery jobs and run-later tasks:
    /// "minute hour day-of-month month day-of-week" (Quartz's form "second minute hour day month weekday [year]"
    /// is read too: its seconds and year are dropped and '?' means any). Fields take *, lists, ranges and /steps.
    /// </summary>
    [Serializable]
    public class CronSchedule
    {
        private readonly bool[] minutes = new bool[60];
        private readonly bool[] hours = new bool[24];
        private readonly bool[] days = new bool[32];
        private readonly bool[] months = new bool[13];
        private readonly bool[] weekdays = new bool[7];
        private readonly bool anyDay;
        private readonly bool anyWeekday;

        public CronSchedule(string expression)
        {
            if (string.IsNullOrEmpty(expression))
            {
                throw new FormatException("Empty cron expression");
            }
            List<string> fields = new List<string>(expression.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            if (fields.Count == 6 || fields.Count == 7)
            {
                fields.RemoveAt(0);
                if (fields.Count == 6)
                {
                    fields.RemoveAt(5);
                }
            }
            if (fields.Count != 5)
            {
                throw new FormatException("Invalid cron expression: " + expression);
            }
            Parse(fields[0], minutes, 0, 59);
            Parse(fields[1], hours, 0, 23);
            anyDay = Parse(fields[2], days, 1, 31);
            Parse(fields[3], months, 1, 12);
            anyWeekday = Parse(fields[4].Replace("7", "0"), weekdays, 0, 6);
        }

        /// <summary>The first time strictly after 'after' (to the minute) that the schedule fires, or null when none within 5 years.</summary>
        public DateTime? NextAfter(DateTime after)
        {
            DateTime t = new DateTime(after.Year, after.Month, after.Day, after.Hour, after.Minute, 0, after.Kind).AddMinutes(1);
            DateTime limit = after.AddYears(5);
            while (t < limit)
            {
                if (!months[t.Month] || !DayMatches(t))
                {
                    t = new DateTime(t.Year, t.Month, t.Day, 0, 0, 0, t.Kind).AddDays(1);
                    continue;
                }
                if (!hours[t.Hour])
                {
                    t = new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0, t.Kind).AddHours(1);
                    continue;
                }
                if (!minutes[t.Minute])
                {
                    t = t.AddMinutes(1);
                    continue;
                }
                return t;
            }
            return null;
        }

        private bool DayMatches(DateTime t)
        {
            bool dayOk = days[t.Day];
            bool weekdayOk = weekdays[(int)t.DayOfWeek];
            if (anyDay || anyWeekday)
            {
                return dayOk && weekdayOk;
            }
            // cron: when both fields are restricted, either one matching is enough
            return dayOk || weekdayOk;
        }

        // Returns true when the field is a plain wildcard.
        private static bool Parse(string field, bool[] set, int min, int max)
        {
            bool any = field == "*" || field == "?";
            foreach (string part in field.Split(','))
            {
                string range = part;
                int step = 1;
                int slash = part.IndexOf('/');
                if (slash >= 0)
                {
                    range = part.Substring(0, slash);
                    step = int.Parse(part.Substring(slash + 1));
                }
                int from, to;
                if (range == "*" || range == "?")
                {
                    from = min;
                    to = max;
                }
                else if (range.IndexOf('-') > 0)
                {
                    string[] ends = range.Split('-');
                    from = int.Parse(ends[0]);
                    to = int.Parse(ends[1]);
                }
                else
                {
                    from = int.Parse(range);
                    to = slash >= 0 ? max : from;
                }
                if (from < min || to > max || from > to || step < 1)
                {
                    throw new FormatException("Cron field out of range: " + field);
                }
                for (int i = from; i <= to; i += step)
                {
                    set[i] = true;
                }
            }
            return any;
        }
    }
}
