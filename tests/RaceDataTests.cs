/*
 * Tests race data end to end against the fixture's race data site. They list a day's venues, build
 * レース objects, download odds, predictions and results, write and read the race cache, and check
 * how a licence refusal is parsed. ClosedRace is the shared entry point and is also used by the
 * script tests. It resets the race's cache file before building the race, so data saved by an
 * earlier run is not picked up. The shared collection fixture starts the servers and points the
 * address settings at them before any test here runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Custom;
using Xunit;

namespace boatrace.Tests
{
    [Collection("stand-ins")]
    public class RaceDataTests
    {
        readonly StandInFixture standIns;
        public RaceDataTests(StandInFixture standIns) { this.standIns = standIns; }

        /// <summary>A race of a past day, through the program's own download code.</summary>
        internal static レース ClosedRace(string day, JyoCode venue = JyoCode.トップページ, int number = 5)
        {
            var venues = 本日のレース.Download本日のレース(true, day);
            // JyoCode.トップページ serves as "no venue chosen" and picks the first meeting listed.
            var meeting = venue == JyoCode.トップページ ? venues.Values.First() : venues[venue];
            var races = new Dictionary<int, レース>();
            // Clears the cache file named by day, venue number and race number before the race is
            // built.
            new Cache($"{day} {(int)meeting.開催場} {number}.json").Reset();
            // The race is stored under its number in the same dictionary that its constructor was
            // given.
            return races[number] = new レース(meeting, meeting.レース一覧[number], races);
        }

        [Fact]
        public void DayVenuesBecomeRacesWithSixNamedRacers()
        {
            var venues = 本日のレース.Download本日のレース(true, "20310304");
            // The site is expected to list six venues for this day, each with twelve races.
            Assert.Equal(6, venues.Count);
            foreach (var meeting in venues.Values)
            {
                Assert.Equal(12, meeting.レース一覧.Count);
                Assert.False(string.IsNullOrEmpty(meeting.タイトル));
                var races = new Dictionary<int, レース>();
                var race = new レース(meeting, meeting.レース一覧[1], races);
                Assert.Equal(6, race.選手s.Length);
                Assert.All(race.選手s, r => Assert.False(string.IsNullOrEmpty(r.氏名)));
                Assert.Equal(meeting.締切予定時刻, race.締切予定時刻);
            }
        }

        [Fact]
        public void TrifectaOddsFillAllCombinations()
        {
            var race = ClosedRace("20310305");
            Assert.NotNull(race.Download３連単());
            // 120 is 6 × 5 × 4, every ordered choice of three boats from six.
            Assert.Equal(120, race.三連単買い目s.Count);
            // The most popular trifecta must be the one with the lowest odds, and its rank must be
            // 1.
            Assert.Equal(race.三連単買い目s.Values.Min(d => d.オッズ), race.三連単人気s[0].オッズ);
            Assert.Equal(1, race.三連単人気s[0].人気);
            Assert.NotNull(race.Download単連勝());
            // 複勝 holds one entry per boat.
            Assert.Equal(6, race.複勝買い目s.Count);
            Assert.NotNull(race.複勝買い目("1"));
        }

        [Fact]
        public void PredictionMarksAndRacerFigures()
        {
            var race = ClosedRace("20310306");
            Assert.NotNull(race.Download予想());
            Assert.Equal(5, race.予想フォーカス.Count);
            // The first character of a 予想フォーカス entry is a boat digit. Subtracting '1' maps
            // '1'..'6' to index 0..5, so '3' gives 2, and the ◎ mark must name that racer.
            Assert.Equal(race.選手s[race.予想フォーカス[0][0] - '1'], race.印s["◎"]);
            Assert.All(race.選手s, r => Assert.True(0 < r.全国勝率 && 0 < r.体重 && r.今節結果.Count == 2));
            race.CacheWrite();
            // A fresh race built from closing time, venue and number must read back what
            // CacheWrite saved; the check compares the racers' 全国勝率.
            var again = new レース(race.締切予定時刻, race.開催場, race.レース番号);
            again.CacheRead();
            Assert.Equal(race.選手s.Select(r => r.全国勝率), again.選手s.Select(r => r.全国勝率));
            // A racer slot left empty by the card is passed over when the course records start.
            race.選手s[0] = null;
            // Starting from a nonzero goal shows that the call recounts it: no download may start,
            // and the goal must end at 0.
            race.goalコース別成績 = 1;
            Assert.False(race.CreateDownloadThreadコース別成績());
            Assert.Equal(0, race.goalコース別成績);
        }

        [Fact]
        public void ClosedRaceHasResultAndPayouts()
        {
            // Three days back keeps the race in the past, so it has a result and payouts.
            var day = DateTime.Now.AddDays(-3).ToString("yyyyMMdd");
            var race = ClosedRace(day);
            Assert.NotNull(race.Download３連単());
            Assert.NotNull(race.Download結果());

            // The expected finishing order comes from the site's own record of the race, looked up
            // by day, venue number and race number.
            var order = standIns.site.Order(standIns.site.GetRace(DateTime.ParseExact(day, "yyyyMMdd", null), (int)race.開催場, race.レース番号));
            Assert.Equal(order.Select(l => (Lane)l), race.着順.Select(c => c.枠));
            string winner = $"{order[0]}-{order[1]}-{order[2]}";
            Assert.Equal(winner, race.三連単払戻.Single().勝ち目);
            // The payout is rounded from the odds: odds of 12.34 give 123.4, which rounds to 123
            // and then becomes 1230.
            Assert.Equal((int)Math.Round(race.三連単買い目s[winner].オッズ * 10) * 10, race.三連単払戻.Single().払戻金);
            Assert.Equal(3, race.拡連複払戻.Count);
            Assert.Equal(2, race.複勝払戻.Count);
            Assert.Equal(6, race.スタート情報.Count);
        }

        [Fact]
        public void LicenceRefusalIsParsed()
        {
            // The fixture's licence server is expected to refuse. isAuthOK must stay false,
            // options must still be filled, and the expiry must be the Unix epoch shifted by the
            // local UTC offset.
            BrivoNia.AuthBDID();
            Assert.False(BrivoNia.isAuthOK);
            Assert.NotNull(BrivoNia.options);
            Assert.Equal(new DateTime(1970, 1, 1) + TimeZoneInfo.Local.GetUtcOffset(DateTime.Now), BrivoNia.dateOfExpiry);
        }
    }
}
