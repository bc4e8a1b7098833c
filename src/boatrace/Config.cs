/*
 * Exposes the program's settings as typed properties over the root element of the shared settings
 * file. The constructor adds every missing setting from the defaults table and saves once if
 * anything was added. Each getter reads the element's text afresh and parses it with the invariant
 * culture. Set writes one value and saves the whole file at once. GetInstance caches one Config
 * and replaces it when the settings path changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Custom;

namespace boatrace
{
    /// <summary>
    /// The program's settings: the root section of the settings file, one child element a
    /// setting, written with its default on first start.
    /// </summary>
    public class Config : XmlSection
    {
        static Config config;
        static readonly object configSync = new object();

        public static Config GetInstance()
        {
            lock (configSync)
            {
                // Comparing paths means that a change to XmlSection.path gives a fresh Config on
                // the new file, not the cached one on the old file.
                if (config == null || config.xmlFile.path != path) config = new Config();
                return config;
            }
        }

        /// <summary>
        /// Keys come from the property names through nameof, so renaming a property renames its
        /// element too. An existing file keeps the old element and gains a new one holding the
        /// default.
        /// </summary>
        static readonly Dictionary<string, string> defaults = new Dictionary<string, string>
        {
            { nameof(accTiming), "10" },
            { nameof(authSelect), "-1" },
            { nameof(deltaTimeToTeleboat), "0" },
            { nameof(depositAmount), "0" },
            { nameof(depositReservation), "" },
            { nameof(emSize), "9" },
            { nameof(evaluationOdds), "0" },
            { nameof(fluctuationRange), "5" },
            { nameof(funcArgument), "false" },
            { nameof(funcVoteDismissal), "false" },
            { nameof(lowerLimit), "0" },
            { nameof(upperLimit), "10000" },
            { nameof(network), "" },
            { nameof(oddsAcquisitionRange), "10" },
            { nameof(raceCondition), "" },
            { nameof(script), "" },
            { nameof(totalAmountDismissal), "false" },
            { nameof(totalAmountLimit), "0" },
            { nameof(windCondition), "10" },
            { nameof(wavesCondition), "10" },
            { nameof(windDismissal), "false" },
            { nameof(wavesDismissal), "false" },
            { nameof(withinLaneDismissal), "false" },
            { nameof(youngDismissal), "false" },
            { nameof(youngMinCondition), "0" },
            { nameof(youngMaxCondition), "9999" },
            { nameof(raceDataSite), "https://boatrace.jp" },
            { nameof(licenseServer), BrivoNia.defaultDomain },
            { nameof(authInfos), "" },
            { nameof(bettingSite), "" },
        };

        private Config() : base(null, "boatrace")
        {
            bool save = false;
            foreach (var item in defaults)
            {
                // Existing elements keep their values; only missing ones get the default.
                if (SelectSingleNode(item.Key) != null) continue;
                var node = CreateElement(item.Key);
                // The node came from CreateElement, whose lock has already been released, so
                // writing its text takes the file lock again.
                lock (xmlFile.sync) node.InnerText = item.Value;
                save = true;
            }
            if (save) Save();
        }

        string Get(string name)
        {
            // A missing element is created with empty text rather than returning null.
            lock (xmlFile.sync) return SelectSingleNodeOrCreateElement(name).InnerText;
        }

        public void Set(string name, object value)
        {
            var node = SelectSingleNodeOrCreateElement(name);
            // Values are written with the invariant culture to match the parsing getters, so 1.5
            // is stored as "1.5" whatever the user's locale. A null value becomes empty text.
            // Every Set saves the whole file.
            lock (xmlFile.sync) node.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            Save();
        }

        int Int(string name) => int.Parse(Get(name), CultureInfo.InvariantCulture);
        double Double(string name) => double.Parse(Get(name), CultureInfo.InvariantCulture);
        /// <summary>
        /// bool.Parse ignores letter case, so both the defaults' "false" and the "True" that Set
        /// writes through Convert.ToString parse.
        /// </summary>
        bool Bool(string name) => bool.Parse(Get(name));

        public int accTiming => Int(nameof(accTiming));
        public int authSelect => Int(nameof(authSelect));
        public int deltaTimeToTeleboat => Int(nameof(deltaTimeToTeleboat));
        public int depositAmount => Int(nameof(depositAmount));
        public string depositReservation
        {
            // An empty reservation reads as null, so callers only need to test for null.
            get { string s = Get(nameof(depositReservation)); return string.IsNullOrEmpty(s) ? null : s; }
            set { Set(nameof(depositReservation), value); }
        }
        public float emSize => (float)Double(nameof(emSize));
        public int evaluationOdds => Int(nameof(evaluationOdds));
        public int fluctuationRange => Int(nameof(fluctuationRange));
        public bool funcArgument => Bool(nameof(funcArgument));
        public bool funcVoteDismissal => Bool(nameof(funcVoteDismissal));
        public double lowerLimit => Double(nameof(lowerLimit));
        public double upperLimit => Double(nameof(upperLimit));
        public string network => Get(nameof(network));
        public int oddsAcquisitionRange => Int(nameof(oddsAcquisitionRange));
        public string raceCondition => Get(nameof(raceCondition));
        public string script => Get(nameof(script));
        public bool totalAmountDismissal => Bool(nameof(totalAmountDismissal));
        public int totalAmountLimit => Int(nameof(totalAmountLimit));
        public int windCondition => Int(nameof(windCondition));
        public int wavesCondition => Int(nameof(wavesCondition));
        public bool windDismissal => Bool(nameof(windDismissal));
        public bool wavesDismissal => Bool(nameof(wavesDismissal));
        public bool withinLaneDismissal => Bool(nameof(withinLaneDismissal));
        public bool youngDismissal => Bool(nameof(youngDismissal));
        public int youngMinCondition => Int(nameof(youngMinCondition));
        public int youngMaxCondition => Int(nameof(youngMaxCondition));
        /// <summary>
        /// The race data site's address, without the trailing slash.
        /// </summary>
        public string raceDataSite => Get(nameof(raceDataSite));
        public string licenseServer => Get(nameof(licenseServer));
        /// <summary>
        /// The betting site's address; empty, no worker can log in.
        /// </summary>
        public string bettingSite => Get(nameof(bettingSite));

        /// <summary>
        /// The betting accounts: one line each, KanyusyaNo,AnsyoNo,PassWord[,BetPassword].
        /// </summary>
        public List<AuthInfo> authInfos
        {
            get
            {
                // Each non-empty line is trimmed and split on commas. Lines with fewer than three
                // fields are skipped. A fourth field, when present, becomes the fourth argument.
                // For example, "a,b,c" gives an AuthInfo whose fourth value is null.
                return Get(nameof(authInfos)).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Trim().Split(','))
                    .Where(f => 3 <= f.Length)
                    .Select(f => new AuthInfo(f[0], f[1], f[2], 3 < f.Length ? f[3] : null)).ToList();
            }
        }

        /// <summary>
        /// After a licence check: the licence's "dr" option selects the dr network.
        /// </summary>
        public void SetupOption()
        {
            // Only a present "dr" option changes anything; without it, the stored network is left
            // as it was.
            if (BrivoNia.options != null && BrivoNia.options.Contains("dr")) Set(nameof(network), "dr");
        }
    }

    /// <summary>
    /// Column numbers of the race list rows that レース情報.レースリスト fills.
    /// </summary>
    public enum USR_VAR
    {
        /// <summary>
        /// These are indexes into the main window's race grid. Its 投票 column is inserted at 0, so
        /// 時刻 is 1. The 注目 check column sits at 10. The hidden columns are 11, which holds the レース
        /// object, and 12, which the grid sorts on.
        /// </summary>
        時刻 = 1,
        STATUS = 10,
        RACES = 11,
        抜かれかた = 12,
    }

    public class ScriptSystem
    {
        /// <summary>
        /// ExecScript adds one line here for each combination the 買い目 refused, and sets comment to
        /// the script name.
        /// </summary>
        public List<string> list = new List<string>();
        public string comment;
    }
}
