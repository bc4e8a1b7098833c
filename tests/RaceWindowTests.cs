using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace boatrace.Tests
{
    [Collection("stand-ins")]
    public class RaceWindowTests
    {
        readonly StandInFixture standIns;
        public RaceWindowTests(StandInFixture standIns) { this.standIns = standIns; }

        /// <summary>A race two days ahead, too far for the window's own downloads of odds.</summary>
        static レース LaterRace()
        {
            var day = DateTime.Now.AddDays(2).ToString("yyyyMMdd");
            var meeting = 本日のレース.Download本日のレース(true, day).Values.First();
            var table = new Dictionary<int, レース>();
            new Cache($"{day} {(int)meeting.開催場} 6.json").Reset();
            return table[6] = new レース(meeting, meeting.レース一覧[6], table);
        }

        static T PageField<T>(object page, string name)
        {
            for (var type = page.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return (T)field.GetValue(page);
            }
            throw new MissingFieldException(name);
        }

        static void Press(WindowHost<Form_レース> window, string text) =>
            window.Do(f => f.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text == text).PerformClick());

        [Fact]
        public void CardShowsTheRacers()
        {
            var race = LaterRace();
            using (var window = new WindowHost<Form_レース>(() => new Form_レース(race, null)))
            {
                window.Settle();
                var grid = PageField<DataGridView>(window.Field<Page>("page"), "dataGridView");
                var texts = window.Do(f => grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[1].Value)).ToList());
                foreach (var racer in race.選手s) Assert.Contains(texts, t => t.StartsWith(racer.氏名));
            }
            Assert.Null(race.form);
        }

        [Fact]
        public void PickedTrifectaBecomesATestVote()
        {
            var race = LaterRace();
            Assert.NotNull(race.Download３連単());
            var kernel = レース情報.GetInstance();
            using (var window = new WindowHost<Form_レース>(() => new Form_レース(race, null)))
            {
                Press(window, "投票");
                var page = window.Field<Page>("page");
                var odds = PageField<DataGridView>(page, "oddsDataGrid_3");
                window.Do(f => typeof(Form_レース).GetMethod("OddsGridClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(f, new object[] { odds, new DataGridViewCellEventArgs(2, 0) }));
                window.Do(f => window.Field<NumericUpDown>("numericUpDown_金額").Value = 3);
                window.Do(f => window.Field<Button>("button_候補").PerformClick());
                var candidates = window.Field<DataGridView>("candidateGridView");
                Assert.Contains("1-2-3", window.Do(f => candidates.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value).ToList()));
                window.Do(f => window.Field<Button>("button_投票").PerformClick());
            }
            var vote = kernel.GetVotingCandidate(race).Values.Single();
            Assert.True(vote.属性.isテスト);
            Assert.Equal(3, vote.tickets.Single(t => t.kumiban == "1-2-3").amount);
            Assert.Equal(Kachishiki.三連単, vote.tickets.First().kachishiki);
            kernel.DeleteVotingCandidate(vote.id);
        }

        [Fact]
        public void OddsMessageRefreshesTheTrifectaPage()
        {
            var race = LaterRace();
            using (var window = new WindowHost<Form_レース>(() => new Form_レース(race, null)))
            {
                Press(window, "投票");
                var odds = PageField<DataGridView>(window.Field<Page>("page"), "oddsDataGrid_3");
                Assert.Null(window.Do(f => odds[2, 0].Value));
                Assert.NotNull(race.Download３連単());
                window.Do(f => f.PostMessage(Form_レース.UPDATE, 8, 0));
                window.Settle();
                Assert.Equal(race.三連単買い目s["1-2-3"].オッズ, window.Do(f => odds[2, 0].Value));
                Assert.Equal(race.三連単買い目s["6-5-4"].オッズ, window.Do(f => odds[17, 19].Value));
            }
        }
    }
}
