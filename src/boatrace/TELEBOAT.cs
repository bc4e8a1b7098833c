using System.Collections.Generic;

namespace boatrace
{
    // Declared for the build only; filled by the betting site issue.
    public class OrderResource
    {
        public object wrapper { get; set; }
        public virtual void Dispose() { }
    }

    // Declared for the build only; filled by the betting site issue.
    public class TELEBOAT
    {
        static TELEBOAT teleboat = new TELEBOAT();
        public static TELEBOAT GetInstance() { return teleboat; }

        public class Manager
        {
            public void Enqueue(Client client) { }
            public void Dequeue(Client client) { }
            public int Count { get { return 0; } }
        }

        public readonly object loginSync = new object();
        public readonly Manager manager = new Manager();
        public bool isTerminated { get; private set; }

        public void Terminate() { }
        public bool Initialize(AuthInfo authInfo) { return false; }
        public string 入金(int delta, int amount) { return null; }
        public bool[] レース情報収集(int delta, Dictionary<JyoCode, レース> jyoRace, List<レース> races) { return null; }
        public string 投票(int delta, 買い目 ticket) { return ""; }
        public string 開催場情報(int delta) { return null; }
        public void 移動(int delta, JyoCode jyoCode, bool same) { }
    }

    // Declared for the build only; filled by the betting site issue.
    public class Selenium : System.IDisposable
    {
        public static JyoCode home;
        public static void SetUpDriver() { }
        public int ID { get; private set; }
        public OpenQA.Selenium.IWebDriver driver;
        public Selenium(int ID, AuthInfo authInfo, bool image) { this.ID = ID; }
        public string Initialize() { return null; }
        public string Updated() { return null; }
        public string DownloadJyoinfo() { return null; }
        public string DownloadNextrace(JyoCode jyoCode) { return null; }
        public string DownloadRegUpdate(JyoCode jyoCode, int raceNo) { return null; }
        public JyoCode MoveTo(JyoCode jyoCode) { return jyoCode; }
        public string Bet(string json) { return null; }
        public string BalanceReload() { return null; }
        public void Dispose() { }
    }
}
