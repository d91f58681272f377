// Stand-in for the K3 Cloud platform's utilities (Kingdee.BOS.Util, Kingdee.BOS.Resource, Kingdee.BOS.JSON).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.Util
{
    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static bool IsEmpty(string s) => string.IsNullOrWhiteSpace(s);

        public static string JoinFilterString(string filter1, string filter2, string op = "AND")
        {
            if (string.IsNullOrWhiteSpace(filter1)) return filter2 ?? string.Empty;
            if (string.IsNullOrWhiteSpace(filter2)) return filter1;
            return string.Format("({0}) {1} ({2})", filter1, op, filter2);
        }

        public static bool IsNullOrEmptyOrWhiteSpace(this string s) => string.IsNullOrWhiteSpace(s);

        public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);
    }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmpty(object o)
        {
            if (o == null || o is DBNull) return true;
            if (o is string s) return s.Length == 0;
            if (o is ICollection c) return c.Count == 0;
            return false;
        }

        public static bool IsNullOrEmptyOrWhiteSpace(this object o)
        {
            if (o is string s) return string.IsNullOrWhiteSpace(s);
            return IsNullOrEmpty(o);
        }

        public static bool IsEmptyPrimaryKey(object o)
        {
            if (IsNullOrEmptyOrWhiteSpace(o)) return true;
            if (o is Kingdee.BOS.Orm.DataEntity.DynamicObject d) o = d["Id"];
            long id;
            return long.TryParse(Convert.ToString(o), out id) ? id == 0 : string.IsNullOrWhiteSpace(Convert.ToString(o));
        }

        public static int Long2Int(this object o) => int.TryParse(Convert.ToString(o), out var v) ? v : 0;

        public static bool In<T>(this T value, params T[] values) => values.Contains(value);

        /// <summary>A copy of an object, as the platform copies a Context to work in another org; a copied Context keeps the same store.</summary>
        public static object CreateCopy(object obj) =>
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(obj, null);
    }

    public static class DateTimeFormatUtils
    {
        /// <summary>A KSQL date literal: {ts'yyyy-MM-dd HH:mm:ss'}.</summary>
        public static string ToKSQlFormat(DateTime date) => "{ts'" + date.ToString("yyyy-MM-dd HH:mm:ss") + "'}";
    }

    public static class CultureInfoUtils
    {
        public static void SetCurrentLanguage(Context ctx, int lcid = 2052) { }
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { BOS, FIN, FI, FINANCIAL, SC, CorporateFinance }

    public static class ResManager
    {
        /// <summary>Returns the Chinese text itself: the stand-in holds no other language.</summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem = SubSystemType.BOS, params object[] args) => text;
    }
}

namespace Kingdee.BOS.JSON
{
    public class JSONObject : Dictionary<string, object>
    {
        public JSONObject() : base(StringComparer.OrdinalIgnoreCase) { }
        public new object this[string key]
        {
            get { object v; return TryGetValue(key, out v) ? v : null; }
            set { base[key] = value; }
        }
    }

    public class JSONArray : List<object> { }
}
