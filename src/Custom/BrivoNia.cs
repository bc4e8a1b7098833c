/*
 * Identifies this installation to a license server and talks to that server over HTTP. A machine
 * ID (BDID) is built from the system UUID or sorted MAC addresses, the application code and the
 * user name, then packed with a custom 64-character alphabet. HttpBDID sends that ID, and its
 * comma-separated reply fills the static license state (isAuthOK, dateOfExpiry, options, update
 * fields, quickScript) along with a CSRF token and cookie. Form posts for trials, uploads, renames
 * and unlinks reuse that token and cookie, and the retry wrappers renew the token through HttpCsrf
 * once it is older than csrfSpan. SelfUpdate relies on selfZipName and needSelfUpdate from an
 * earlier HttpBDID call and hands the downloaded zip to a PowerShell script over a named pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Custom
{
  /// <summary>
  /// All state is static and shared across calls, and the private constructor stops callers from
  /// creating instances.
  /// </summary>
  public class BrivoNia
  {
    static BrivoNia brivoNia = new BrivoNia();

    public const string defaultDomain = "https://license-server.example/";
    /// <summary>
    /// The value is read from the configuration singleton on every access, so a changed server
    /// setting takes effect on the next request. URLs append the site segment directly, so the
    /// value is expected to end with a slash, as defaultDomain does.
    /// </summary>
    static string domain => boatrace.Config.GetInstance().licenseServer;
    /// <summary>
    /// Each request picks this path segment or debug_site through its isRelease flag. Every caller
    /// shown in this class passes false, so those requests go to debug_site.
    /// </summary>
    public const string release_site = "grebes";
    public const string debug_site = "coot";

    /// <summary>
    /// These are lower-case hex digits, and HexTo64 lower-cases its input before looking characters
    /// up here.
    /// </summary>
    const string base16 = "0123456789abcdef";
    const string BASE64 = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

    /// <summary>
    /// This is a substitution alphabet: the character at index i stands for the same 6-bit value as
    /// BASE64[i], so converting between them is IndexOf in one and ElementAt in the other. It
    /// contains no '_', '-' or '=', so those characters can act as separators or padding that the
    /// decoders skip or stop at.
    /// </summary>
    const string base64 = "YRwy2KjnsAQVNa7pz~TlrFd8iC1M6xJZ4ugX5qS.PtGvfIobhODWU0k3Eec9LHBm";

    private BrivoNia()
    {
    }

    /// <summary>
    /// Packs hex digits into the custom alphabet, three digits (12 bits) into two characters, and
    /// skips non-hex characters such as UUID dashes without advancing the group. Example "abc": a
    /// and b give c = 10*16+11 = 171, so the first output is base64[171&gt;&gt;2 = 42] and c keeps
    /// 171&amp;3 = 3; then c gives base64[3*16+12 = 60]. Returns null for null or empty input.
    /// </summary>
    private static string HexTo64(string s)
    {
      if (string.IsNullOrEmpty(s))
      {
        return null;
      }
      string res = null;
      string hex = s.ToLower();
      int p = 0, q = 0, c = 0;
      while (true)
      {
        int x = base16.IndexOf(hex.ElementAt(p++));
        if (x < 0)
        {
          continue;
        }
        switch (q++ % 3)
        {
          case 0:
            {
              c = x;
              // A lone trailing digit becomes a single character whose index is the digit's value,
              // 0..15.
              if (hex.Length <= p)
              {
                res += base64.ElementAt(c).ToString();
                return res;
              }
              break;
            }
          case 1:
            {
              c = c * base16.Length + x;
              res += base64.ElementAt(c >> 2).ToString();
              c = (c & 3);
              if (hex.Length <= p)
              {
                // With two trailing digits, the leftover two bits are shifted into the top of a
                // 6-bit value, so the last character is at index 0, 16, 32 or 48.
                res += base64.ElementAt(c << 4).ToString();
                return res;
              }
              break;
            }
          case 2:
            {
              res += base64.ElementAt(c * base16.Length + x).ToString();
              if (hex.Length <= p)
              {
                return res;
              }
              c = 0;
              break;
            }
        }
      }
    }

    /// <summary>
    /// Reverses the packing two characters at a time. The first character gives one hex digit from
    /// its top four bits and keeps its low two bits; the second joins them into 8 bits and emits
    /// two digits. With 42 and 60 from the HexTo64 example: 42&gt;&gt;2 = 10 gives 'a' and c =
    /// 42&amp;3 = 2, then 2*64+60 = 188 gives 'b' (188&gt;&gt;4) and 'c' (188&amp;15). Characters
    /// outside the alphabet, such as the '_' and '-' separators, are skipped.
    /// </summary>
    private static string HexFrom64(string s)
    {
      if (string.IsNullOrEmpty(s))
      {
        return null;
      }
      string res = null;
      int p = 0, q = 0;
      int c = 0;
      while (true)
      {
        int x = base64.IndexOf(s.ElementAt(p++));
        if (x < 0)
        {
          continue;
        }
        switch (q++ % 2)
        {
          case 0:
            {
              res += base16.ElementAt(x >> 2).ToString();
              c = (x & 3);
              if (s.Length <= p)
              {
                return res;
              }
              break;
            }
          case 1:
            {
              c = c * base64.Length + x;
              res += base16.ElementAt(c >> 4).ToString();
              res += base16.ElementAt(c & 15).ToString();
              if (s.Length <= p)
              {
                return res;
              }
              break;
            }
        }
      }
    }

    /// <summary>
    /// Splits a BDID back into UUID, application code and user text. When the first 26 characters
    /// include both separators added by Array2BDID, the 24 alphabet characters give 36 hex digits:
    /// the first 32 become the dashed UUID and the rest go to ary[1]. Anything after index 26 is
    /// mapped back to standard Base64 and decoded as UTF-8; ary[2] stays null when there is no such
    /// tail.
    /// </summary>
    public static string[] BDID2Array(string s)
    {
      string[] ary = new string[3];
      string b = HexFrom64(s.Substring(0, 26));
      ary[0] = string.Join("-", new string[]
       {
                b.Substring(0, 8),
                b.Substring(8, 4),
                b.Substring(12, 4),
                b.Substring(16, 4),
                b.Substring(20, 12)
       });
      ary[1] = b.Substring(32);
      if (26 < s.Length)
      {
        b = null;
        for (int i = 26; i < s.Length; i++)
        {
          b += BASE64.ElementAt(base64.IndexOf(s.ElementAt(i))).ToString();
        }
        // Array2BDID drops the '=' padding, so it is restored here: a 6-character tail gets two
        // '=' to reach 8.
        for (int i = s.Length - 26; (i % 4) != 0; i++)
        {
          b += "=";
        }
        ary[2] = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(b));
      }
      return ary;
    }

    /// <summary>
    /// Builds the BDID string from UUID, application code and optional user text. Returns null when
    /// the characters at index 2 or 5 of the joined text are not hex digits, because those two
    /// digits decide where the separators go.
    /// </summary>
    public static string Array2BDID(string[] ary)
    {
      string s = ary[0] + ary[1];
      string v = HexTo64(s);
      string hex = s.ToLower();
      int s1 = base16.IndexOf(hex.ElementAt(2));
      int s2 = base16.IndexOf(hex.ElementAt(5));
      if ((s1 < 0) || (s2 < 0))
      {
        return null;
      }
      // s1 becomes 0..7 and s2 becomes 4..11. With '9' at index 2 and 'c' at index 5, s1 = 4 and
      // s2 = 12/2+4 = 10, so '_' follows the first 4 packed characters and '-' follows the next
      // 10.
      s1 >>= 1;
      s2 = (s2 >> 1) + 4;
      v = v.Substring(0, s1) + "_" + v.Substring(s1, s2) + "-" + v.Substring(s1 + s2);
      s = ary[2];
      if (s != null)
      {
        hex = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
        // Standard Base64 characters are swapped into the custom alphabet. The loop stops at the
        // first '=' of the padding, which BDID2Array adds back.
        for (int i = 0; i < hex.Length; i++)
        {
          int x = BASE64.IndexOf(hex.ElementAt(i));
          if (x < 0)
          {
            break;
          }
          v += base64.ElementAt(x).ToString();
        }
      }
      return v;
    }

    static string _BDID;
    /// <summary>
    /// Computed once and cached, so later changes to the user name or network adapters do not alter
    /// it for the rest of the process.
    /// </summary>
    public static string BDID
    {
      get
      {
        if (_BDID == null)
        {
          string[] ary = new string[3];
          string s = AppUtil.GetUuid();
          // When no system UUID is available, the physical addresses of all interfaces with more
          // than one address byte are used instead. They are de-duplicated and sorted, so the
          // result does not depend on enumeration order.
          if (s == null)
          {
            List<string> ls = new List<string>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
              byte[] b = ni.GetPhysicalAddress().GetAddressBytes();
              if (1 < b.Length)
              {
                string a = BitConverter.ToString(ni.GetPhysicalAddress().GetAddressBytes())
                    .Replace("-", string.Empty);
                if (!ls.Contains(a))
                {
                  ls.Add(a);
                }
              }
            }
            ls.Sort();
            foreach (string l in ls)
            {
              // Drops the first byte (two hex digits) of each address. s starts as null, and
              // string concatenation treats null as empty.
              s += l.Substring(2);
            }
            // The appended zeros guarantee at least 32 digits for the UUID formatting below, even
            // with no adapters; any digits beyond 32 are ignored.
            s += "00000000000000000000000000000000";
            s = string.Join("-", new string[] { s.Substring(0, 8), s.Substring(8, 4), s.Substring(12, 4), s.Substring(16, 4), s.Substring(20, 12) });
          }
          ary[0] = s;
          ary[1] = Program.ApplyCode;
          ary[2] = null;
          // User name and domain are optional. A failure keeps whatever was gathered so far, and a
          // null ary[2] gives a BDID with no user text.
          try
          {
            ary[2] = Environment.UserName;
            try
            {
              ary[2] += "@" + Environment.UserDomainName;
            }
            catch
            {
            }
          }
          catch
          {
          }
          _BDID = Array2BDID(ary);
        }
        return _BDID;
      }
    }

    static string _FileVersion;
    /// <summary>
    /// The running assembly's file version, read once. It is sent with license checks and trial
    /// posts, which refuse to run when it is empty.
    /// </summary>
    public static string FileVersion
    {
      get
      {
        if (_FileVersion == null)
        {
          _FileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        return _FileVersion;
      }
    }

    /// <summary>
    /// This license state is filled by HttpBDID only when it checks this machine's own BDID.
    /// HttpTrial also updates lastUpdate, and HttpCsrf replaces quickScript.
    /// </summary>
    public static bool isAuthOK { get; private set; }
    public static string selfZipName { get; private set; }
    public static bool needSelfUpdate { get; private set; }
    public static string[] options { get; private set; }
    public static object lastUpdate { get; private set; }
    /// <summary>
    /// Used as expiryPeriod when the reply's field [5] is not an integer. Periods up to this bound
    /// also trigger the remote-session check in HttpBDID.
    /// </summary>
    public const int expiryDefault = 7;
    public static int expiryPeriod { get; private set; }
    public static DateTime dateOfExpiry { get; private set; }
    public static DateTime confirmedTime { get; private set; }
    public static string[] quickScript { get; set; }

    /// <summary>
    /// Re-evaluates isAuthOK against the stored expiry without contacting the server. The overload
    /// tests a given moment instead of the current time.
    /// </summary>
    public static bool recalcBDID()
    {
      bool ret = (DateTime.Now < dateOfExpiry);
      isAuthOK = ret;
      return ret;
    }

    public static bool recalcBDID(DateTime dt)
    {
      bool ret = (dt < dateOfExpiry);
      isAuthOK = ret;
      return ret;
    }

    /// <summary>
    /// Queries the license endpoint. With no OPTION, EXPIRE or BDID it checks this machine and
    /// sends FileVersion; a given BDID is queried as is; OPTION or EXPIRE require an explicit BDID.
    /// Only the own-machine form writes isAuthOK, options and the update fields. It returns false
    /// for missing inputs or a reply with fewer than eight fields, and true otherwise even for an
    /// invalid license, so callers read validity from isAuthOK. Network errors surface as WebClient
    /// exceptions.
    /// </summary>
    public static bool HttpBDID(bool isRelease, string variation = null, string PASSWORD = null, string BDID = null, string OPTION = null, object EXPIRE = null)
    {
      // The endpoint path is a fixed GUID-shaped segment formatted from these five numbers, and
      // each endpoint in this class has its own.
      string path = string.Format("{5}{6}/{0:x8}-{1:x4}-{2:x4}-{3:x4}-{4:x12}?BDID=", new object[] {
        4015299275,
        43683,
        18054,
        34787,
        220659000000075,
        domain,
        isRelease ? release_site : debug_site,
      });
      DateTime dt = DateTime.Now;
      // The epoch is shifted by the local UTC offset, so adding server seconds gives local time.
      // With a +9:00 offset, adding 3600 seconds gives 10:00 local on the epoch day.
      DateTime nowTime = new DateTime(1970, 1, 1) + TimeZoneInfo.Local.GetUtcOffset(dt);
      bool ret = false;
      if (OPTION == null && EXPIRE == null)
      {
        if (string.IsNullOrEmpty(BDID))
        {
          if (string.IsNullOrEmpty(BrivoNia.BDID))
          {
            return false;
          }
          path += BrivoNia.BDID;
          if (string.IsNullOrEmpty(FileVersion))
          {
            return false;
          }
          path += string.Format("&FileVersion={0}", FileVersion);
          // Starting result for the own-machine check, kept if the reply's expiry field is not an
          // integer.
          ret = isAuthOK && (dt < dateOfExpiry);
        }
        else
        {
          path += BDID;
        }
      }
      else
      {
        if (string.IsNullOrEmpty(BDID))
        {
          return false;
        }
        path += BDID;
        if (OPTION != null)
        {
          path += string.Format("&OPTION={0}", OPTION);
        }
        if (EXPIRE != null)
        {
          path += string.Format("&EXPIRE={0}", (int)EXPIRE);
        }
      }
      if (variation != null)
      {
        path += string.Format("&variation={0}", variation);
      }
      if (PASSWORD != null)
      {
        path += string.Format("&PASSWORD={0}", PASSWORD);
      }
      using (WebClient wc = new WebClient())
      {
        wc.Encoding = System.Text.Encoding.UTF8;
        // Reply fields: [0] space-separated options, [1] expiry seconds, [2] self-update zip name,
        // [3] update timestamp seconds, [4] CSRF token, [5] expiry period, [7] last-update
        // seconds, and [8] onward the quick-script lines.
        string[] ary = wc.DownloadString(path).Split(',');
        if (ary.Length < 8)
        {
          return false;
        }
        confirmedTime = DateTime.Now;
        recentCsrf = ary[4];
        recentCsrfTime = confirmedTime;
        // Later form posts send this token and cookie, and recentCsrfTime restarts the csrfSpan
        // window.
        recentCookie = AppUtil.SetCookie(wc);
        if (string.IsNullOrEmpty(recentCsrf))
        {
          AppUtil.Put(AppUtil.caution, "disappointing value");
        }
        int d;
        if (int.TryParse(ary[1], out d))
        {
          DateTime expiretime = confirmedTime;
          DateTime dt2 = nowTime.AddSeconds(d);
          dateOfExpiry = dt2;
          ret = expiretime < dt2;
          if (!ret)
          {
            AppUtil.Put(AppUtil.caution, string.Format("{0} Lic. has expired [{1} : {2}]", BrivoNia.BDID, ary[1], dateOfExpiry));
          }
        }
        expiryPeriod = expiryDefault;
        if (int.TryParse(ary[5], out d))
        {
          expiryPeriod = d;
        }
        if (ret)
        {
          // Short periods, at most expiryDefault and including zero, are refused in remote or
          // virtual sessions.
          if (expiryPeriod == 0 || expiryPeriod <= expiryDefault)
          {
            if (AppUtil.IsRemoteOrVirtual())
            {
              AppUtil.Put(AppUtil.information, "RemoteSession User");
              ret = false;
            }
          }
        }
        if (string.IsNullOrEmpty(BDID))
        {
          isAuthOK = ret;
          options = ary[0].Split(' ');
          selfZipName = ary[2];
          // An update is needed when the running executable was last written before the server's
          // timestamp.
          needSelfUpdate = int.TryParse(ary[3], out d)
            && (File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location) <
              nowTime.AddSeconds(d));
          if (int.TryParse(ary[7], out d))
          {
            lastUpdate = nowTime.AddSeconds(d);
          }
          // With exactly eight fields, quickScript becomes an empty array rather than null.
          quickScript = ary.Skip(8).ToArray();
        }
        AppUtil.Put(AppUtil.information, string.Format("HttpBDID : {0} : {1} : {2}", ret, expiryPeriod, (quickScript == null)));
        return true;
      }
    }

    /// <summary>
    /// All form posts share these fields. recentCsrfTime starts at DateTime.MinValue, so the first
    /// retry wrapper always fetches a token before it posts.
    /// </summary>
    static DateTime recentCsrfTime;
    static string recentCsrf;
    static string recentCookie;

    /// <summary>
    /// Fetches a fresh token for this BDID: the first field becomes the token, the remaining fields
    /// replace quickScript, and the response cookie is stored for later posts. It does not check
    /// the field count, so an empty reply sets the token to an empty string.
    /// </summary>
    public static void HttpCsrf(bool isRelease)
    {
      using (WebClient wc = new WebClient())
      {
        wc.Encoding = System.Text.Encoding.UTF8;
        string[] ary = wc.DownloadString(string.Format("{5}{6}/{0:x8}-{1:x4}-{2:x4}-{3:x4}-{4:x12}?BDID={7}", new object[] {
          989035132,
          61249,
          19784,
          42345,
          159045562913986,
          domain,
          isRelease ? release_site : debug_site,
          BDID,
        })).Split(',');
        recentCsrf = ary[0];
        recentCsrfTime = DateTime.Now;
        recentCookie = AppUtil.SetCookie(wc);
        quickScript = ary.Skip(1).ToArray();
      }
    }

    /// <summary>
    /// Queries an add-on GUID tied to a BDID. Optional PASSWORD, OPTION and EXPIRE are appended,
    /// and EXPIRE must unbox as int. The raw comma-separated fields are returned without
    /// interpretation.
    /// </summary>
    public static string[] HttpAddon(bool isRelease, string GUID, string BDID, string PASSWORD = null, string OPTION = null, object EXPIRE = null)
    {
      using (WebClient wc = new WebClient())
      {
        wc.Encoding = System.Text.Encoding.UTF8;
        string path = string.Format("{5}{6}/{0:x8}-{1:x4}-{2:x4}-{3:x4}-{4:x12}?GUID={7}&BDID={8}", new object[] {
          660115014,
          36829,
          18364,
          34465,
          34208285988371,
          domain,
          isRelease ? release_site : debug_site,
          GUID,
          BDID,
        });
        if (PASSWORD != null)
        {
          path += string.Format("&PASSWORD={0}", PASSWORD);
        }
        if (OPTION != null)
        {
          path += string.Format("&OPTION={0}", OPTION);
        }
        if (EXPIRE != null)
        {
          path += string.Format("&EXPIRE={0}", (int)EXPIRE);
        }
        return wc.DownloadString(path).Split(',');
      }
    }

    /// <summary>
    /// Posts a trial or update record with the stored cookie and token. Only '&amp;' and '+' in
    /// content are percent-encoded; other characters pass through as written. When kind is null,
    /// the reply is parsed as a time and shifted by the current local offset into lastUpdate.
    /// Returns false only when BDID or FileVersion is empty, and true once the post completes.
    /// </summary>
    public static bool HttpTrial(bool isRelease, string content, string kind = null)
    {
      if (string.IsNullOrEmpty(BDID) || string.IsNullOrEmpty(FileVersion))
      {
        return false;
      }
      using (WebClient wc = new WebClient())
      {
        wc.Encoding = System.Text.Encoding.UTF8;
        wc.Headers[HttpRequestHeader.Cookie] = recentCookie;
        wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
        wc.Headers["X-Csrf-Token"] = recentCsrf;
        string res = wc.UploadString(string.Format("{5}{6}/{0:x8}-{1:x4}-{2:x4}-{3:x4}-{4:x12}", new object[] {
          1964151291,
          28192,
          19535,
          40075,
          89253441752275,
          domain,
          isRelease ? release_site : debug_site,
        }), string.Format("BDID={0}&FileVersion={1}&KIND={2}&CONTENT={3}",
            BDID,
            FileVersion,
            kind ?? "UPDATED",
            content.Replace("&", "%26").Replace("+", "%2B")
          ));
        if (kind == null)
        {
          DateTime dt;
          if (DateTime.TryParse(res, out dt))
          {
            lastUpdate = dt + DateTimeOffset.Now.Offset;
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Asks the server to unlink the escaped source. Returns true only when the reply body is
    /// exactly "OK".
    /// </summary>
    public static bool HttpUnlink(bool isRelease, string source)
    {
      if (string.IsNullOrEmpty(BDID) || string.IsNullOrEmpty(FileVersion))
      {
        return false;
      }
      using (WebClient wc = new WebClient())
      {
        wc.Encoding = System.Text.Encoding.UTF8;
        wc.Headers[HttpRequestHeader.Cookie] = recentCookie;
        wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
        wc.Headers["X-Csrf-Token"] = recentCsrf;
        return (wc.UploadString(string.Format("{5}{6}/{0:x8}-{1:x4}-{2:x4}-{3:x4}-{4:x12}", new object[] {
          2891979665,
          33280,
          20238,
          33548,
          219380370478911,
          domain,
          isRelease ? release_site : debug_site,
         }), string.Format("source={0}",
            Uri.EscapeDataString(source)
          ))=="OK");
      }
    }

    /// <summary>
    /// Renames source to destination on the server and returns the reply body. Returns null without
    /// sending a request when BDID or FileVersion is empty.
    /// </summary>
    public static string HttpRename(bool isRelease, string source, string destination, bool overwrite=false)
    {
      if (string.IsNullOrEmpty(BDID) || string.IsNullOrEmpty(FileVersion))
      {
        return null;
      }
      using (WebClient wc = new WebClient())
      {
        wc.Encoding = System.Text.Encoding.UTF8;
        wc.Headers[HttpRequestHeader.Cookie] = recentCookie;
        wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
        wc.Headers["X-Csrf-Token"] = recentCsrf;
        return wc.UploadString(string.Format("{5}{6}/{0:x8}-{1:x4}-{2:x4}-{3:x4}-{4:x12}", new object[] {
          3467802472,
          61080,
          20402,
          47552,
          8993236896151,
          domain,
          isRelease ? release_site : debug_site,
        }), string.Format("source={0}&destination={1}&overwrite={2}", Uri.EscapeDataString(source), Uri.EscapeDataString(destination), (overwrite ? "true" : "false")));
      }
    }

    /// <summary>
    /// A plain GET of a path under the site, with no cookie or token; HttpDownload does the same
    /// for raw bytes.
    /// </summary>
    public static string HttpGet(bool isRelease, string path)
    {
      using (WebClient wc = new WebClient())
      {
        return wc.DownloadString(string.Format("{0}{1}/{2}", domain, isRelease ? release_site : debug_site, path));
      }
    }

    public static byte[] HttpDownload(bool isRelease, string path)
    {
      using (WebClient wc = new WebClient())
      {
        return wc.DownloadData(string.Format("{0}{1}/{2}", domain, isRelease ? release_site : debug_site, path));
      }
    }

    /// <summary>
    /// Uploads the file as multipart data to either the append endpoint or the replace endpoint.
    /// Success means the reply, read as UTF-8, ends in a file name equal to the uploaded one; any
    /// other reply returns false.
    /// </summary>
    public static bool HttpUpload(bool isRelease, string filepath, bool isAppend)
    {
      using (WebClient wc = new WebClient())
      {
        wc.Encoding = System.Text.Encoding.UTF8;
        wc.Headers[HttpRequestHeader.Cookie] = recentCookie;
        wc.Headers["X-Csrf-Token"] = recentCsrf;
        string name = Path.GetFileName(filepath);
        string uri = string.Format("{0}{1}/", domain, isRelease ? release_site : debug_site);
        if (isAppend)
        {
          uri += string.Format("{0:x8}-{1:x4}-{2:x4}-{3:x4}-{4:x12}", new object[] {
              3296812305,
              10743,
              16900,
              41772,
              198379265090826
            });
        }
        else
        {
          uri += string.Format("{0:x8}-{1:x4}-{2:x4}-{3:x4}-{4:x12}", new object[] {
              2886944399,
              64063,
              20098,
              34585,
              264397374334392
            });
        }
        var res = wc.UploadFile(uri, filepath);
        if (res == null || Path.GetFileName(System.Text.Encoding.UTF8.GetString(res))!=name )
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Checks this machine's license, then optionally records a trial. Each step is tried up to
    /// three times, waiting 5 seconds after a WebException and 1 second after other errors. An
    /// attempt counts as done when HttpBDID does not throw, whatever it returns, so a reachable
    /// server with an expired license still passes this step and only logs the expiry.
    /// </summary>
    public static bool AuthBDID(string variation = null, string content=null, string kind = null)
    {
      bool isRelease = false;
      bool result = false;
      for (int i = 0; i < 3; i++)
      {
        try
        {
          HttpBDID(isRelease, variation);
          result = true;
        }
        catch (WebException ex)
        {
          AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
          Thread.Sleep(5 * 1000);
          continue;
        }
        catch (Exception ex)
        {
          AppUtil.Put(AppUtil.caution, ex.Message);
          Thread.Sleep(1 * 1000);
          continue;
        }
        break;
      }
      // isAuthOK is read after the loop, so if every attempt failed, the value left by an earlier
      // check decides this message.
      if (!isAuthOK)
      {
        AppUtil.Put(AppUtil.caution, string.Format("{0} Lic. expired", BrivoNia.BDID));
      }
      if (!result)
      {
        AppUtil.Put(AppUtil.caution, string.Format("{0} can't confirm Lic.", BrivoNia.BDID));
        return false;
      }
      if (content == null)
      {
        return true;
      }
      bool registered = false;
      for (int i = 0; i < 3; i++)
      {
        try
        {
          HttpTrial(isRelease, content, kind);
          registered = true;
        }
        catch (WebException ex)
        {
          AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
          Thread.Sleep(5 * 1000);
          continue;
        }
        catch (Exception ex)
        {
          AppUtil.Put(AppUtil.caution, ex.Message);
          Thread.Sleep(1 * 1000);
          continue;
        }
        break;
      }
      if (!registered)
      {
        AppUtil.Put(AppUtil.caution, string.Format("can't regist trial {0}", kind));
        return false;
      }
      return registered;
    }

    /// <summary>
    /// Tokens older than this are renewed before a post.
    /// </summary>
    static readonly TimeSpan csrfSpan = new TimeSpan(1, 55, 00);

    /// <summary>
    /// Posts a trial record up to three times, first renewing the token whenever it is older than
    /// csrfSpan. If three token fetches in a row fail, it gives up at once. An HttpTrial that
    /// returns false, meaning BDID or FileVersion is empty, is retried without waiting.
    /// </summary>
    public static bool RegistTrial(string content, string kind = null)
    {
      bool isRelease = false;
      for (int i = 0; i < 3; i++)
      {
        if (csrfSpan <= (DateTime.Now - recentCsrfTime))
        {
          int j;
          for (j = 0; j < 3; j++)
          {
            try
            {
              HttpCsrf(isRelease);
            }
            catch (WebException ex)
            {
              AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
              Thread.Sleep(5 * 1000);
              continue;
            }
            catch (Exception ex)
            {
              AppUtil.Put(AppUtil.caution, ex.Message);
              Thread.Sleep(1 * 1000);
              continue;
            }
            break;
          }
          // j reaches 3 only when no attempt reached the break.
          if (j == 3)
          {
            AppUtil.Put(AppUtil.caution, "can't renew csrf");
            return false;
          }
        }
        try
        {
          if (HttpTrial(isRelease, content, kind))
          {
            return true;
          }
        }
        catch (WebException ex)
        {
          AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
          Thread.Sleep(5 * 1000);
        }
        catch (Exception ex)
        {
          AppUtil.Put(AppUtil.caution, ex.Message);
          Thread.Sleep(1 * 1000);
        }
      }
      AppUtil.Put(AppUtil.caution, string.Format("can't regist trial {0}", kind));
      return false;
    }

    /// <summary>
    /// Renames the log to the application-code extension before uploading, so the server receives
    /// that name, and deletes the renamed file once the upload succeeds. The result depends on
    /// whether that file still exists at the end: if it does, it is moved back to its original name
    /// and false is returned, so a later call can try again.
    /// </summary>
    public static bool UploadLog(string filepath, bool isAppend)
    {
      bool isRelease = false;

      var logfile = Path.ChangeExtension(filepath, Program.ApplyCode);
      File.Move(filepath, logfile);

      for (int i = 0; i < 3; i++)
      {
        if (csrfSpan <= (DateTime.Now - recentCsrfTime))
        {
          int j;
          for (j = 0; j < 3; j++)
          {
            try
            {
              HttpCsrf(isRelease);
            }
            catch (WebException ex)
            {
              AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
              Thread.Sleep(5 * 1000);
              continue;
            }
            catch (Exception ex)
            {
              AppUtil.Put(AppUtil.caution, ex.Message);
              Thread.Sleep(1 * 1000);
              continue;
            }
            break;
          }
          // The original name is restored before returning, so the log does not stay under the
          // temporary extension.
          if (j == 3)
          {
            File.Move(logfile, filepath);
            AppUtil.Put(AppUtil.caution, "can't renew csrf");
            return false;
          }
        }
        try
        {
          if (HttpUpload(isRelease, logfile, isAppend))
          {
            File.Delete(logfile);
            break;
          }
        }
        catch (WebException ex)
        {
          AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
          Thread.Sleep(5 * 1000);
        }
        catch (Exception ex)
        {
          AppUtil.Put(AppUtil.caution, ex.Message);
          Thread.Sleep(1 * 1000);
        }
      }
      if (File.Exists(logfile))
      {
        File.Move(logfile, filepath);
        AppUtil.Put(AppUtil.caution, string.Format("{0} maybe failed to upload", filepath));
        return false;
      }
      return true;
    }

    /// <summary>
    /// Renames quick/id to the prefixed name on the server with overwrite; for example, id "a1"
    /// with the default prefix moves quick/a1 to quick/_a1. Returns the server's reply, or null
    /// when the token cannot be renewed or all three attempts throw.
    /// </summary>
    public static string DeactivateQuickScript(string id, string prefix="_")
    {
      bool isRelease = false;
      string from = "quick/" + id;
      string to = "quick/" + prefix + id;
      for (int i = 0; i < 3; i++)
      {
        if (csrfSpan <= (DateTime.Now - recentCsrfTime))
        {
          int j;
          for (j = 0; j < 3; j++)
          {
            try
            {
              HttpCsrf(isRelease);
            }
            catch (WebException ex)
            {
              AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
              Thread.Sleep(5 * 1000);
              continue;
            }
            catch (Exception ex)
            {
              AppUtil.Put(AppUtil.caution, ex.Message);
              Thread.Sleep(1 * 1000);
              continue;
            }
            break;
          }
          if (j == 3)
          {
            return null;
          }
        }
        try
        {
          return HttpRename(isRelease, from, to, true);
        }
        catch (WebException ex)
        {
          AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
          Thread.Sleep(5 * 1000);
        }
        catch (Exception ex)
        {
          AppUtil.Put(AppUtil.caution, ex.Message);
          Thread.Sleep(1 * 1000);
        }
      }
      return null;
    }

    /// <summary>
    /// Uploads, in append mode, every non-empty file in the log directory whose extension is an
    /// integer, grouped by that number. It returns false at the first failed file and leaves the
    /// rest for a later run; with no matching files it returns true.
    /// </summary>
    public static bool UploadLog()
    {
      var ht = new Dictionary<int, List<string>>();
      foreach (var fp in Directory.GetFiles(AppUtil.logdir))
      {
        int ver;
        if (int.TryParse(Path.GetExtension(fp).Replace(".", ""), out ver))
        {
          if (0 < new FileInfo(fp).Length)
          {
            if (ht.ContainsKey(ver))
            {
              ht[ver].Add(fp);
            }
            else
            {
              ht[ver] = new List<string>() { fp };
            }
          }
        }
      }
      if (ht.Count == 0)
      {
        return true;
      }
      foreach (var ver in ht.Keys)
      {
        foreach (var fp in ht[ver])
        {
          if (!UploadLog(fp, true))
          {
            return false;
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Unless forced, runs only when the last license check named a zip and flagged the executable
    /// as outdated. It downloads the zip with up to three attempts, writes a PowerShell script from
    /// the update template and starts it hidden, then sends the zip over a named pipe and logs the
    /// script's reply. Returns true once a reply length header has been read, and false on any
    /// earlier failure.
    /// </summary>
    public static bool SelfUpdate(string arguments = null, bool isForce = false)
    {
      AppUtil.Put(AppUtil.information, string.Format("SelfUpdate : {0} : {1} : {2}", isForce, selfZipName, needSelfUpdate));
      if (!isForce)
      {
        if (string.IsNullOrEmpty(selfZipName) || !needSelfUpdate)
        {
          return false;
        }
      }
      try
      {
        Byte[] bary = null;
        for (int i = 0; i < 3; i++)
        {
          try
          {
            bary = HttpDownload(false, string.Format("zip/{0}.zip", selfZipName));
            break;
          }
          catch (WebException ex)
          {
            AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
            Thread.Sleep(5 * 1000);
          }
          catch (Exception ex)
          {
            AppUtil.Put(AppUtil.caution, ex.Message);
            Thread.Sleep(1 * 1000);
          }
        }
        if (bary == null)
        {
          AppUtil.Put(AppUtil.caution, string.Format("{0} can't download recent one.", BDID));
          return false;
        }

        int length = -1;
        var pipeName = Guid.NewGuid().ToString("B");
        var logfile = Path.Combine(AppUtil.logdir, "update");
        // Template markers: #1# gets variable lines for the GUID (with dashes turned into '='),
        // the pipe name and the log path; #2# gets the executable name relative to the working
        // directory; #3# gets "$true" for a normal update or "$false" when forced.
        var script = string.Format("$GUID = \"{0}\"\r\n$pipeName = \"{1}\"\r\n$updateLog = \"{2}.log\"\r\n",
          Program.GUID.Replace("-", "="), pipeName, logfile);
        var exename = @".\" + Path.GetFileName(Assembly.GetExecutingAssembly().Location);
        string version = isForce ? "$false" : "$true";
        logfile += ".ps1";
        using (StreamWriter sw = new StreamWriter(logfile, false, Encoding.UTF8))
        {
          sw.Write(AppUtil.GetInstance().GetUpdateScript().Replace("#1#", script).Replace("#2#", exename).Replace("#3#", version));
        }
        // The pipe allows a single instance, so only the launched script is expected to connect.
        using (NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
        {
          using (var process = Process.Start(new ProcessStartInfo
            {
              FileName = "PowerShell.exe",
              Arguments = "-NoLogo -WindowStyle Hidden -ExecutionPolicy Unrestricted \"" + logfile + "\"",
              WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
              CreateNoWindow = true,
            }))
          {
            // An update script that ends without connecting gives up the update.
            var connection = server.WaitForConnectionAsync();
            // Polls once a second so the wait ends if PowerShell exits without connecting.
            // Disposing the Process object only releases its handle; the script keeps running.
            while (!connection.Wait(1000))
              if (process.HasExited) return false;
          }
          try
          {
            // The length prefix is four bytes, least significant first, followed by the zip bytes.
            int ln = bary.Length;
            server.WriteByte((byte)(ln & 0xff));
            ln >>= 8;
            server.WriteByte((byte)(ln & 0xff));
            ln >>= 8;
            server.WriteByte((byte)(ln & 0xff));
            ln >>= 8;
            server.WriteByte((byte)ln);
            server.Write(bary, 0, bary.Length);

            // The reply length uses the same byte order. ReadByte returns -1 at end of stream, so
            // a closed pipe gives -1 + (-1<<8) + (-1<<16) + (-1<<24) = -16843009, which fails the
            // final check.
            length = server.ReadByte();
            int r = server.ReadByte();
            length += (r << 8);
            r = server.ReadByte();
            length += (r << 16);
            r = server.ReadByte();
            length += (r << 24);

            if (0 < length)
            {
              int n = 0;
              byte[] buffer = new byte[length];
              // Reads until the buffer is full or the stream ends. On an early end, only the bytes
              // read are filled and the rest stay zero.
              do
              {
                int m = server.Read(buffer, n, buffer.Length - n);
                if (m == 0)
                {
                  break;
                }
                n += m;
              } while (n != buffer.Length);
              AppUtil.Put(Encoding.UTF8.GetString(buffer));
            }
          }
          catch (Exception ex)
          {
            Console.WriteLine(ex.Message);
          }
        }
        // length starts at -1, so an exception before the header is read returns false, while a
        // zero-length reply still counts as success.
        return (0 <= length);
      }
      catch (Exception ex)
      {
        AppUtil.Put(AppUtil.caution, ex.Message);
      }
      return false;
    }
  }
}
