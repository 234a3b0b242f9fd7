using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace LorriRa
{
    /// <summary>
    /// 极简 JSON 读取：对象为 Dictionary&lt;string, object&gt;，数组为 List&lt;object&gt;。
    /// </summary>
    public static class Json
    {
        /// <summary>Parses JSON text; objects become Dictionary&lt;string, object&gt; and arrays object[].</summary>
        public static object Parse(string text)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = int.MaxValue;
            return js.DeserializeObject(text);
        }

        /// <summary>The value as an object, or null when it is not one.</summary>
        public static Dictionary<string, object> AsObj(object o)
        {
            return o as Dictionary<string, object>;
        }

        /// <summary>The value as a list, or null when it is not an array.</summary>
        public static List<object> AsArr(object o)
        {
            object[] arr = o as object[];
            return arr == null ? null : new List<object>(arr);
        }

        /// <summary>The value under key, or null when the object or the key is missing.</summary>
        public static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>The string under key, or null when it is missing or not a string.</summary>
        public static string GetStr(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as string;
        }

        /// <summary>The number under key, or def when it is missing or not a number.</summary>
        public static long GetLong(Dictionary<string, object> d, string key, long def)
        {
            object v = Get(d, key);
            if (v is int || v is long || v is decimal || v is double)
            {
                return Convert.ToInt64(v);
            }
            return def;
        }

        /// <summary>The strings of the array under key; empty, never null, when it is missing.</summary>
        public static List<string> GetStrList(Dictionary<string, object> d, string key)
        {
            List<string> list = new List<string>();
            List<object> arr = AsArr(Get(d, key));
            if (arr != null)
            {
                foreach (object o in arr)
                {
                    if (o is string) { list.Add((string)o); }
                }
            }
            return list;
        }
    }
}
