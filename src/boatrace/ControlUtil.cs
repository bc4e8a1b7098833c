/*
 * Applies one shared look and behaviour to a DataGridView: a centred, wrapping 9-point header in
 * system colours, and a grid where the user can select only one whole row and can never add,
 * delete or resize rows or columns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace boatrace
{
    public class ControlUtil
    {
        public static void DefaultSetting(DataGridView dataGridView)
        {
            dataGridView.TabStop = false;

            DataGridViewCellStyle headerCellStyle = new DataGridViewCellStyle();
            headerCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            headerCellStyle.BackColor = SystemColors.Control;
            Font font = dataGridView.Font;
            // Keeps the grid's own font family, style, unit and character set and changes only the
            // size to 9.
            headerCellStyle.Font = new Font(font.FontFamily, 9f, font.Style, font.Unit, font.GdiCharSet);
            headerCellStyle.ForeColor = SystemColors.WindowText;
            headerCellStyle.WrapMode = DataGridViewTriState.True;
            headerCellStyle.SelectionBackColor = Color.Transparent;
            headerCellStyle.SelectionForeColor = SystemColors.ControlText;
            dataGridView.ColumnHeadersDefaultCellStyle = headerCellStyle;

            dataGridView.RowHeadersVisible = false;
            dataGridView.AllowUserToAddRows = false;
            dataGridView.AllowUserToDeleteRows = false;
            dataGridView.AllowUserToResizeColumns = false;
            dataGridView.AllowUserToResizeRows = false;
            dataGridView.MultiSelect = false;
            dataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Visual styles are turned off so that the header BackColor set above is drawn instead
            // of the theme's header look.
            dataGridView.EnableHeadersVisualStyles = false;
            dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        }
    }
}
