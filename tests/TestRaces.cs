/*
 * Fills the kernel's private 今日明日のレース field by reflection, nesting races by day, venue and race
 * number and creating each level on demand. Add and Remove lock on the FieldInfo object, so calls
 * from tests on different threads do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace boatrace.Tests
{
    /// <summary>
    /// Puts races into the kernel's table of the day's races, as its download thread does.
    /// </summary>
    static class TestRaces
    {
        static readonly FieldInfo table = typeof(レース情報).GetField("今日明日のレース", BindingFlags.NonPublic | BindingFlags.Instance);

        public static レース Add(レース race)
        {
            var kernel = レース情報.GetInstance();
            lock (table)
            {
                var days = (Dictionary<DateTime, Dictionary<JyoCode, Dictionary<int, レース>>>)table.GetValue(kernel);
                // The table may still be null, so a new one is created and stored back into the
                // kernel.
                if (days == null) table.SetValue(kernel, days = new Dictionary<DateTime, Dictionary<JyoCode, Dictionary<int, レース>>>());
                // The key is the date part of the closing time, so all races of one day share an
                // entry whatever their hour.
                var day = race.締切予定時刻.Date;
                if (!days.ContainsKey(day)) days[day] = new Dictionary<JyoCode, Dictionary<int, レース>>();
                if (!days[day].ContainsKey(race.開催場)) days[day][race.開催場] = new Dictionary<int, レース>();
                // An existing race with the same number is replaced.
                days[day][race.開催場][race.レース番号] = race;
            }
            return race;
        }

        public static レース Add(DateTime deadline, JyoCode venue, int number) => Add(new レース(deadline, venue, number));

        public static void Remove(レース race)
        {
            lock (table)
            {
                var days = (Dictionary<DateTime, Dictionary<JyoCode, Dictionary<int, レース>>>)table.GetValue(レース情報.GetInstance());
                // The day and venue entries must already exist; for a race that was never added,
                // the indexer throws KeyNotFoundException.
                days[race.締切予定時刻.Date][race.開催場].Remove(race.レース番号);
            }
        }
    }
}
