/*
 * Converts text into the race enums JyoCode, Kachishiki and Lane, and holds a fixed color table.
 * Cache keeps encrypted text in files under a local folder, named by hashing the key they were
 * made for. The two small record classes carry race result fields set through their constructors.
 * Every Cache file operation runs under one shared lock, so Read, Write and Reset on any instance
 * never overlap.
 */
using Custom;
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace boatrace
{
    public class BoatDef
    {
        public static JyoCode ToJyoCode(string s)
        {
            // Walks the enum one step at a time from トップページ, comparing member names with s. If
            // nothing matches, the loop ends at 不明 and that is returned.
            JyoCode i = JyoCode.トップページ;
            for (; i < JyoCode.不明; i++)
            {
                if (i.ToString() == s)
                {
                    break;
                }
            }
            return i;

        }
        public static Kachishiki ToKachishiki(string s)
        {
            // Turns ASCII and full-width 2 and 3 into kanji so that input such as "3連単" becomes
            // "三連単" and matches the enum member name.
            s = s.Trim().Replace("2", "二").Replace("3", "三").Replace("２", "二").Replace("３", "三");
            Kachishiki i = Kachishiki.単勝;
            for (; i < Kachishiki.不明; i++)
            {
                if (i.ToString() == s)
                {
                    break;
                }
            }
            return i;

        }
        /// <summary>
        /// Reads the bet type from the shape of the bet string, checking only its length and the
        /// character at index 1. For example, "1-2-3" gives 三連単, "1=2=3" gives 三連複, "1-2" gives
        /// 二連単, "4" gives 単勝, and any other length or separator gives 不明.
        /// </summary>
        public static Kachishiki 買い目2勝式(string 買い目)
        {
            switch (買い目.Length)
            {
                case 5:
                    if (買い目[1] == '-')
                    {
                        return Kachishiki.三連単;
                    }
                    else if (買い目[1] == '=')
                    {
                        return Kachishiki.三連複;
                    }
                    break;
                case 3:
                    if (買い目[1] == '-')
                    {
                        return Kachishiki.二連単;
                    }
                    else if (買い目[1] == '=')
                    {
                        return Kachishiki.二連複;
                    }
                    break;
                case 1:
                    return Kachishiki.単勝;
            }
            return Kachishiki.不明;
        }
        public static Lane ToLane(string s)
        {
            s = s.Trim();
            Lane i = Lane.白;
            for (; i < Lane.不明; i++)
            {
                if (i.ToString() == s)
                {
                    break;
                }
                // Also accepts the member's numeric value, so a lane can be given either by name
                // or as a digit string.
                if (((int)i).ToString() == s)
                {
                    break;
                }
            }
            return i;

        }

        /// <summary>
        /// Six rows of three colors each, read as [row, column].
        /// </summary>
        public static Color[,] ColorSets = {
            { Color.Black,Color.White,Color.White},
            { Color.White,Color.FromArgb(80,80,80),Color.FromArgb(202,203,204)},
            { Color.White,Color.FromArgb(240,65,65),Color.FromArgb(253,203,204)},
            { Color.White,Color.FromArgb(65,132,208),Color.FromArgb(202,216,246)},
            { Color.Black,Color.FromArgb(236,233,98),Color.FromArgb(249,250,218)},
            { Color.White,Color.FromArgb(84,183,77),Color.FromArgb(202,230,213)}
        };

    }

    public class Cache
    {
        /// <summary>
        /// Guards both the shared MD5 instance and all file access, because the static hash object
        /// is shared by every Cache.
        /// </summary>
        private static object sync = new object();

        public string origin { get; private set; }
        public string cachepath { get; private set; }
        public const string cachefolder = ".\\Cache";

        private static MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

        public Cache(string origin)
        {
            this.origin = origin;
            lock (sync)
            {
                // The file name is the Base64 MD5 of the UTF-8 origin. '/' is replaced because it
                // would split the name into folders.
                cachepath = Path.Combine(cachefolder, Convert.ToBase64String(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(origin))).Replace('/', '-'));
            }
        }
        public Cache(int number)
        {
            origin = number.ToString();
            lock (sync)
            {
                // An underscore is added at position 4 + number % 8. For example, 13 % 8 = 5, so
                // it goes at index 9. This makes numeric keys name their files differently from a
                // string key with the same text.
                cachepath = Path.Combine(cachefolder, Convert.ToBase64String(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(number.ToString()))).Replace('/', '-').Insert(4 + number % 8, "_"));
            }
        }
        public void Reset()
        {
            lock (sync)
            {
                if (File.Exists(cachepath))
                {
                    File.Delete(cachepath);
                }
            }
        }
        public string Read()
        {
            lock (sync)
            {
                if (File.Exists(cachepath))
                {
                    try
                    {
                        // Reads the whole file into one buffer and returns the decrypted text
                        // straight from inside the using block.
                        using (FileStream fs = new FileStream(cachepath, FileMode.Open, FileAccess.Read))
                        {
                            byte[] bytes = new byte[fs.Length];
                            fs.Read(bytes, 0, bytes.Length);
                            return AppUtil.cryptographyUtil.Decrypt(bytes);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppUtil.Put(AppUtil.caution, string.Format("{0}({1}) {2}", cachepath, origin, ex.Message));
                    }
                    // Reached only when reading or decrypting threw, so a damaged file is removed
                    // and the next read finds no entry. In that case, and when no file exists, the
                    // method returns null.
                    File.Delete(cachepath);
                }
            }
            return null;
        }
        public void Write(string s)
        {
            lock (sync)
            {
                try
                {
                    if (!Directory.Exists(cachefolder))
                    {
                        Directory.CreateDirectory(cachefolder);
                    }
                    byte[] bytes = AppUtil.cryptographyUtil.Encrypt(s);
                    // Nothing is written when encryption returns null. FileMode.Create replaces
                    // any earlier contents.
                    if (bytes != null)
                    {
                        using (FileStream fs = new FileStream(cachepath, FileMode.Create, FileAccess.Write))
                        {
                            fs.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged rather than thrown, so callers cannot tell whether the
                    // write happened.
                    AppUtil.Put(AppUtil.caution, ex.Message);
                }
            }
        }
        public static object lastSync = new object();
        public static DateTime lastAccess = new DateTime(0);
        public static string 集計期間 = null;

    }


    public class 簡易結果
    {
        public 簡易結果(int レース番号, Lane 枠, int 進入コース, double スタートタイミング, string 成績)
        {
            this.レース番号 = レース番号;
            this.枠 = 枠;
            this.進入コース = 進入コース;
            this.スタートタイミング = スタートタイミング;
            this.成績 = 成績;
        }

        public int レース番号 { get; }
        public Lane 枠 { get; }
        /// <summary>
        /// レース番号 and 枠 are fixed at construction, while these three can still be changed from
        /// inside the assembly.
        /// </summary>
        public int 進入コース { get; internal set; }
        public double スタートタイミング { get; internal set; }
        public string 成績 { get; internal set; }
    }

    public class 前走成績要素
    {
        public 前走成績要素(int R, Lane 枠, string 進入, string ST, string 着順, string url)
        {
            this.R = R;
            this.枠 = 枠;
            this.進入 = 進入;
            this.ST = ST;
            this.着順 = 着順;
            this.url = url;
        }

        public int R { get; }
        public Lane 枠 { get; }
        public string 進入 { get; }
        public string ST { get; }
        public string 着順 { get; }
        public string url { get; }
    }

}
