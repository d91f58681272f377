// Stand-in for the K3 Cloud platform's data services (Kingdee.BOS.ServiceHelper: QueryServiceHelper,
// DBServiceHelper, BusinessDataServiceHelper, MetaDataServiceHelper) over the Context's SQLite store.
// A form's header lives in a table named after its form id, each entry in a table named after its key;
// columns are named after the field keys and a base-data field stores the referenced id.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS
{
    public enum KDDbType { Int64, Int32, String, Decimal, DateTime }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value) { Name = name; DbType = type; Value = value; }
        public string Name { get; set; }
        public KDDbType DbType { get; set; }
        public object Value { get; set; }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class ExtJoinTableDescription
    {
        public string TableName { get; set; }
        public string TableNameAs { get; set; }
        public string FieldName { get; set; }
        public string ScourceKey { get; set; }
        public QueryBuilderParemeter.JoinOption JoinOption { get; set; }
    }

    public class QueryBuilderParemeter
    {
        public enum JoinOption { Inner, InnerJoin = Inner, LeftJoin, NecessaryJoin }

        public string FormId { get; set; }
        public List<SelectorItemInfo> SelectItems { get; set; } = new List<SelectorItemInfo>();
        public string FilterClauseWihtKey { get; set; }
        public string OrderByClauseWihtKey { get; set; }
        public JoinOption DefaultJoinOption { get; set; }
        public List<ExtJoinTableDescription> ExtJoinTables { get; set; } = new List<ExtJoinTableDescription>();
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key) { Key = key; PropertyName = key; }
        public string Key { get; set; }
        public string PropertyName { get; set; }

        public static List<SelectorItemInfo> CreateItems(params string[] keys) =>
            keys.SelectMany(k => k.Split(',')).Select(k => k.Trim()).Where(k => k.Length > 0).Select(k => new SelectorItemInfo(k)).ToList();
    }

}

