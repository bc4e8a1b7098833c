using System.Collections.Generic;
using System.Reflection;

namespace boatrace
{
    // Declared for the build only; filled by the script issue.
    public static class Script
    {
        public static 買い目 試行(レース race, string name, string argument, ScriptSystem ss, out string reason, object extra = null)
        {
            reason = null;
            return null;
        }
        public static List<string> スクリプト一覧(string filter = null) { return new List<string>(); }
        public static string レース条件(レース race, string condition) { return null; }
        public static void スクリプト追加(string key, ImitationScript script) { }
        public static void スクリプト削除(string key) { }
        public static string ConvertContainsKey(string script) { return script; }
        public static string コンパイル(out Assembly asm, string path, bool log) { asm = null; return null; }
        public static void 登録(Assembly asm) { }
    }
}
