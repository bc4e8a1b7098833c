/*
 * Compiles encrypted script files into in-memory assemblies at run time and keeps one live object
 * per script ID in a dictionary guarded by a lock. A script's text is decrypted, then Extract
 * parses its header comment lines for the ID, timestamp, compiler language, reference assemblies
 * and class name. Compile builds the source, and a public constructor creates the instance.
 * AddFile also asks BrivoNia.HttpAddon for license data, may download a newer copy of the script,
 * and records expiry details; AuthAddon later repeats that lookup to create, refresh or dispose
 * instances. Do calls a named method on instances by reflection, with Dispose as the default.
 */
using Microsoft.CSharp;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Custom
{
    /// <summary>
    /// Owns the ID-to-container map. The accessors take the sync lock only around map access and
    /// instance creation, while compiling, file work and license lookups run outside it.
    /// </summary>
    public class Roslyn : IDisposable
    {
        /// <summary>
        /// Describes one loaded script: its header timestamp, license expiry data, compiled
        /// assembly and the object created from it. Entries made by AddScript have no filepath,
        /// assembly or className, so AuthAddon skips them.
        /// </summary>
        public class AsmContainer
        {
            /// <summary>
            /// Holds the header "Date:" timestamp. A script with the same ID replaces the stored
            /// one only when this value is strictly newer.
            /// </summary>
            public DateTime dt;
            /// <summary>
            /// DateTime.MaxValue for AddScript entries and DateTime.MinValue when AddFile got no
            /// usable license reply. A 3-parameter class is only instantiated while this value is
            /// not earlier than the current time.
            /// </summary>
            public DateTime dateOfExpiry;
            /// <summary>
            /// Comes from the fourth license field. It is -1 when AddFile got no usable reply, 0
            /// when that field fails to parse, and 0 for AddScript entries.
            /// </summary>
            public int expire;
            /// <summary>
            /// Set only by AddFile. AuthAddon needs it, with className, to build the instance
            /// later.
            /// </summary>
            public Assembly assembly;
            public string typeName;
            public string className;
            public string filepath;
            /// <summary>
            /// Null when construction failed, when the license had expired, or after Do caught an
            /// exception from a call on it.
            /// </summary>
            public Object instance;
            /// <summary>
            /// Taken from the instance here, so it is null when the instance is null. AddFile
            /// overwrites it from the assembly so the type stays known after AuthAddon creates an
            /// instance.
            /// </summary>
            public Type type;

            public AsmContainer(DateTime dt, DateTime dateOfExpiry, int expire, object instance, string filepath = null)
            {
                this.dt = dt;
                this.dateOfExpiry = dateOfExpiry;
                this.expire = expire;
                this.instance = instance;
                this.filepath = filepath;
                this.type = instance == null?null:instance.GetType();
            }
        }

        /// <summary>
        /// Decrypts script files and encrypts sources. It is supplied by the caller or else is the
        /// shared AppUtil instance, which Dispose leaves alone.
        /// </summary>
        private CryptographyUtil cryptographyUtil = null;
        /// <summary>
        /// Keyed by the script's header ID, so at most one script per ID is registered.
        /// </summary>
        private Dictionary<string, AsmContainer> container = null;
        /// <summary>
        /// Lock object for container.
        /// </summary>
        private Object sync = null;

        /// <summary>
        /// Builds the source in memory with the CodeDom provider named by the script's "Type:"
        /// header and the listed reference assemblies. On success it returns null and sets asm; on
        /// failure it returns the error collection and sets asm to null. CompilerErrorCollection
        /// also holds warnings, so a single warning makes the count positive and the build is
        /// treated as failed.
        /// </summary>
        public static CompilerErrorCollection Compile(out Assembly asm, string provider, string script, string[] assemblies)
        {
            CodeDomProvider codeDomProvider = CodeDomProvider.CreateProvider(provider);
            CompilerParameters options = new CompilerParameters(assemblies);
            options.GenerateInMemory = true;
            CompilerResults results = codeDomProvider.CompileAssemblyFromSource(options, new[] { script });
            if (0 < results.Errors.Count)
            {
                asm = null;
                return results.Errors;
            }
            asm = results.CompiledAssembly;
            return null;
        }

        /// <summary>
        /// Encrypts text through cryptographyUtil. When a path is given and the result is non-null,
        /// it also writes the bytes to that file, replacing any existing file. DecryptFile reads
        /// that form back.
        /// </summary>
        public byte[] Encrypt(string source, string filepath = null)
        {
            byte[] array = cryptographyUtil.Encrypt(source);
            if (array != null && filepath != null)
            {
                using (FileStream ostrm = new FileStream(filepath, FileMode.Create, FileAccess.Write))
                {
                    ostrm.Write(array, 0, array.Length);
                }
            }
            return array;
        }

        /// <summary>
        /// Inverse of Encrypt. When a path is given, the decrypted text is written to it as UTF-8,
        /// overwriting the file.
        /// </summary>
        public string Decrypt(byte[] array, string filepath = null)
        {
            string source = cryptographyUtil.Decrypt(array);
            if (source != null && filepath != null)
            {
                using (StreamWriter sw = new StreamWriter(filepath, false, Encoding.UTF8))
                {
                    sw.Write(source);
                }
            }
            return source;
        }

        /// <summary>
        /// Only unmaps the entries; their instances are not disposed here.
        /// </summary>
        public void Clear()
        {
            lock (sync)
            {
                container.Clear();
            }
        }

        /// <summary>
        /// Returns a snapshot copy, so callers can iterate while scripts are added or removed.
        /// </summary>
        public AsmContainer[] GetAsmContainers()
        {
            lock (sync)
            {
                return container.Values.ToArray();
            }
        }

        /// <summary>
        /// Reloads every file in the folder (the current directory when folder is null or empty)
        /// whose lowercased extension equals ext. ext must therefore be passed in lowercase with
        /// its leading dot.
        /// </summary>
        public List<AsmContainer> LoadScript(string ext, string folder = null)
        {
            List<AsmContainer> rmd;
            lock (sync)
            {
                // The old entries are taken and the map is cleared before loading, so every file
                // passes AddFile's duplicate check. The old instances are returned undisposed, and
                // the caller decides whether to run Do on them.
                rmd = container.Values.ToList();
                container.Clear();
            }
            // Files that fail to decrypt, parse or compile are only logged by AddFile and are
            // skipped.
            foreach (string fn in Directory.GetFiles(string.IsNullOrEmpty(folder)?@".\":folder))
            {
                if (Path.GetExtension(fn).ToLower() == ext)
                {
                    AddFile(fn);
                }
            }
            return rmd;
        }

        /// <summary>
        /// Reads the whole file and decrypts it. It returns null when the file has fewer than 3
        /// bytes or when an exception other than one specific HResult occurs.
        /// </summary>
        public string DecryptFile(string filepath)
        {
            for(; ; )
            {
                try
                {
                    using (FileStream ofs = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                    {
                        byte[] array = new byte[3];
                        // The 3-byte probe only checks that the file is not nearly empty. The
                        // stream is then rewound and read in full.
                        if (ofs.Read(array, 0, 3) == 3)
                        {
                            ofs.Seek(0, SeekOrigin.Begin);
                            array = new byte[ofs.Length];
                            ofs.Read(array, 0, array.Length);
                            return Decrypt(array);
                        }
                    }
                }
                catch (Exception e)
                {
                    AppUtil.Put(AppUtil.caution, e.Message);
                    // For this one HResult, the open is retried every 100 ms with no limit. Any
                    // other exception falls through to break, and the method returns null.
                    if (e.HResult == -2147024864)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                }
                break;
            }
            return null;
        }

        /// <summary>
        /// Parses the script's header lines in a fixed order and returns the source unchanged when
        /// the header is complete, or null otherwise. One reader is read top to bottom: first the
        /// line with "ID:", then the first "Date:" line that parses as "yyyy/MM/dd HH:mm:ss", then
        /// "Assembly:" lines up to the "Type:" line, then "Permit:" lines up to the "Source:" line.
        /// A key that appears out of this order is skipped. Each value is the run of non-space
        /// characters after the key; for example, "// ID:abc1 x" gives "abc1".
        /// </summary>
        public string Extract(string source, out string GUID, out DateTime dt, out string typeName, out List<string> assemblies, out string className)
        {
            int idx;
            GUID = null;
            dt = DateTime.MinValue;
            typeName = null;
            assemblies = new List<string>();
            className = null;
            List<string> permits = new List<string>();
            // A null source, as returned by a failed DecryptFile, yields null with every out value
            // at its default and an empty assemblies list.
            if (source == null) { return null; }
            using (StringReader r = new StringReader(source))
            {
                string text;
                while ((text = r.ReadLine()) != null)
                {
                    if ( (idx = text.IndexOf("ID:")) >= 0)
                    {
                        GUID = Regex.Replace(text, @"^.*\s?ID:(\S*)\s?.*$", "$1");
                        // Only the first matching line counts. The loops share one reader, so the
                        // next search starts after this line.
                        break;
                    }
                }
                while ((text = r.ReadLine()) != null)
                {
                    if ((idx = text.IndexOf("Date:")) >= 0)
                    {
                        string s = Regex.Replace(text, @"^.*\s?Date:(\S+ \S*)\s?.*$", "$1");
                        // A failed parse keeps the search going, and TryParseExact leaves dt at
                        // DateTime.MinValue. If no line parses, the reader is exhausted and the
                        // later searches find nothing.
                        if (DateTime.TryParseExact(s, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            break;
                        }
                    }
                }
                while ((text = r.ReadLine()) != null)
                {
                    if ((idx = text.IndexOf("Type:")) >= 0)
                    {
                        typeName = Regex.Replace(text, @"^.*\s?Type:(\S*)\s?.*$", "$1");
                        break;
                    }
                    if ((idx = text.IndexOf("Assembly:")) >= 0)
                    {
                        string s = Regex.Replace(text, @"^.*\s?Assembly:(\S*)\s?.*$", "$1");
                        if (!string.IsNullOrEmpty(s))
                        {
                            // The literal "myself" becomes the file name of the running program's
                            // entry assembly, so the script can reference the host's types.
                            if (s == "myself")
                            {
                                s = Path.GetFileName(Assembly.GetEntryAssembly().Location);
                            }
                            assemblies.Add(s);
                        }
                    }
                }
                while ((text = r.ReadLine()) != null)
                {
                    if ((idx = text.IndexOf("Source:")) >= 0)
                    {
                        className = Regex.Replace(text, @"^.*\s?Source:(\S*)\s?.*$", "$1");
                        break;
                    }
                    if ((idx = text.IndexOf("Permit:")) >= 0)
                    {
                        string s = Regex.Replace(text, @"^.*\s?Permit:(\S*)\s?.*$", "$1");
                        if (!string.IsNullOrEmpty(s))
                        {
                            permits.Add(s);
                        }
                    }
                }
            }
            // Without a Type line only an ID is required; with one, the Source class name is
            // required too.
            if (typeName == null)
            {
                if (GUID == null)
                {
                    return null;
                }
            }
            else
            {
                if (GUID == null || className == null)
                {
                    return null;
                }
            }
            return source;
        }

        /// <summary>
        /// Loads a script given as plain text, with no file, license lookup or update. The
        /// constructor arguments are the ID, the header timestamp, an empty option and, for
        /// 4-parameter classes, DateTime.MaxValue as the expiry.
        /// </summary>
        public AsmContainer AddScript(string script)
        {
            try
            {
                string source = Extract(script, out string GUID, out DateTime dt, out string typeName, out List<string> assemblies, out string className);
                if (source == null)
                {
                    return null;
                }
                lock (sync)
                {
                    // Equal or older timestamps for a known ID are rejected; only a strictly newer
                    // dt replaces the entry. The lock is released before compiling.
                    if (container.ContainsKey(GUID) && dt <= container[GUID].dt)
                    {
                        AppUtil.Put(AppUtil.information, string.Format("{0} is arleady entried.", GUID));
                        return null;
                    }
                }
                object tmp = null;
                CompilerErrorCollection errors = Compile(out Assembly asm, typeName, source, assemblies.ToArray());
                if (errors == null)
                {
                    // Constructors are tried in declaration order. CreateInstance picks the
                    // overload from the argument list, so the switch only decides which argument
                    // list to send. A parameter count other than 3 or 4 throws, is logged, and the
                    // next constructor is tried; if none succeeds, the method returns null. If the
                    // class is missing, GetType returns null and the outer catch logs the failure.
                    foreach (ConstructorInfo obj in asm.GetType(className).GetConstructors())
                    {
                        lock (sync)
                        {
                            try
                            {
                                switch (obj.GetParameters().Length)
                                {
                                    case 3:
                                        tmp = asm.CreateInstance(className, false, BindingFlags.Public | BindingFlags.Instance, null, new object[] { GUID, dt, "" }, null, null);
                                        break;
                                    case 4:
                                        tmp = asm.CreateInstance(className, false, BindingFlags.Public | BindingFlags.Instance, null, new object[] { GUID, dt, "", DateTime.MaxValue }, null, null);
                                        break;
                                    default:
                                        throw new NotSupportedException();
                                }
                                // The previous entry for this ID is replaced first and its
                                // instance is then disposed through Do, so the map does not point
                                // at the disposed object.
                                var pre = container.ContainsKey(GUID) ? container[GUID] : null;
                                var rmd = container[GUID] = new AsmContainer(dt, DateTime.MaxValue, 0, tmp);
                                if (pre != null)
                                {
                                    Do(pre);
                                }
                                return rmd;
                            }
                            catch (Exception e)
                            {
                                AppUtil.Put(AppUtil.caution, string.Format("Construcot Error : {0}:{1}", GUID, e.Message));
                                continue;
                            }
                        }
                    }
                }
                else
                {
                    List<string> msgs = new List<string>();
                    foreach (CompilerError o in errors)
                    {
                        msgs.Add(o.ToString());
                    }
                    AppUtil.Put(AppUtil.caution, string.Format("Compile Error : {0}:{1}", GUID, string.Join("\r\n", msgs)));
                }
            }
            catch (Exception e)
            {
                AppUtil.Put(AppUtil.caution, string.Format("Introduce Error : {0}\r\n{1}", e.Message, e.StackTrace));
            }
            return null;
        }

        /// <summary>
        /// Loads an encrypted script file, checks its license, may replace the file with a newer
        /// downloaded copy, then compiles it and registers it together with its path.
        /// </summary>
        public AsmContainer AddFile(string filepath)
        {
            bool beta = false;
            try
            {
                string source = Extract(DecryptFile(filepath), out string GUID, out DateTime dt, out string typeName, out List<string> assemblies, out string className);
                if (source == null)
                {
                    return null;
                }
                string[] ary = null;
                // Makes up to three attempts, pausing 5 s after a WebException and 1 s after any
                // other error. If every attempt fails, ary stays null.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        ary = BrivoNia.HttpAddon(beta, GUID, BrivoNia.BDID);
                        break;
                    }
                    catch (System.Net.WebException ex)
                    {
                        AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
                        System.Threading.Thread.Sleep(5000);
                    }
                    catch (Exception ex)
                    {
                        AppUtil.Put(AppUtil.caution, ex.Message);
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                string option = "";
                // Defaults used when there is no usable license reply: an empty option, an expiry
                // of MinValue (so 3-parameter classes are not created) and an expire value of -1.
                DateTime dt2 = DateTime.Now;
                DateTime dateOfExpiry = DateTime.MinValue;
                int expire2 = -1;
                if (ary == null)
                {
                    AppUtil.Put(AppUtil.caution, string.Format("{0} {1} can't confirm Lic.", GUID, BrivoNia.BDID));
                }
                else if (ary.Length < 6)
                {
                    AppUtil.Put(AppUtil.caution, string.Format("{0} {1} has no Lic. [{2}]", GUID, BrivoNia.BDID, ary.Length));
                }
                else
                {
                    // Reply times are epoch seconds. The epoch is shifted by the current local UTC
                    // offset so results compare directly with DateTime.Now; for example, with a +9
                    // h offset a value of 3600 lands at 10:00 local time on the epoch day.
                    DateTime UNIX_EPOCH = new DateTime(1970, 1, 1) + TimeZoneInfo.Local.GetUtcOffset(dt2);
                    // Reply fields used are [0] the option string passed to the constructor, [1]
                    // the expiry, [2] the time of the newest available script and [3] the value
                    // stored as expire. The reply must have at least six fields, though only these
                    // four are read.
                    option = ary[0];
                    if (int.TryParse(ary[1], out int iv))
                    {
                        dateOfExpiry = UNIX_EPOCH.AddSeconds(iv);
                    }
                    // A failed parse logs the license as expired and leaves expire2 at 0.
                    if (!int.TryParse(ary[3], out expire2))
                    {
                        AppUtil.Put(AppUtil.caution, string.Format("{0} {1} Lic. has expired [{2}]", GUID, BrivoNia.BDID, ary[3]));
                    }
                    // An update is fetched only when the third field's time is later than this
                    // file's header dt. For example, a header dt one hour earlier than that time
                    // triggers a download.
                    if (int.TryParse(ary[2], out iv) && dt < UNIX_EPOCH.AddSeconds(iv))
                    {
                        byte[] ba = null;
                        for (int i = 0; i < 3; i++)
                        {
                            try
                            {
                                ba = BrivoNia.HttpDownload(beta, string.Format("addon/{0}", GUID));
                                break;
                            }
                            catch (System.Net.WebException ex)
                            {
                                AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
                                System.Threading.Thread.Sleep(5000);
                            }
                            catch (Exception ex)
                            {
                                AppUtil.Put(AppUtil.caution, ex.Message);
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                        if (ba != null && 0 < ba.Length)
                        {
                            // The download is saved beside the original, named by the ID, and
                            // checked with DecryptFile and Extract before it replaces anything. A
                            // copy that fails the check is deleted, and the original file and
                            // header values are kept.
                            string updateFilepath = Path.Combine(Path.GetDirectoryName(filepath), GUID);
                            using (FileStream ostrm = new FileStream(updateFilepath, FileMode.Create, FileAccess.Write))
                            {
                                ostrm.Write(ba, 0, ba.Length);
                            }
                            string source_update = Extract(DecryptFile(updateFilepath), out string GUID_update, out DateTime dt_update, out string typeName_update, out List<string> assemblies_update, out string className_update);
                            if (source_update == null)
                            {
                                System.IO.File.Delete(updateFilepath);
                                AppUtil.Put(AppUtil.caution, string.Format("can't Extract {0}", updateFilepath));
                            }
                            else
                            {
                                // On success the original file is replaced and every header value
                                // switches to the new copy, including the ID if it differs.
                                System.IO.File.Delete(filepath);
                                System.IO.File.Move(updateFilepath, filepath);
                                AppUtil.Put(AppUtil.caution, string.Format("updated {0}", filepath));
                                source = source_update;
                                GUID = GUID_update;
                                dt = dt_update;
                                typeName = typeName_update;
                                assemblies = assemblies_update;
                                className = className_update;
                            }
                        }
                        else
                        {
                            AppUtil.Put(AppUtil.caution, string.Format("{0} {1} can't download recent one.", GUID, BrivoNia.BDID));
                        }
                    }
                }
                lock (sync)
                {
                    // Same rule as AddScript: only a strictly newer header dt replaces a
                    // registered ID.
                    if (container.ContainsKey(GUID) && dt <= container[GUID].dt)
                    {
                        AppUtil.Put(AppUtil.information, string.Format("{0}:{1} is arleady entried.", GUID, filepath));
                        return null;
                    }
                }
                object tmp = null;
                CompilerErrorCollection errors = Compile(out Assembly asm, typeName, source, assemblies.ToArray());
                if (errors == null)
                {
                    foreach (ConstructorInfo obj in asm.GetType(className).GetConstructors())
                    {
                        lock (sync)
                        {
                            try
                            {
                                switch (obj.GetParameters().Length)
                                {
                                    case 3:
                                        // An expired or unconfirmed license leaves tmp null, yet
                                        // the entry is still stored with its assembly, so
                                        // AuthAddon can create the instance once a valid reply
                                        // arrives.
                                        if(dateOfExpiry < dt2)
                                        {
                                            AppUtil.Put(AppUtil.caution, string.Format("{0} {1} Lic. has expired [{2}]", GUID, BrivoNia.BDID, string.Join(",", ary)));
                                        }
                                        else
                                        {
                                            tmp = asm.CreateInstance(className, false, BindingFlags.Public | BindingFlags.Instance, null, new object[] { GUID, dt, option }, null, null);
                                        }
                                        break;
                                    case 4:
                                        // 4-parameter classes are created whatever the expiry and
                                        // receive it as the fourth argument.
                                        tmp = asm.CreateInstance(className, false, BindingFlags.Public | BindingFlags.Instance, null, new object[] { GUID, dt, option, dateOfExpiry }, null, null);
                                        break;
                                    default:
                                        throw new NotSupportedException();
                                }
                                var pre = container.ContainsKey(GUID) ? container[GUID] : null;
                                var rmd = container[GUID] = new AsmContainer(dt, dateOfExpiry, expire2, tmp, filepath);
                                // assembly, className and type are kept even when tmp is null,
                                // because AuthAddon and Do rely on them.
                                rmd.assembly = asm; rmd.className = className; rmd.type = asm.GetType(className);
                                if (pre != null)
                                {
                                    Do(pre);
                                }
                                return rmd;
                            }
                            catch (Exception e)
                            {
                                AppUtil.Put(AppUtil.caution, string.Format("Construcot Error : {0}:{1} {2}", GUID, filepath, e.Message));
                                continue;
                            }
                        }
                    }
                }
                else
                {
                    List<string> msgs = new List<string>();
                    foreach (CompilerError o in errors)
                    {
                        msgs.Add(o.ToString());
                    }
                    AppUtil.Put(AppUtil.caution, string.Format("Compile Error : {0}:{1} {2}", GUID, filepath, string.Join("\r\n", msgs)));
                }
            }
            catch (Exception e)
            {
                AppUtil.Put(AppUtil.caution, string.Format("Introduce Error : {0} {1}\r\n{2}", filepath, e.Message, e.StackTrace));
            }
            return null;
        }

        /// <summary>
        /// Re-checks the license of every file-loaded entry and brings its instance in line with
        /// the reply. It disposes 3-parameter instances whose expiry has passed and creates missing
        /// instances. Otherwise it calls the method named by option (default "Option") with the
        /// latest option data.
        /// </summary>
        public void AuthAddon(string option = null)
        {
            bool beta = false;
            List<string> keys = new List<string>();
            if (option == null)
            {
                option = "Option";
            }
            lock (sync)
            {
                // Keys are copied under the lock and each entry is looked up again later, so
                // entries removed in between are skipped and no lock is held during license
                // lookups.
                foreach (var pair in container)
                {
                    if (pair.Value.filepath == null)
                    {
                        continue;
                    }
                    keys.Add(pair.Key);
                }
            }
            foreach (string key in keys)
            {
                AsmContainer asmContainer;
                lock (sync)
                {
                    asmContainer = container.ContainsKey(key) ? container[key] : null;
                }
                if (asmContainer == null)
                {
                    continue;
                }
                {
                    string[] ary = null;
                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            ary = BrivoNia.HttpAddon(beta, key, BrivoNia.BDID);
                            break;
                        }
                        catch (System.Net.WebException ex)
                        {
                            AppUtil.Put(AppUtil.caution, AppUtil.WebExceptionMessage(ex));
                            System.Threading.Thread.Sleep(5000);
                        }
                        catch (Exception ex)
                        {
                            AppUtil.Put(AppUtil.caution, ex.Message);
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                    string option2 = null;
                    DateTime dt = DateTime.Now;
                    if (ary == null)
                    {
                        AppUtil.Put(AppUtil.caution, string.Format("{0} {1} can't confirm Lic.", key, BrivoNia.BDID));
                    }
                    else if (ary.Length < 6)
                    {
                        AppUtil.Put(AppUtil.caution, string.Format("{0} {1} has no Lic. [{2}]", key, BrivoNia.BDID, ary.Length));
                    }
                    else
                    {
                        // Uses the same reply layout and epoch shift as AddFile. On a missing or
                        // short reply the entry keeps its previous expiry and option2 stays null,
                        // so nothing is created or called. A 3-parameter instance whose stored
                        // expiry has passed is still disposed.
                        DateTime UNIX_EPOCH = new DateTime(1970, 1, 1) + TimeZoneInfo.Local.GetUtcOffset(dt);
                        option2 = ary[0];
                        if (int.TryParse(ary[1], out int iv))
                        {
                            asmContainer.dateOfExpiry = UNIX_EPOCH.AddSeconds(iv);
                        }
                        // The expire field is written directly on the entry; a failed parse stores
                        // 0.
                        if (!int.TryParse(ary[3], out asmContainer.expire))
                        {
                            AppUtil.Put(AppUtil.caution, string.Format("{0} {1} Lic. has expired [{2}]", key, BrivoNia.BDID, ary[3]));
                        }
                    }
                    if (asmContainer.assembly != null)
                    {
                        // Only the first constructor is examined, whereas AddFile tries all of
                        // them. Each continue simply ends this one-item loop.
                        foreach (ConstructorInfo obj in asmContainer.assembly.GetType(asmContainer.className).GetConstructors().Take(1))
                        {
                            switch (obj.GetParameters().Length)
                            {
                                case 3:
                                    // After Dispose the instance is dropped. A later call can
                                    // rebuild it once the expiry has been renewed.
                                    if (asmContainer.dateOfExpiry < dt)
                                    {
                                        Do(asmContainer);
                                        asmContainer.instance = null;
                                        AppUtil.Put(AppUtil.caution, string.Format("{0} {1} Lic. has expired [{2}]", key, BrivoNia.BDID, asmContainer.dateOfExpiry));
                                        continue;
                                    }
                                    if (option2 == null)
                                    {
                                        continue;
                                    }
                                    if(asmContainer.instance == null)
                                    {
                                        try
                                        {
                                            // A freshly created instance already got option2
                                            // through its constructor, so the option method is not
                                            // also called for it.
                                            asmContainer.instance = asmContainer.assembly.CreateInstance(asmContainer.className, false, BindingFlags.Public | BindingFlags.Instance, null, new object[] { key, asmContainer.dt, option2 }, null, null);
                                            continue;
                                        }
                                        catch (Exception e)
                                        {
                                            AppUtil.Put(AppUtil.caution, string.Format("Construcot Error : {0}:{1} {2}", key, asmContainer.filepath, e.Message));
                                            continue;
                                        }
                                    }
                                    // The method receives a single argument, an object[] holding
                                    // option2, so it must take one array parameter. For
                                    // 4-parameter classes the array also carries the expiry.
                                    Do(asmContainer, option, new object[] { new object[] { option2 } });
                                    continue;
                                case 4:
                                    if (option2 == null)
                                    {
                                        continue;
                                    }
                                    if (asmContainer.instance == null)
                                    {
                                        try
                                        {
                                            asmContainer.instance = asmContainer.assembly.CreateInstance(asmContainer.className, false, BindingFlags.Public | BindingFlags.Instance, null, new object[] { key, asmContainer.dt, option2, asmContainer.dateOfExpiry }, null, null);
                                            continue;
                                        }
                                        catch (Exception e)
                                        {
                                            AppUtil.Put(AppUtil.caution, string.Format("Construcot Error : {0}:{1} {2}", key, asmContainer.filepath, e.Message));
                                            continue;
                                        }
                                    }
                                    Do(asmContainer, option, new object[] { new object[] { option2, asmContainer.dateOfExpiry } });
                                    continue;
                                default:
                                    continue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the entry by reference. Returning right after Remove stops the enumeration over
        /// the changed dictionary. Like the other removers, it does not dispose the instance.
        /// </summary>
        public AsmContainer Remove(AsmContainer value)
        {
            lock (sync)
            {
                foreach (var pair in container)
                {
                    if (pair.Value == value)
                    {
                        container.Remove(pair.Key);
                        return value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the removed entry, or null for an unknown ID.
        /// </summary>
        public AsmContainer RemoveGUID(string GUID)
        {
            lock (sync)
            {
                if (container.ContainsKey(GUID))
                {
                    AsmContainer rmd = container[GUID];
                    container.Remove(GUID);
                    return rmd;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes the first entry with exactly this path string; a path spelled differently does
        /// not match.
        /// </summary>
        public AsmContainer RemoveFile(string filepath)
        {
            lock (sync)
            {
                foreach (var pair in container)
                {
                    if (pair.Value.filepath == filepath)
                    {
                        AsmContainer rmd = pair.Value;
                        container.Remove(pair.Key);
                        return rmd;
                    }
                }
            }
            return null;
        }

        public AsmContainer GetContainerGUID(string GUID)
        {
            lock (sync)
            {
                return container.ContainsKey(GUID) ? container[GUID] : null;
            }
        }

        /// <summary>
        /// Does a linear search by exact path. Passing null matches the first entry loaded by
        /// AddScript, whose path is null.
        /// </summary>
        public AsmContainer GetContainerFile(string filepath)
        {
            lock (sync)
            {
                foreach (var pair in container)
                {
                    if (pair.Value.filepath == filepath)
                    {
                        return pair.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reports presence only; an entry whose instance is null still counts as registered.
        /// </summary>
        public bool isRegistered(string GUID)
        {
            lock (sync)
            {
                return container.ContainsKey(GUID);
            }
        }

        /// <summary>
        /// Calls a public method on one instance by reflection, using Dispose when method is null
        /// and no arguments unless some are given. Nothing happens when the instance or type is
        /// null or the method is not found. A non-null return value is logged, and an exception
        /// drops the instance so later calls skip it.
        /// </summary>
        public void Do(AsmContainer obj, string method = null, object[] parameters = null)
        {
            if (obj.instance == null || obj.type == null)
            {
                return;
            }
            MethodInfo minfo = obj.type.GetMethod(method == null ? "Dispose" : method);
            if (minfo != null)
            {
                try
                {
                    object[] ptrs = parameters == null ? new object[] { } : parameters;
                    var v = minfo.Invoke(obj.instance, ptrs);
                    if (v != null)
                    {
                        AppUtil.Put(AppUtil.information, string.Format("{0} {1}\r\n{2}", obj.filepath, method, v.ToString()));
                    }
                }
                catch (Exception e)
                {
                    obj.instance = null;
                    AppUtil.Put(AppUtil.caution, string.Format("{0} {1} {2}", obj.filepath, method, e.Message));
                }
            }
        }

        /// <summary>
        /// The lock is held for the whole pass, so other threads that use the map wait until every
        /// instance has run.
        /// </summary>
        public void Do(string method = null, object[] parameters = null)
        {
            object[] ptrs = parameters == null ? new object[] { } : parameters;
            lock (sync)
            {
                foreach (var pair in container)
                {
                    Do(pair.Value, method, ptrs);
                }
            }
        }

        /// <summary>
        /// Without an argument, the shared AppUtil.cryptographyUtil is used, which Dispose will not
        /// dispose.
        /// </summary>
        public Roslyn(CryptographyUtil cryptographyUtil = null)
        {
            this.cryptographyUtil = cryptographyUtil == null ? AppUtil.cryptographyUtil : cryptographyUtil;
            container = new Dictionary<string, AsmContainer>();
            sync = new Object();
        }

        /// <summary>
        /// Drops the map without calling Dispose on the script instances; Do() with no arguments is
        /// what reaches them. cryptographyUtil is disposed only when it is not the shared instance.
        /// </summary>
        public void Dispose()
        {
            if (container != null)
            {
                container = null;
            }
            if (cryptographyUtil != null && cryptographyUtil != AppUtil.cryptographyUtil)
            {
                cryptographyUtil.Dispose();
            }
            cryptographyUtil = null;
        }
    }

}