namespace Kingdee.BOS.ServiceHelper
{
    /// <summary>The KSQL layer of the stand-in: turns the platform's SQL dialect into SQLite's.</summary>
    public static class KSql
    {
        public static void Register(SqliteConnection connection)
        {
            connection.CreateFunction("ISNULL", (object a, object b) => a ?? b);
            connection.CreateFunction("CHARINDEX", (string sub, string s) => s == null || sub == null ? 0 : s.IndexOf(sub, StringComparison.Ordinal) + 1);
            // GETDATE gives the local time here as text to the second, in yyyy-MM-dd HH:mm:ss
            // form, while SQL Server's GETDATE returns a datetime value that also holds fractions
            // of a second.
            connection.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public static string Translate(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;
            // the platform's databases refuse an empty IN list, which SQLite would take
            if (Regex.IsMatch(sql, @"\bIN\s*\(\s*\)", RegexOptions.IgnoreCase)) throw new SqliteException("near \")\": syntax error", 1);
            sql = Regex.Replace(sql, @"\{ts\s*'([^']*)'\s*\}", m => "'" + NormalizeDate(m.Groups[1].Value) + "'");
            sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
            return sql;
        }

        private static string NormalizeDate(string s)
        {
            DateTime d;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d.ToString("yyyy-MM-dd HH:mm:ss") : s;
        }

        /// <summary>The value a column stores for a property value.</summary>
        public static object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is DynamicObject d) return d["Id"] ?? (object)DBNull.Value;
            if (value is bool b) return b ? 1 : 0;
            if (value is DateTime dt) return dt.ToString("yyyy-MM-dd HH:mm:ss");
            if (value is decimal m) return (double)m;
            if (value is Enum) return Convert.ToInt32(value);
            return value;
        }
    }

    /// <summary>The store itself: tables made on first use, columns added as they are needed.</summary>
    public static class Store
    {
        public static List<string> Columns(Context ctx, string table)
        {
            using (var cmd = ctx.Connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(\"" + table + "\")";
                using (var r = cmd.ExecuteReader())
                {
                    var cols = new List<string>();
                    while (r.Read()) cols.Add(r.GetString(1));
                    return cols;
                }
            }
        }

        public static void EnsureTable(Context ctx, string table, IEnumerable<string> columns)
        {
            var existing = Columns(ctx, table);
            var wanted = columns.Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (existing.Count == 0)
            {
                Execute(ctx, "CREATE TABLE \"" + table + "\" (" + string.Join(", ", wanted.Select(c => "\"" + c + "\" NUMERIC")) + ")");
                return;
            }
            foreach (var c in wanted.Where(c => !existing.Contains(c, StringComparer.OrdinalIgnoreCase)))
            {
                Execute(ctx, "ALTER TABLE \"" + table + "\" ADD COLUMN \"" + c + "\" NUMERIC");
            }
        }

        /// <summary>Makes the tables of a form from its metadata.</summary>
        public static void EnsureForm(Context ctx, BusinessInfo info)
        {
            foreach (var entity in info.Entrys)
            {
                var cols = new List<string> { entity.PkFieldName };
                if (!(entity is HeadEntity)) cols.AddRange(new[] { info.Form.PkFieldName, "FSeq" });
                cols.AddRange(entity.Fields.Select(f => f.Key));
                EnsureTable(ctx, entity.TableName, cols);
            }
        }

        public static int Execute(Context ctx, string sql, params SqlParam[] ps)
        {
            using (var cmd = Command(ctx, sql, ps)) return cmd.ExecuteNonQuery();
        }

        /// <summary>Inserts one row, making the table or its columns when missing (used by seeds and saves).</summary>
        public static void Insert(Context ctx, string table, IDictionary<string, object> row)
        {
            EnsureTable(ctx, table, row.Keys);
            var cols = row.Keys.ToList();
            using (var cmd = ctx.Connection.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO \"" + table + "\" (" + string.Join(",", cols.Select(c => "\"" + c + "\"")) + ") VALUES (" + string.Join(",", cols.Select((c, i) => "$p" + i)) + ")";
                for (int i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue("$p" + i, KSql.ToDb(row[cols[i]]));
                cmd.ExecuteNonQuery();
            }
        }

        public static SqliteCommand Command(Context ctx, string sql, params SqlParam[] ps)
        {
            var cmd = ctx.Connection.CreateCommand();
            cmd.CommandText = KSql.Translate(sql);
            foreach (var p in ps ?? new SqlParam[0]) cmd.Parameters.AddWithValue(p.Name, KSql.ToDb(p.Value));
            return cmd;
        }

        /// <summary>Runs a query; a missing table or column is made empty and the query run again, as a
        /// database holding every form's tables would answer.</summary>
        public static DynamicObjectCollection Read(Context ctx, string sql, params SqlParam[] ps)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var result = new DynamicObjectCollection();
                    using (var cmd = Command(ctx, sql, ps))
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var obj = new DynamicObject(result.DynamicCollectionItemPropertyType);
                            for (int i = 0; i < r.FieldCount; i++) obj[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                            result.Add(obj);
                        }
                    }
                    return result;
                }
                catch (SqliteException ex) when (attempt < 20 && MendMissing(ctx, ex.Message, sql))
                {
                }
            }
        }

        private static bool MendMissing(Context ctx, string message, string sql)
        {
            var m = Regex.Match(message, @"no such table: (?:main\.)?(\w+)");
            if (m.Success)
            {
                EnsureTable(ctx, m.Groups[1].Value, new[] { "FID" });
                return true;
            }
            // a plugin's own SQL on one table: a column no row holds yet is added to that table
            m = Regex.Match(message, @"no such column: (\w+)(?![.\w])");
            var tables = Regex.Matches(sql, @"\b(?:FROM|JOIN)\s+""?(\w+)", RegexOptions.IgnoreCase);
            if (!m.Success || tables.Count != 1) return false;
            EnsureTable(ctx, tables[0].Groups[1].Value, new[] { m.Groups[1].Value });
            return true;
        }

        public static long NextId(Context ctx, string table, string pk)
        {
            var rows = Read(ctx, "SELECT MAX(\"" + pk + "\") AS M FROM \"" + table + "\"");
            var max = rows.Count == 0 || rows[0]["M"] == null ? 0 : Convert.ToInt64(rows[0]["M"]);
            return Math.Max(max, 100000) + 1;
        }

        /// <summary>Loads a form's objects (header, entries and the base data they reference).</summary>
        public static DynamicObject[] Load(Context ctx, BusinessInfo info, string filter)
        {
            EnsureForm(ctx, info);
            var head = info.Entrys[0];
            var rows = Read(ctx, "SELECT * FROM \"" + head.TableName + "\"" + (string.IsNullOrWhiteSpace(filter) ? "" : " WHERE " + filter) + " ORDER BY \"" + head.PkFieldName + "\"");
            var result = new List<DynamicObject>();
            foreach (var row in rows)
            {
                var obj = (DynamicObject)info.GetDynamicObjectType().CreateInstance();
                Fill(ctx, obj, head, row);
                foreach (var entity in info.Entrys.Skip(1))
                {
                    var coll = (DynamicObjectCollection)obj[entity.EntryName];
                    foreach (var entryRow in Read(ctx, "SELECT * FROM \"" + entity.TableName + "\" WHERE \"" + info.Form.PkFieldName + "\" = $id ORDER BY FSeq", new SqlParam("$id", KDDbType.Int64, row[head.PkFieldName])))
                    {
                        var item = (DynamicObject)entity.DynamicObjectType.CreateInstance();
                        Fill(ctx, item, entity, entryRow);
                        item["Seq"] = entryRow["FSeq"];
                        coll.Add(item);
                    }
                }
                result.Add(obj);
            }
            return result.ToArray();
        }

        /// <summary>Sets an object's properties from a row: fields by their property names (base data loaded),
        /// other columns as they are.</summary>
        private static void Fill(Context ctx, DynamicObject obj, Entity entity, DynamicObject row)
        {
            obj["Id"] = row[entity.PkFieldName];
            // item-class fields last: their look-up form is the value of their type field
            foreach (var col in row.PropertyNames.OrderBy(c => entity.Fields.Any(f => f is ItemClassField && string.Equals(f.Key, c, StringComparison.OrdinalIgnoreCase))).ToList())
            {
                var field = entity.Fields.FirstOrDefault(f => string.Equals(f.Key, col, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                {
                    if (!string.Equals(col, entity.PkFieldName, StringComparison.OrdinalIgnoreCase)) obj[col] = row[col];
                    continue;
                }
                SetFieldValue(ctx, obj, field, row[col]);
            }
        }

        /// <summary>Sets a field's value on an object: a base-data field holds the referenced object and its id.</summary>
        public static void SetFieldValue(Context ctx, DynamicObject obj, Field field, object value)
        {
            if (field is BaseDataField bd)
            {
                DynamicObject refObj = value as DynamicObject;
                if (refObj == null && !Kingdee.BOS.Util.ObjectUtils.IsEmptyPrimaryKey(value))
                {
                    // a bill type is one of those the form's metadata lists
                    refObj = bd is BillTypeField bt ? bt.BillTypeInfo.FirstOrDefault(b => Convert.ToString(b["Id"]) == Convert.ToString(value)) : LoadReference(ctx, bd.LookUpFormId(obj), value);
                }
                obj[field.PropertyName] = refObj;
                obj[field.PropertyName + "_Id"] = refObj == null ? (bd.LookUpObject?.FormId == "BOS_BillType" ? (object)"" : 0L) : refObj["Id"];
                return;
            }
            obj[field.PropertyName] = field.Convert(value);
        }

        /// <summary>The record a base-data field points at, with all its columns (null when there is none).</summary>
        public static DynamicObject LoadReference(Context ctx, string formId, object id)
        {
            if (string.IsNullOrEmpty(formId)) return null;
            var meta = FormMetadata.Read(formId);
            string pk = meta?.BusinessInfo.Form.PkFieldName ?? "FID";
            if (meta != null) EnsureForm(ctx, meta.BusinessInfo);
            var rows = Read(ctx, "SELECT * FROM \"" + formId + "\" WHERE \"" + pk + "\" = $id", new SqlParam("$id", KDDbType.String, id));
            if (rows.Count == 0) return null;
            var obj = new DynamicObject(new DynamicObjectType(formId) { FormId = formId });
            obj["Id"] = rows[0][pk];
            foreach (var col in rows[0].PropertyNames) obj[col] = rows[0][col];
            if (meta != null)
            {
                foreach (var f in meta.BusinessInfo.Entrys[0].Fields.Where(f => !(f is BaseDataField) && rows[0].Contains(f.Key)))
                {
                    obj[f.PropertyName] = f.Convert(rows[0][f.Key]);
                }
                foreach (var f in meta.BusinessInfo.Entrys[0].Fields.OfType<BaseDataField>().Where(f => rows[0].Contains(f.Key))) obj[f.PropertyName + "_Id"] = rows[0][f.Key];
            }
            // the record's type lists its properties (its columns and the form's property names)
            foreach (var name in obj.PropertyNames.Concat(meta?.BusinessInfo.Entrys[0].Fields.Select(f => f.PropertyName) ?? Enumerable.Empty<string>()).ToList())
            {
                obj.DynamicObjectType.Properties.Add(new DynamicProperty { Name = name });
            }
            return obj;
        }

        /// <summary>Stores a form's objects: header row, entry rows (replaced, blank rows dropped) and new ids where
        /// missing; a bill without a number gets one (the coding rule: form id and bill id); then its write-back rule.</summary>
        public static void Save(Context ctx, BusinessInfo info, DynamicObject obj)
        {
            EnsureForm(ctx, info);
            if (Kingdee.BOS.Util.ObjectUtils.IsEmptyPrimaryKey(obj["Id"])) obj["Id"] = NextId(ctx, info.Entrys[0].TableName, info.Form.PkFieldName);
            var billNo = info.GetField("FBillNo");
            if (billNo != null && string.IsNullOrWhiteSpace(Convert.ToString(obj[billNo.PropertyName]))) obj[billNo.PropertyName] = info.Form.Id + "-" + obj["Id"];
            SaveEntity(ctx, info, info.Entrys[0], obj, null);
            if (info.Form.WriteBack != null) WriteBack(ctx, info, info.Form.WriteBack, obj["Id"]);
        }

        /// <summary>A write-back rule: the saved bill's row in the entry of the bill it names, replaced on each save.</summary>
        private static void WriteBack(Context ctx, BusinessInfo info, Kingdee.BOS.Core.Metadata.FormElement.WriteBackRule rule, object id)
        {
            var keys = rule.Fields.Keys.ToList();
            var source = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter { FormId = info.Form.Id, SelectItems = SelectorItemInfo.CreateItems(rule.Link).Concat(rule.Fields.Values.Select(v => new SelectorItemInfo(v))).ToList(), FilterClauseWihtKey = string.Format("{0} = {1}", info.Form.PkFieldName, id) })[0];
            var target = FormMetadata.Read(rule.FormId).BusinessInfo;
            var entry = target.GetEntity(rule.Entry);
            string pk = target.Form.PkFieldName;
            EnsureForm(ctx, target);
            foreach (var bill in Read(ctx, "SELECT \"" + pk + "\" AS ID FROM \"" + target.Entrys[0].TableName + "\" WHERE \"" + rule.LinkTo + "\" = $link", new SqlParam("$link", KDDbType.String, source[rule.Link])))
            {
                Execute(ctx, "DELETE FROM \"" + entry.TableName + "\" WHERE \"" + pk + "\" = $id AND \"" + keys[0] + "\" = $key", new SqlParam("$id", KDDbType.Int64, bill["ID"]), new SqlParam("$key", KDDbType.String, source[rule.Fields[keys[0]]]));
                var seq = Read(ctx, "SELECT IFNULL(MAX(FSeq), 0) + 1 AS S FROM \"" + entry.TableName + "\" WHERE \"" + pk + "\" = $id", new SqlParam("$id", KDDbType.Int64, bill["ID"]))[0]["S"];
                var row = new Dictionary<string, object> { [entry.PkFieldName] = NextId(ctx, entry.TableName, entry.PkFieldName), [pk] = bill["ID"], ["FSeq"] = seq };
                foreach (var key in keys) row[key] = source[rule.Fields[key]];
                Insert(ctx, entry.TableName, row);
            }
        }

        /// <summary>An entry row whose fields are all empty: the platform does not save it.</summary>
        internal static bool IsBlank(Entity entity, DynamicObject row) =>
            entity.Fields.All(f => { var v = row[f.PropertyName]; return Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(v) || Equals(v, false) || decimal.TryParse(Convert.ToString(v), out var n) && n == 0; });

        private static void SaveEntity(Context ctx, BusinessInfo info, Entity entity, DynamicObject obj, IDictionary<string, object> parentKey)
        {
            string pk = entity.PkFieldName;
            if (Kingdee.BOS.Util.ObjectUtils.IsEmptyPrimaryKey(obj["Id"])) obj["Id"] = NextId(ctx, entity.TableName, pk);
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { [pk] = obj["Id"] };
            if (parentKey != null) foreach (var kv in parentKey) row[kv.Key] = kv.Value;
            var collections = new List<KeyValuePair<string, DynamicObjectCollection>>();
            foreach (var name in obj.PropertyNames.ToList())
            {
                var value = obj[name];
                var field = entity.Fields.FirstOrDefault(f => string.Equals(f.PropertyName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(f.Key, name, StringComparison.OrdinalIgnoreCase));
                if (value is DynamicObjectCollection coll) { collections.Add(new KeyValuePair<string, DynamicObjectCollection>(name, coll)); continue; }
                if (field != null) { row[field.Key] = value; continue; }
                if (name.EndsWith("_Id", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Id", StringComparison.OrdinalIgnoreCase) || value is DynamicObject) continue;
                if (string.Equals(name, "Seq", StringComparison.OrdinalIgnoreCase)) { row["FSeq"] = value; continue; }
                row[name] = value;
            }
            // a base-data value given by its id only (X_Id), as the ORM stores it
            foreach (var f in entity.Fields.OfType<BaseDataField>().Where(f => (!row.ContainsKey(f.Key) || row[f.Key] == null) && !Kingdee.BOS.Util.ObjectUtils.IsEmptyPrimaryKey(obj[f.PropertyName + "_Id"]))) row[f.Key] = obj[f.PropertyName + "_Id"];
            Execute(ctx, "DELETE FROM \"" + entity.TableName + "\" WHERE \"" + pk + "\" = $id", new SqlParam("$id", KDDbType.Int64, obj["Id"]));
            Insert(ctx, entity.TableName, row);
            foreach (var kv in collections)
            {
                var child = info.Entrys.FirstOrDefault(e => string.Equals(e.EntryName, kv.Key, StringComparison.OrdinalIgnoreCase) || string.Equals(e.Key, kv.Key, StringComparison.OrdinalIgnoreCase));
                if (child == null) continue;
                string fk = entity is HeadEntity ? info.Form.PkFieldName : entity.PkFieldName;
                Execute(ctx, "DELETE FROM \"" + child.TableName + "\" WHERE \"" + fk + "\" = $id", new SqlParam("$id", KDDbType.Int64, obj["Id"]));
                int seq = 1;
                kv.Value.RemoveAll(r => IsBlank(child, r));
                foreach (var item in kv.Value)
                {
                    item["Seq"] = seq++;
                    SaveEntity(ctx, info, child, item, new Dictionary<string, object> { [fk] = obj["Id"] });
                }
            }
        }

        /// <summary>Turns a query written with field keys into SQL on the form's tables: entries joined when
        /// the text names their fields, Field.Sub read from the look-up form's table.</summary>
        public static string BuildQuery(Context ctx, QueryBuilderParemeter p)
        {
            var meta = FormMetadata.Read(p.FormId);
            var info = meta?.BusinessInfo;
            if (info != null) EnsureForm(ctx, info);
            string headTable = info?.Entrys[0].TableName ?? p.FormId;
            string pk = info?.Form.PkFieldName ?? "FID";
            var items = (p.SelectItems == null || p.SelectItems.Count == 0) ? new List<SelectorItemInfo> { new SelectorItemInfo("*") } : p.SelectItems;
            string text = string.Join(" ", items.Select(i => i.Key)) + " " + p.FilterClauseWihtKey + " " + p.OrderByClauseWihtKey;

            // the flat row: header columns, then the columns of each entry the text names
            var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in Columns(ctx, headTable)) columns[c] = "h.\"" + c + "\"";
            var joins = new List<string>();
            int n = 0;
            foreach (var entity in info?.Entrys.Skip(1) ?? Enumerable.Empty<Entity>())
            {
                var entryCols = Columns(ctx, entity.TableName);
                bool named = Regex.IsMatch(text, @"\b" + entity.Key + "_", RegexOptions.IgnoreCase)
                    || entryCols.Any(c => !columns.ContainsKey(c) && Regex.IsMatch(text, @"(?<![\w.])" + c + @"\b", RegexOptions.IgnoreCase));
                if (!named) continue;
                string alias = "e" + (++n);
                joins.Add(string.Format(" LEFT JOIN \"{0}\" {1} ON {1}.\"{2}\" = h.\"{2}\"", entity.TableName, alias, pk));
                columns[entity.Key + "_" + entity.PkFieldName] = alias + ".\"" + entity.PkFieldName + "\"";
                foreach (var c in entryCols.Where(c => !columns.ContainsKey(c))) columns[c] = alias + ".\"" + c + "\"";
            }
            string flat = "SELECT " + string.Join(", ", columns.Select(c => c.Value + " AS \"" + c.Key + "\"")) + " FROM \"" + headTable + "\" h" + string.Join("", joins);
            foreach (var ext in p.ExtJoinTables)
            {
                flat = "SELECT x.* FROM (" + flat + ") x INNER JOIN (" + ext.TableName + ") " + (ext.TableNameAs ?? "ext") + " ON " + (ext.TableNameAs ?? "ext") + ".\"" + ext.FieldName + "\" = x.\"" + ext.ScourceKey + "\"";
            }

            Func<string, string> subs = s => string.IsNullOrWhiteSpace(s) ? s : Regex.Replace(s, @"(?<![\w.'])(\w+)\.(\w+)\b", m =>
            {
                var field = info?.GetField(m.Groups[1].Value) as BaseDataField;
                if (field == null) return m.Value;
                var refMeta = FormMetadata.Read(field.LookUpObject.FormId);
                if (refMeta != null) EnsureForm(ctx, refMeta.BusinessInfo);
                string refPk = refMeta?.BusinessInfo.Form.PkFieldName ?? "FID";
                EnsureTable(ctx, field.LookUpObject.FormId, new[] { refPk, m.Groups[2].Value });
                return string.Format("(SELECT r.\"{0}\" FROM \"{1}\" r WHERE r.\"{2}\" = t.\"{3}\" LIMIT 1)", m.Groups[2].Value, field.LookUpObject.FormId, refPk, m.Groups[1].Value);
            });
            string select = string.Join(", ", items.Select(i => i.Key == "*" ? "t.*" : subs(i.Key) + " AS \"" + i.Key.Replace('.', '_') + "\""));
            string sql = "SELECT " + select + " FROM (" + flat + ") t";
            if (!string.IsNullOrWhiteSpace(p.FilterClauseWihtKey)) sql += " WHERE " + subs(p.FilterClauseWihtKey);
            if (!string.IsNullOrWhiteSpace(p.OrderByClauseWihtKey)) sql += " ORDER BY " + subs(p.OrderByClauseWihtKey);
            return sql;
        }

        /// <summary>The id of a form's row whose number is given.</summary>
        public static string PkOf(string formId) => FormMetadata.Read(formId)?.BusinessInfo.Form.PkFieldName ?? "FID";
    }

    public static class QueryServiceHelper
    {
        public static DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList = null)
        {
            string table = FormMetadata.Read(para.FormId)?.BusinessInfo.Entrys[0].TableName ?? para.FormId;
            Store.EnsureTable(ctx, table, new[] { Store.PkOf(para.FormId) });
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return Typed(para, Store.Read(ctx, Store.BuildQuery(ctx, para), paramList?.ToArray()));
                }
                catch (SqliteException ex) when (attempt < 20 && ex.Message.Contains("no such column"))
                {
                    // a column the text names that no row holds yet: add it to the form's table and ask again
                    var m = Regex.Match(ex.Message, @"no such column: (?:\w+\.)?(\w+)");
                    Store.EnsureTable(ctx, table, new[] { m.Groups[1].Value });
                }
            }
        }

        /// <summary>Date and decimal fields come back typed, as the platform's query returns them.</summary>
        private static DynamicObjectCollection Typed(QueryBuilderParemeter para, DynamicObjectCollection rows)
        {
            var info = FormMetadata.Read(para.FormId)?.BusinessInfo;
            if (info == null) return rows;
            foreach (var row in rows)
            {
                foreach (var name in row.PropertyNames.ToList())
                {
                    var field = info.GetField(name);
                    if ((field is DateTimeField || field is DecimalField) && row[name] != null) row[name] = field.Convert(row[name]);
                }
            }
            return rows;
        }
    }

    public static class DBServiceHelper
    {
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, object a = null, object b = null, CommandType type = CommandType.Text, params SqlParam[] ps)
            => Store.Read(ctx, sql, ps);

        public static int Execute(Context ctx, string sql) => Store.Execute(ctx, sql);
    }

    public static class MetaDataServiceHelper
    {
        public static FormMetadata GetFormMetaData(Context ctx, string formId) => FormMetadata.Read(formId);
        public static object Load(Context ctx, string formId, bool loadReferenceMetadata = true) => FormMetadata.Read(formId);
    }

    public static class FormMetaDataCache
    {
        public static FormMetadata GetCachedFormMetaData(Context ctx, string formId) => FormMetadata.Read(formId);
    }

    public static class BusinessDataServiceHelper
    {
        private static BusinessInfo InfoOf(DynamicObjectType type) => type.BusinessInfo as BusinessInfo ?? FormMetadata.Read(type.FormId)?.BusinessInfo;

        private static string InFilter(BusinessInfo info, IEnumerable<object> ids)
        {
            var list = ids.Select(i => i is DynamicObject d ? d["Id"] : i).Where(i => i != null).Select(i => "'" + Convert.ToString(i).Replace("'", "''") + "'").ToList();
            return list.Count == 0 ? "1 = 2" : "\"" + info.Form.PkFieldName + "\" IN (" + string.Join(",", list) + ")";
        }

        public static DynamicObject[] Load(Context ctx, object[] ids, DynamicObjectType type)
        {
            var info = InfoOf(type);
            if (info == null) return ids.Select(id => Store.LoadReference(ctx, type.FormId, id)).Where(o => o != null).ToArray();
            return Store.Load(ctx, info, InFilter(info, ids));
        }

        public static DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selector, OQLFilter filter)
        {
            var info = FormMetadata.Read(formId)?.BusinessInfo;
            if (info != null) return Store.Load(ctx, info, KSql.Translate(filter.FilterString));
            var para = new QueryBuilderParemeter { FormId = formId, FilterClauseWihtKey = filter.FilterString };
            return QueryServiceHelper.GetDynamicObjectCollection(ctx, para).ToArray();
        }

        public static DynamicObject[] LoadFromCache(Context ctx, object[] ids, DynamicObjectType type) => Load(ctx, ids, type);

        public static DynamicObject[] LoadFromCache(Context ctx, DynamicObjectType type, QueryBuilderParemeter para)
        {
            var info = InfoOf(type);
            if (info == null) return QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter { FormId = type.FormId, FilterClauseWihtKey = para.FilterClauseWihtKey }).ToArray();
            var ids = QueryServiceHelper.GetDynamicObjectCollection(ctx, new QueryBuilderParemeter { FormId = info.Form.Id, SelectItems = SelectorItemInfo.CreateItems(info.Form.PkFieldName), FilterClauseWihtKey = para.FilterClauseWihtKey });
            return Load(ctx, ids.Select(r => r[info.Form.PkFieldName]).ToArray(), type);
        }

        public static DynamicObject LoadSingle(Context ctx, object id, DynamicObjectType type) => Load(ctx, new[] { id }, type).FirstOrDefault();

        /// <summary>
        /// The option and operationNumber arguments are ignored, and an empty OperationResult is
        /// always returned once each object is written straight to the store. The platform's Save
        /// runs the form's save operation, with its validations and plugins, and reports any
        /// failure in the result it returns.
        /// </summary>
        public static Kingdee.BOS.Core.DynamicForm.OperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] objs, OperateOption option = null, string operationNumber = "Save")
        {
            foreach (var obj in objs) Store.Save(ctx, info, obj);
            return new Kingdee.BOS.Core.DynamicForm.OperationResult();
        }

        public static DynamicObject[] Save(Context ctx, DynamicObject obj)
        {
            Store.Save(ctx, InfoOf(obj.DynamicObjectType), obj);
            return new[] { obj };
        }
    }
}
