// Stand-in for the K3 Cloud platform's ORM (Kingdee.BOS.Orm.*): dynamic data entities.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>A property of a dynamic type: a field's property or an entry collection.</summary>
    public class DynamicProperty
    {
        public string Name { get; set; }
        public DynamicObjectType CollectionItemType { get; set; }
    }

    public class DynamicPropertyCollection : List<DynamicProperty>
    {
        public bool ContainsKey(string name) => this.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Contains(string name) => ContainsKey(name);
        public DynamicProperty this[string name] => this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The type of a dynamic object: a form's header or one of its entries.</summary>
    public class DynamicObjectType
    {
        public DynamicObjectType(string name) { Name = name; }
        public string Name { get; set; }
        public DynamicPropertyCollection Properties { get; } = new DynamicPropertyCollection();
        /// <summary>The metadata the type was built from (a BusinessInfo's entity).</summary>
        public object Entity { get; set; }
        public object BusinessInfo { get; set; }
        /// <summary>The form whose table holds objects of this type.</summary>
        public string FormId { get; set; }

        public object CreateInstance()
        {
            var obj = new DynamicObject(this);
            foreach (var p in Properties.Where(p => p.CollectionItemType != null))
            {
                obj[p.Name] = new DynamicObjectCollection(p.CollectionItemType, obj);
            }
            return obj;
        }
    }

    /// <summary>A data entity whose properties are looked up by name, case-insensitively.</summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject() : this(new DynamicObjectType("")) { }
        public DynamicObject(DynamicObjectType type) { DynamicObjectType = type; }

        public DynamicObjectType DynamicObjectType { get; private set; }
        public DynamicObject Parent { get; set; }

        public IEnumerable<string> PropertyNames => values.Keys;

        public bool Contains(string name) => values.ContainsKey(name);

        public object this[string name]
        {
            get
            {
                object v;
                if (values.TryGetValue(name, out v)) return v;
                // ORM property names drop the field key's leading F (Number / FNumber)
                if (values.TryGetValue("F" + name, out v)) return v;
                if (name.Length > 1 && (name[0] == 'F' || name[0] == 'f') && values.TryGetValue(name.Substring(1), out v)) return v;
                return null;
            }
            set
            {
                // (an entry's parent key FID is a column of its own, not the entry's Id)
                if (!values.ContainsKey(name) && !values.ContainsKey("F" + name) && name.Length > 1 && (name[0] == 'F' || name[0] == 'f') && values.ContainsKey(name.Substring(1)) && !string.Equals(name, "FID", StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(1);
                }
                else if (!values.ContainsKey(name) && values.ContainsKey("F" + name))
                {
                    name = "F" + name;
                }
                values[name] = value;
            }
        }

        /// <summary>The n-th property, in the order the properties were set.</summary>
        public object this[int index]
        {
            get { return values.Values.ElementAt(index); }
        }

        public object this[DynamicProperty property]
        {
            get { return this[property.Name]; }
            set { this[property.Name] = value; }
        }

        public T GetValue<T>(string name, T defValue = default(T))
        {
            var v = this[name];
            if (v == null || v is DBNull) return defValue;
            if (v is T t) return t;
            return (T)Convert.ChangeType(v, typeof(T));
        }

        public void SetValue(string name, object value) { this[name] = value; }

        public override string ToString() => Convert.ToString(this["Number"] ?? this["Id"]);
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
        public DynamicObjectCollection() : this(new DynamicObjectType(""), null) { }
        public DynamicObjectCollection(DynamicObjectType itemType, DynamicObject parent = null)
        {
            DynamicCollectionItemPropertyType = itemType;
            Parent = parent;
        }
        public DynamicObjectType DynamicCollectionItemPropertyType { get; set; }
        public DynamicObject Parent { get; set; }
        public new void Add(DynamicObject item) { item.Parent = Parent; base.Add(item); }
    }

}


namespace Kingdee.BOS
{
    public class LocaleValue : Dictionary<int, string>
    {
        public LocaleValue() { }
        public LocaleValue(string value, int lcid = 2052) { this[lcid] = value; }
        public override string ToString() => Values.FirstOrDefault();

        /// <summary>Appends another text after a separator, language by language.</summary>
        public void Merger(LocaleValue other, string separator, bool ignoreEmpty)
        {
            if (other == null) return;
            foreach (var kv in other)
            {
                if (ignoreEmpty && string.IsNullOrEmpty(kv.Value)) continue;
                string mine;
                this[kv.Key] = TryGetValue(kv.Key, out mine) && !string.IsNullOrEmpty(mine) ? mine + separator + kv.Value : kv.Value;
            }
        }
        public static implicit operator string(LocaleValue v) => v?.ToString();
    }
}

namespace Kingdee.BOS.Orm
{
    public class OperateOption
    {
        public static OperateOption Create() => new OperateOption();
    }

    public static class OrmUtils
    {
        public static object GetPrimaryKeyValue(DynamicObject obj, bool throwOnEmpty = true) => obj == null ? null : obj["Id"];
    }

    public class OQLFilterHeadEntityItem
    {
        public string FilterString { get; set; }
        public string EntityKey { get; set; }
    }

    public class OQLFilter : List<OQLFilterHeadEntityItem>
    {
        public string FilterString => string.Join(" AND ", this.Where(i => !string.IsNullOrWhiteSpace(i.FilterString)).Select(i => "(" + i.FilterString + ")"));
    }
}
