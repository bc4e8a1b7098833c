using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Custom;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using WebDriverManager;
using WebDriverManager.DriverConfigs.Impl;

namespace boatrace
{
    /// <summary>
    /// The browser session of one worker on the betting site. Every address of the site comes
    /// from the setting bettingSite; its data comes back as the JSON text the site serves.
    /// </summary>
    public class Selenium : IDisposable
    {
        /// <summary>The venue the workers' browsers stand on.</summary>
        public static JyoCode home = JyoCode.トップページ;
        static string driverFolder;

        public int ID { get; private set; }
        public IWebDriver driver;
        readonly AuthInfo authInfo;
        readonly bool image;

        /// <summary>
        /// Makes the browser driver available: through WebDriverManager, or else one already on
        /// the machine's PATH.
        /// </summary>
        public static void SetUpDriver()
        {
            try
            {
                driverFolder = Path.GetDirectoryName(new DriverManager().SetUpDriver(new ChromeConfig()));
            }
            catch (Exception e)
            {
                driverFolder = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                    .FirstOrDefault(dir => File.Exists(Path.Combine(dir, "chromedriver")) || File.Exists(Path.Combine(dir, "chromedriver.exe")));
                Server.Put(AppUtil.caution, $"WebDriverManager {e.Message} / {driverFolder ?? "no chromedriver"}");
            }
        }

        public Selenium(int ID, AuthInfo authInfo, bool image)
        {
            this.ID = ID;
            this.authInfo = authInfo;
            this.image = image;
        }

        static string Site
        {
            get
            {
                string site = Config.GetInstance().bettingSite;
                if (string.IsNullOrEmpty(site)) throw new InvalidOperationException("bettingSite is not set");
                return site.TrimEnd('/');
            }
        }

        /// <summary>
        /// Starts the browser and logs in. Returns the site's venue information, or null when the
        /// site reports the account disabled.
        /// </summary>
        public string Initialize()
        {
            string site = Site;
            var options = new ChromeOptions();
            options.AddArguments("--headless=new", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking");
            if (!image) options.AddArgument("--blink-settings=imagesEnabled=false");
            driver = driverFolder == null ? new ChromeDriver(options) : new ChromeDriver(driverFolder, options);
            driver.Navigate().GoToUrl(site + "/login");
            driver.FindElement(By.Id("memberNo")).SendKeys(authInfo.KanyusyaNo);
            driver.FindElement(By.Id("pin")).SendKeys(authInfo.AnsyoNo);
            driver.FindElement(By.Id("authPassword")).SendKeys(authInfo.PassWord);
            driver.FindElement(By.ClassName("btnLogin")).Click();
            AppUtil.Retry(30, () =>
            {
                if (FindElement(By.Id("accountDisabled")) == null && FindElement(By.Id("currentBetLimitAmount")) == null) throw new Exception("login yet");
            });
            if (FindElement(By.Id("accountDisabled")) != null) return null;
            home = JyoCode.トップページ;
            return DownloadJyoinfo();
        }

        IWebElement FindElement(By by)
        {
            try
            {
                return driver.FindElement(by);
            }
            catch (NoSuchElementException)
            {
                return null;
            }
        }

        /// <summary>
        /// A document of the site fetched within the browser's session; "@" and the status when
        /// the site answers with an error page.
        /// </summary>
        string Fetch(string path)
        {
            var reply = ((IJavaScriptExecutor)driver).ExecuteScript(
                "var x = new XMLHttpRequest(); x.open('GET', arguments[0], false); x.send(); return x.status == 200 ? x.responseText : '@' + x.status;",
                Site + path);
            return (string)reply;
        }

        /// <summary>Reloads the page and tells when.</summary>
        public string Updated()
        {
            driver.Navigate().Refresh();
            return DateTime.Now.ToString("HH:mm:ss");
        }

        public string DownloadJyoinfo() => Fetch("/jyoinfo");

        public string DownloadNextrace(JyoCode jyoCode) => Fetch($"/raceinfo?jyoCode={(int)jyoCode:D2}");

        public string DownloadRegUpdate(JyoCode jyoCode, int raceNo) => Fetch($"/raceinfo?jyoCode={(int)jyoCode:D2}&raceNo={raceNo:D2}");

        /// <summary>Opens the venue's vote page, or the top page; returns where it stands.</summary>
        public JyoCode MoveTo(JyoCode jyoCode)
        {
            driver.Navigate().GoToUrl(jyoCode == JyoCode.トップページ ? Site + "/" : $"{Site}/bet?jyoCode={(int)jyoCode:D2}");
            return jyoCode;
        }

        /// <summary>
        /// Enters the votes of 買い目 JSON: for each bet type, lists of combination, amount in 100
        /// yen, venue and race.
        /// </summary>
        public void Bet(string json)
        {
            var bets = (Dictionary<string, object>)JSON.Parse(new StringReader(json));
            foreach (var kind in bets)
            {
                foreach (List<object> bet in (List<object>)kind.Value)
                {
                    driver.Navigate().GoToUrl($"{Site}/bet?jyoCode={bet[2]}&raceNo={bet[3]}&kachishiki={kind.Key}");
                    driver.FindElement(By.Name("kumiban")).SendKeys((string)bet[0]);
                    driver.FindElement(By.Name("amount")).SendKeys(bet[1].ToString());
                    driver.FindElement(By.ClassName("btnAdd")).Click();
                }
            }
        }

        /// <summary>Reloads the balance; the limit and the purchasable count.</summary>
        public string BalanceReload()
        {
            driver.FindElement(By.Id("balanceReload")).Click();
            return driver.FindElement(By.Id("currentBetLimitAmount")).Text.Replace(",", "") + "," + driver.FindElement(By.Id("purchasableBetCount")).Text.Replace(",", "");
        }

        public void Dispose()
        {
            try
            {
                driver?.Quit();
            }
            catch (Exception e)
            {
                Server.Put(AppUtil.caution, e.Message);
            }
            driver = null;
        }
    }
}
