/*
 * Two condition pages for the no-code script window. Each builds its controls, turns its settings
 * into one CSV line in ToText, restores them from the parsed fields in FromText, and applies those
 * same fields when a script runs. The venue page judges a race, returning a skip reason or null to
 * pass. The combination page edits the parallel lists of combinations and amounts, which later bet
 * conditions also see.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Custom;

namespace boatrace
{
    /// <summary>
    /// Race condition on the venue: the race passes when its venue is (含まれる) or is not
    /// (含まれない) among the chosen ones. Text: the mode, then the venues.
    /// </summary>
    public class TabPage_会場条件 : TabPage_レース条件
    {
        public const string KEY = "会場";
        readonly ComboBox comboBox_条件 = new ComboBox();
        readonly CheckedListBox listBox_会場 = new CheckedListBox();

        public TabPage_会場条件(string key) : base(key) { Text = "会場条件"; }

        public override void InitializeComponent()
        {
            comboBox_条件.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox_条件.Items.AddRange(new object[] { INCLUDED, NOT_INCLUDED });
            comboBox_条件.SelectedIndex = 0;
            comboBox_条件.Location = new Point(8, 8);
            listBox_会場.Location = new Point(8, 36);
            listBox_会場.Size = new Size(200, 300);
            listBox_会場.CheckOnClick = true;
            for (var jyo = JyoCode.桐生; jyo < JyoCode.不明; jyo++) listBox_会場.Items.Add(jyo);
            Controls.Add(comboBox_条件);
            Controls.Add(listBox_会場);
        }

        public override string ToText()
        {
            return CSV.WriteFields(new object[] { comboBox_条件.SelectedItem }.Concat(listBox_会場.CheckedItems.Cast<object>()));
        }

        public override void FromText(string[] ary)
        {
            comboBox_条件.SelectedItem = ary[0];
            for (int i = 0; i < listBox_会場.Items.Count; i++) listBox_会場.SetItemChecked(i, ary.Skip(1).Contains(listBox_会場.Items[i].ToString()));
        }

        public override string RaceCondition(string[] ary, レースビュー 選択レース)
        {
            bool listed = ary.Skip(1).Contains(選択レース.開催場.ToString());
            // A race passes when being listed matches the mode: listed under 含まれる, or unlisted
            // under 含まれない. Otherwise the returned text is the skip reason.
            return listed == (ary[0] == INCLUDED) ? null : $"会場条件 {選択レース.開催場} {ary[0]}";
        }
    }

    /// <summary>
    /// Bet condition on combinations: adds (追加) them with an amount in yen, or removes (除去)
    /// them from what the conditions before it added. Text: the mode, the amount, then the
    /// combinations as a text vote writes them ("1-2-3", "1=2", "1-23-456").
    /// </summary>
    public class TabPage_組番条件 : TabPage_買い目条件
    {
        public const string KEY = "組番";
        readonly ComboBox comboBox_条件 = new ComboBox();
        readonly NumericUpDown numericUpDown_金額 = new NumericUpDown();
        readonly TextBox textBox_組番 = new TextBox();

        public TabPage_組番条件(string key) : base(key) { Text = "組番条件"; }

        public override void InitializeComponent()
        {
            comboBox_条件.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox_条件.Items.AddRange(new object[] { ADD, REMOVE });
            comboBox_条件.SelectedIndex = 0;
            comboBox_条件.Location = new Point(8, 8);
            numericUpDown_金額.Location = new Point(140, 8);
            numericUpDown_金額.Maximum = 1000000;
            numericUpDown_金額.Increment = 100;
            numericUpDown_金額.Value = 100;
            Controls.Add(new Label { Text = "円", Location = new Point(270, 12), AutoSize = true });
            textBox_組番.Location = new Point(8, 40);
            textBox_組番.Size = new Size(300, 20);
            Controls.Add(comboBox_条件);
            Controls.Add(numericUpDown_金額);
            Controls.Add(textBox_組番);
        }

        public override string ToText()
        {
            var fields = new List<object> { comboBox_条件.SelectedItem, (int)numericUpDown_金額.Value };
            // Spaces and commas both separate combinations and empty pieces are dropped, so
            // "1-2-3, 1=2" gives two fields.
            fields.AddRange(textBox_組番.Text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries));
            return CSV.WriteFields(fields);
        }

        public override void FromText(string[] ary)
        {
            comboBox_条件.SelectedItem = ary[0];
            numericUpDown_金額.Value = int.Parse(ary[1]);
            textBox_組番.Text = string.Join(" ", ary.Skip(2));
        }

        public override string TicketCreator(bool mode, string[] ary, レースビュー 選択レース, List<string> 買い目s, List<int> 資金s)
        {
            int amount = int.Parse(ary[1]);
            // Tokens that 組合せ cannot expand contribute nothing. Distinct stops a combination
            // written twice from being added or removed twice.
            foreach (var combination in ary.Skip(2).SelectMany(token => 買い目.組合せ(token) ?? new List<string>()).Distinct())
            {
                // 買い目s and 資金s are parallel, so the same index is added to or removed from both.
                // Adding skips a combination already present, which keeps its earlier amount.
                int index = 買い目s.IndexOf(combination);
                if (ary[0] == ADD && index < 0)
                {
                    買い目s.Add(combination);
                    資金s.Add(amount);
                }
                else if (ary[0] == REMOVE && 0 <= index)
                {
                    買い目s.RemoveAt(index);
                    資金s.RemoveAt(index);
                }
            }
            return null;
        }

        public override bool is直接資金指定(string[] ary, out bool is資金配分)
        {
            is資金配分 = false;
            return true;
        }
    }
}
