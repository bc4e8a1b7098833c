/*
 * Drives the race window (Form_レース) and the main window through WindowHost's Do, Field and Settle.
 * Each test takes a race two days ahead from LaterRace, clicks page buttons by their text, and
 * reads private grids and pages by reflection through PageField. Some tests invoke private click
 * handlers directly. The checks cover the racer card, a trifecta picked in the odds grid becoming
 * a test vote in the kernel, the main window's vote list driving the vote results page, an odds
 * message refreshing the grid, and a bet type change dropping picks from rows it hides. Votes are
 * removed from the shared kernel at the end of each test.
 */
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
        internal static レース LaterRace()
        {
            var day = DateTime.Now.AddDays(2).ToString("yyyyMMdd");
            var meeting = 本日のレース.Download本日のレース(true, day).Values.First();
            var table = new Dictionary<int, レース>();
            // The cache of race 6 is reset so the race starts without saved data, and the race is
            // then stored under 6 in the table it was given.
            new Cache($"{day} {(int)meeting.開催場} 6.json").Reset();
            return table[6] = new レース(meeting, meeting.レース一覧[6], table);
        }

        static T PageField<T>(object page, string name)
        {
            // The walk goes up through the base types because GetField with NonPublic does not
            // return private fields declared on a base class. The first match, from the most
            // derived type, wins.
            for (var type = page.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return (T)field.GetValue(page);
            }
            // Throws with the field's name when no type in the chain has it, instead of returning
            // a default.
            throw new MissingFieldException(name);
        }

        /// <summary>
        /// Clicks the first button with this text in any FlowLayoutPanel placed directly on the
        /// form, running inside Do. First throws when no button matches.
        /// </summary>
        static void Press(WindowHost<Form_レース> window, string text) =>
            window.Do(f => f.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text == text).PerformClick());

        [Fact]
        public void CardShowsTheRacers()
        {
            var race = LaterRace();
            using (var window = new WindowHost<Form_レース>(() => new Form_レース(race, null)))
            {
                window.Settle();
                // The bar of boxes and page buttons ends above the pages.
                Assert.True(window.Do(f => f.Controls.OfType<FlowLayoutPanel>().First().Bottom <= f.subGridTop));
                var grid = PageField<DataGridView>(window.Field<Page>("page"), "dataGridView");
                // Column 1 holds the racer text. Each racer's 氏名 only has to begin some cell,
                // because a cell may hold more after the name.
                var texts = window.Do(f => grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[1].Value)).ToList());
                foreach (var racer in race.選手s) Assert.Contains(texts, t => t.StartsWith(racer.氏名));
            }
            // After the window is closed, race.form must be null again.
            Assert.Null(race.form);
        }

        [Fact]
        public void PickedTrifectaBecomesATestVote()
        {
            var race = LaterRace();
            // The test downloads the odds itself, because this race's window does not fetch them.
            Assert.NotNull(race.Download３連単());
            var kernel = レース情報.GetInstance();
            using (var window = new WindowHost<Form_レース>(() => new Form_レース(race, null)))
            {
                Press(window, "投票");
                var page = window.Field<Page>("page");
                var odds = PageField<DataGridView>(page, "oddsDataGrid_3");
                // The private handler receives a click on column 2, row 0 of the trifecta grid,
                // which picks 1-2-3.
                window.Do(f => typeof(Form_レース).GetMethod("OddsGridClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(f, new object[] { odds, new DataGridViewCellEventArgs(2, 0) }));
                window.Do(f => window.Field<NumericUpDown>("numericUpDown_金額").Value = 3);
                window.Do(f => window.Field<Button>("button_候補").PerformClick());
                var candidates = window.Field<DataGridView>("candidateGridView");
                Assert.Contains("1-2-3", window.Do(f => candidates.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value).ToList()));
                // One ticket with 3 in the amount box shows as 300円, so the box counts in hundreds
                // of yen.
                Assert.Equal("1点 300円", window.Do(f => window.Field<Label>("label_候補").Text));
                window.Do(f => window.Field<Button>("button_投票").PerformClick());
            }
            // The vote is read from the kernel after the window closes. It must be a test vote
            // holding 1-2-3 at amount 3, and it is then deleted because GetInstance hands every
            // test the same kernel.
            var vote = kernel.GetVotingCandidate(race).Values.Single();
            Assert.True(vote.属性.isテスト);
            Assert.Equal(3, vote.tickets.Single(t => t.kumiban == "1-2-3").amount);
            Assert.Equal(Kachishiki.三連単, vote.tickets.First().kachishiki);
            kernel.DeleteVotingCandidate(vote.id);
        }

        [Fact]
        public void VoteResultsFollowTheMainWindowsVoteList()
        {
            // The race is put into the kernel's day table before the main window opens it.
            var race = TestRaces.Add(LaterRace());
            var kernel = レース情報.GetInstance();
            using (var main = new WindowHost<Form_メイン>(() => new Form_メイン()))
            {
                main.Do(f => f.BootForm_レース(race));
                // The window opened by BootForm_レース is read back from race.form. Its controls are
                // then touched inside main.Do.
                var window = race.form;
                main.Do(f => window.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text == "投票結果").PerformClick());
                var grid = PageField<DataGridView>(PageField<Page>(window, "page"), "dataGridView");
                // The 適用 column shows that the vote results page is the one displayed.
                Assert.Contains("適用", main.Do(f => grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText).ToList()));

                // A test vote holding one 三連単 ticket for 1-2-3 at amount 1.
                var vote = new 投票(race, new 投票属性(true), new List<舟券> { new 舟券(Kachishiki.三連単, "1-2-3", 1) }, 0, null, 0, 10000);
                kernel.AddCandidate(new List<投票> { vote });
                // The grid is checked only after UPDATE_VOTING_STAND_BY_LIST is posted and Settle
                // lets the message be handled. The same pair follows the deletion, taking the row
                // count from 1 back to 0.
                main.Do(f => f.PostMessage((int)Form_メイン.MSG.UPDATE_VOTING_STAND_BY_LIST, 0, 0));
                main.Settle();
                Assert.Equal(1, main.Do(f => grid.RowCount));
                kernel.DeleteVotingCandidate(vote.id);
                main.Do(f => f.PostMessage((int)Form_メイン.MSG.UPDATE_VOTING_STAND_BY_LIST, 0, 0));
                main.Settle();
                Assert.Equal(0, main.Do(f => grid.RowCount));
            }
        }

        [Fact]
        public void OddsMessageRefreshesTheTrifectaPage()
        {
            var race = LaterRace();
            using (var window = new WindowHost<Form_レース>(() => new Form_レース(race, null)))
            {
                Press(window, "投票");
                var odds = PageField<DataGridView>(window.Field<Page>("page"), "oddsDataGrid_3");
                // Before any download, the cell for 1-2-3 is empty.
                Assert.Null(window.Do(f => odds[2, 0].Value));
                Assert.NotNull(race.Download３連単());
                // Posting UPDATE with a first argument of 8 must refill the trifecta grid from the
                // odds just downloaded; Settle lets the message be handled first.
                window.Do(f => f.PostMessage(Form_レース.UPDATE, 8, 0));
                window.Settle();
                Assert.Equal(race.三連単買い目s["1-2-3"].オッズ, window.Do(f => odds[2, 0].Value));
                // The grid indexer is [column, row]: column 2 of row 0 holds 1-2-3, and column 17
                // of row 19 holds 6-5-4.
                Assert.Equal(race.三連単買い目s["6-5-4"].オッズ, window.Do(f => odds[17, 19].Value));
                // The lower ten rows are labelled with their third boats too.
                Assert.Equal(4, window.Do(f => odds[16, 19].Value));
            }
        }

        [Fact]
        public void BetTypeChangeDropsThePicksOfRowsItHides()
        {
            var race = LaterRace();
            Assert.NotNull(race.Download３連単());
            Assert.NotNull(race.Download２連単複());
            using (var window = new WindowHost<Form_レース>(() => new Form_レース(race, null)))
            {
                Press(window, "投票");
                // Switching to the popularity method brings up popularityGridView, where row 15 is
                // then picked under the current bet type.
                window.Do(f => window.Field<ComboBox>("comboBox_投票方法").SelectedItem = VoteMethod.オッズ人気順投票);
                var popularity = window.Field<DataGridView>("popularityGridView");
                var click = typeof(Form_レース).GetMethod("PopularityGridClick", BindingFlags.NonPublic | BindingFlags.Instance);
                window.Do(f => click.Invoke(f, new object[] { popularity, new DataGridViewCellEventArgs(1, 15) }));
                // 二連複 has only 6 × 5 / 2 = 15 combinations, rows 0 to 14, so the row 15 pick is
                // hidden and must be dropped. Only the row 0 pick made afterwards may reach the
                // candidates.
                window.Do(f => window.Field<ComboBox>("comboBox_勝式").SelectedItem = Kachishiki.二連複);
                window.Do(f => click.Invoke(f, new object[] { popularity, new DataGridViewCellEventArgs(1, 0) }));
                window.Do(f => window.Field<Button>("button_候補").PerformClick());
                var candidates = window.Field<DataGridView>("candidateGridView");
                // The candidate list must be exactly the one value shown in popularity row 0.
                Assert.Equal(new[] { window.Do(f => popularity[1, 0].Value) },
                    window.Do(f => candidates.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value).ToList()));
            }
        }
    }
}
