/*
 * Judges the expiry state of the main licence held in BrivoNia and of each add-on container from
 * the Roslyn handler, against a window of seven days ahead and one month back. Judge turns that
 * state into six flags telling the caller whether to open a browser or show a dialog before or
 * after expiry. ShowLicense writes one row per licence into a grid and tints it with the shared
 * colours. Each method reads DateTime.Now itself, so results reflect the moment of that call.
 */
using Custom;
using static Custom.Roslyn;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace boatrace
{
    public class LicenseJudge
    {
        public static readonly Color before = Color.FromArgb(235, 248, 255);
        public static readonly Color after = Color.FromArgb(255, 253, 229);
        public static readonly Color invalid = Color.FromArgb(255, 240, 241);
        private const int alpha = 7;
        private const int beta = -1;

        /// <summary>
        /// All six flags start false, and the add-on flags are OR-ed over every container, so one
        /// matching container is enough to raise its flag.
        /// </summary>
        public static void Judge(out bool toBrowser, out bool toDialogAfter, out bool toDialogBefore,
                                 out bool toAddonBrowser, out bool toAddonDialogAfter, out bool toAddonDialogBefore)
        {
            DateTime date = DateTime.Now;
            DateTime alphaDate = date.AddDays(alpha);
            DateTime betaDate = date.AddMonths(beta);

            //ライセンス
            toBrowser = toDialogAfter = toDialogBefore = false;
            // Without auth, a period equal to alpha or an expiry older than one month selects the
            // browser, and any other lapse selects the after dialog; for example, a licence lapsed
            // 40 days ago gives toBrowser and one lapsed 10 days ago gives toDialogAfter.
            if (BrivoNia.isAuthOK)
            {
                // Warns only when the period is neither 0 nor 7 and the expiry falls within the
                // next seven days; for example, a licence expiring in 3 days sets toDialogBefore.
                if (BrivoNia.expiryPeriod != 0 && BrivoNia.expiryPeriod != alpha && BrivoNia.dateOfExpiry < alphaDate)
                {
                    //切れる間近
                    toDialogBefore = true;
                }
            } else if (BrivoNia.expiryPeriod == alpha || BrivoNia.dateOfExpiry < betaDate) {
                //切れた以降間近
                toBrowser = true;
            } else {
                //切れた
                toDialogAfter = true;
            }

            //ライセンス（アドオンのみ）
            toAddonBrowser = toAddonDialogAfter = toAddonDialogBefore = false;
            foreach (AsmContainer container in レース情報.GetInstance().userhandler.roslyn.GetAsmContainers())
            {
                // An add-on counts as valid while now is before its expiry, and an expire value of
                // 0 suppresses the near-expiry warning.
                if (date < container.dateOfExpiry)
                {
                    if (container.expire != 0 && container.dateOfExpiry < alphaDate)
                        toAddonDialogBefore = true;
                } else if (container.dateOfExpiry < betaDate) {
                    toAddonBrowser = true;
                } else {
                    toAddonDialogAfter = true;
                }
            }
        }

        public static void ShowLicense(DataGridView dataGridView)
        {
            DateTime date = DateTime.Now;
            DateTime alphaDate = date.AddDays(alpha);
            Color tmpColor = Color.White;

            //権利
            dataGridView.Rows.Add(new object[] {
                "快適ボート君",
                BrivoNia.isAuthOK ? "有" : "切",
                BrivoNia.expiryPeriod == 0 ? "" : BrivoNia.dateOfExpiry.ToString()
            });
            if (BrivoNia.isAuthOK)
            {
                if (BrivoNia.expiryPeriod != 0 && BrivoNia.expiryPeriod != alpha && BrivoNia.dateOfExpiry < alphaDate)
                {
                    //切れる間近
                    tmpColor = after;
                }
            } else {
                //切れた
                tmpColor = invalid;
            }
            // The selection back colour is set equal to the back colour so a selected row keeps
            // its tint, and White stays when no case applies.
            dataGridView.Rows[dataGridView.RowCount - 1].DefaultCellStyle.SelectionBackColor = dataGridView.Rows[dataGridView.RowCount - 1].DefaultCellStyle.BackColor = tmpColor;

            //権利（アドオンのみ）
            if (レース情報.GetInstance().userhandler == null)
                return;
            foreach (AsmContainer container in レース情報.GetInstance().userhandler.roslyn.GetAsmContainers())
            {
                // Containers without a file path get no row.
                if (string.IsNullOrEmpty(container.filepath))
                    continue;
                string filename = "アドオン：" + Path.GetFileNameWithoutExtension(container.filepath);
                // The status column shows "有" while valid, otherwise "切" when expire is zero or
                // positive and "なし" when it is negative; the date is left blank when expire is 0
                // or less.
                dataGridView.Rows.Add(new object[] { filename,
                        DateTime.Now <= container.dateOfExpiry ? "有" : 0 <= container.expire  ? "切" : "なし",
                        container.expire <= 0 ? "" : container.dateOfExpiry.ToString()});

                tmpColor = Color.White;
                if (date < container.dateOfExpiry)
                {
                    if (container.expire != 0 && container.dateOfExpiry < alphaDate)
                        tmpColor = after;
                } else {
                    tmpColor = invalid;
                }
                dataGridView.Rows[dataGridView.RowCount - 1].DefaultCellStyle.SelectionBackColor = dataGridView.Rows[dataGridView.RowCount - 1].DefaultCellStyle.BackColor = tmpColor;
            }

            // Together with the per-row back colours, this makes selected rows look the same as
            // unselected ones.
            dataGridView.DefaultCellStyle.SelectionForeColor = dataGridView.DefaultCellStyle.ForeColor;
        }
    }
}
