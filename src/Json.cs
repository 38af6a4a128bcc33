/*
 * Wraps one JavaScriptSerializer limited to 4 MB of JSON text, and adds lookups that never throw,
 * returning a default when a key is missing or has the wrong type.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace TieMark {
    static class Json {
        static readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };

        public static string Gerar(object o) { return js.Serialize(o); }
        public static Dictionary<string, object> Ler(string s) {
            // Returns null for invalid text and for any root that is not an object, such as an
            // array.
            try { return js.DeserializeObject(s) as Dictionary<string, object>; } catch { return null; }
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string k) {
            object v; return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }
        public static string Str(Dictionary<string, object> d, string k) {
            object v; return d != null && d.TryGetValue(k, out v) ? v as string : null;
        }
        public static long Num(Dictionary<string, object> d, string k, long padrao) {
            // Strings and booleans are refused even when they look numeric, so "30" gives padrao.
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null || v is string || v is bool) return padrao;
            // Non-integer numbers are rounded to the nearest integer with halves going to even, so
            // 2.5 gives 2. Values beyond the long range or of other types give padrao.
            try { return Convert.ToInt64(v); } catch { return padrao; }
        }
        public static bool Bool(Dictionary<string, object> d, string k, bool padrao) {
            // Only a real JSON boolean counts, so 1 or "true" yield padrao.
            object v; return d != null && d.TryGetValue(k, out v) && v is bool ? (bool)v : padrao;
        }
    }
}
