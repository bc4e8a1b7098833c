using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Custom;

namespace boatrace
{
    /// <summary>
    /// The registered scripts: the classes deriving ImitationScript in the user's script file, and
    /// the script objects other windows register under a key. A script is found by any of the
    /// names its GetNames gives.
    /// </summary>
    public static class Script
    {
        static readonly Dictionary<string, ImitationScript> scripts = new Dictionary<string, ImitationScript>();

        /// <summary>
        /// Compiles the script file in memory, referencing the program's own assembly. Returns null
        /// on success, else the errors.
        /// </summary>
        public static string コンパイル(out Assembly asm, string path, bool log)
        {
            asm = null;
            string errors;
            try
            {
                var result = Roslyn.Compile(out asm, "CSharp", File.ReadAllText(path),
                    new[] { "System.dll", "System.Core.dll", typeof(Script).Assembly.Location });
                if (result == null)
                {
                    AppUtil.Put(AppUtil.information, $"{path} compiled");
                    return null;
                }
                errors = string.Join(Environment.NewLine, result.Cast<CompilerError>().Select(e => e.ToString()));
            }
            catch (Exception e)
            {
                errors = e.Message;
            }
            if (log) AppUtil.Put(AppUtil.caution, $"{path} {errors}");
            return errors;
        }

        /// <summary>
        /// Registers one instance of each ImitationScript class of the assembly under its full name.
        /// </summary>
        public static void 登録(Assembly asm)
        {
            foreach (var type in asm.GetTypes().Where(t => typeof(ImitationScript).IsAssignableFrom(t) && !t.IsAbstract))
            {
                スクリプト追加(type.FullName, (ImitationScript)Activator.CreateInstance(type, true));
                AppUtil.Put(AppUtil.information, $"{type.FullName} registered");
            }
        }

        public static void スクリプト追加(string key, ImitationScript script)
        {
            lock (scripts) scripts[key] = script;
        }

        public static void スクリプト削除(string key)
        {
            lock (scripts) scripts.Remove(key);
        }

        /// <summary>
        /// The script setting may name environment variables (%NAME%), which are expanded.
        /// </summary>
        public static string ConvertContainsKey(string script)
        {
            return string.IsNullOrEmpty(script) ? script : Environment.ExpandEnvironmentVariables(script);
        }

        /// <summary>
        /// The names of every registered script, or those that contain filter.
        /// </summary>
        public static List<string> スクリプト一覧(string filter = null)
        {
            var names = new List<string>();
            lock (scripts)
            {
                foreach (var script in scripts.Values)
                {
                    try
                    {
                        names.AddRange(script.GetNames().Where(n => filter == null || n.Contains(filter)));
                    }
                    catch (Exception e)
                    {
                        AppUtil.Put(AppUtil.caution, e.Message);
                    }
                }
            }
            return names;
        }

        static ImitationScript Find(string name)
        {
            lock (scripts)
            {
                return scripts.Values.FirstOrDefault(s => { try { return s.GetNames().Contains(name); } catch { return false; } });
            }
        }

        /// <summary>
        /// Runs the named script on the race into a new 買い目. Returns it, or null with the reason:
        /// what the script returned, or the exception's message.
        /// </summary>
        public static 買い目 試行(レース race, string name, string argument, ScriptSystem ss, out string reason, object extra = null)
        {
            var script = Find(name);
            if (script == null)
            {
                reason = $"{name} : スクリプトなし";
                return null;
            }
            var result = new 買い目(race);
            try
            {
                reason = script.ExecScript(name, race, result, ss, argument);
            }
            catch (Exception e)
            {
                reason = e.Message;
            }
            return string.IsNullOrEmpty(reason) ? result : null;
        }

        /// <summary>
        /// The named script's race condition on the race: null when the race passes, else why not.
        /// </summary>
        public static string レース条件(レース race, string condition)
        {
            var script = Find(condition);
            if (script == null) return $"{condition} : スクリプトなし";
            try
            {
                return script.RaceCondition(condition, race);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
