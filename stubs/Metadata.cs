// Stand-in for the K3 Cloud platform's form metadata (Kingdee.BOS.Core.Metadata.*), read from
// Metadata/<FormId>.json: form id and name, plug-in classes, entities and the fields the plug-ins touch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Core.Metadata
{
    public class LookUpObject
    {
        public string FormId { get; set; }
    }

    public class FormMetadata
    {
        public string Id => BusinessInfo.GetForm().Id;
        public BusinessInfo BusinessInfo { get; set; }

        private static readonly Dictionary<string, FormMetadata> cache = new Dictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads Metadata/&lt;formId&gt;.json beside the program; null when there is none.</summary>
        public static FormMetadata Read(string formId)
        {
            if (string.IsNullOrWhiteSpace(formId)) return null;
            lock (cache)
            {
                FormMetadata meta;
                if (cache.TryGetValue(formId, out meta)) return meta;
                string path = Path.Combine(AppContext.BaseDirectory, "Metadata", formId + ".json");
                meta = File.Exists(path) ? Parse(JObject.Parse(File.ReadAllText(path))) : null;
                cache[formId] = meta;
                return meta;
            }
        }

        private static FormMetadata Parse(JObject json)
        {
            var info = new BusinessInfo();
            var form = info.Form;
            form.Id = (string)json["Id"];
            form.Name = new LocaleValue((string)json["Name"] ?? form.Id);
            form.PkFieldName = (string)json["Pk"] ?? "FID";
            form.ParameterObjectId = (string)json["ParameterObjectId"];
            form.PlugIns = json["PlugIns"]?.ToObject<List<string>>() ?? new List<string>();
            form.ListPlugIns = json["ListPlugIns"]?.ToObject<List<string>>() ?? new List<string>();
            form.BarItems = json["BarItems"]?.ToObject<List<string>>() ?? new List<string>();
            form.Columns = json["Columns"]?.ToObject<List<Kingdee.BOS.Core.CommonFilter.ColumnField>>() ?? new List<Kingdee.BOS.Core.CommonFilter.ColumnField>();
            form.Summaries = json["Summaries"]?.ToObject<List<string>>() ?? new List<string>();
            form.WriteBack = json["WriteBack"]?.ToObject<WriteBackRule>();
            foreach (var p in (json["ConvertOperations"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) form.ConvertOperations[p.Name] = p.Value.ToObject<List<string>>();
            var head = new HeadEntity { Key = "FBillHead", EntryName = form.Id, TableName = form.Id, PkFieldName = form.PkFieldName };
            info.Entrys.Add(head);
            foreach (JObject e in (json["Entities"] as JArray) ?? new JArray())
            {
                string key = (string)e["Key"];
                info.Entrys.Add(new EntryEntity { Key = key, EntryName = (string)e["Property"] ?? key, TableName = key, PkFieldName = "FEntryID" });
            }
            foreach (JObject f in (json["Fields"] as JArray) ?? new JArray())
            {
                string type = ((string)f["Type"] ?? "text").ToLowerInvariant();
                Field field;
                switch (type)
                {
                    case "org": field = new OrgField(); break;
                    case "basedata": field = new BaseDataField(); break;
                    case "mulbasedata": field = new MulBaseDataField(); break;
                    case "itemclass": field = new ItemClassField(); break;
                    case "billtype": field = new BillTypeField(); break;
                    case "combo": field = new ComboField(); break;
                    case "decimal": field = new DecimalField(); break;
                    case "integer": field = new IntegerField(); break;
                    case "date": field = new DateTimeField(); break;
                    case "checkbox": field = new CheckBoxField(); break;
                    default: field = new TextField(); break;
                }
                field.Key = (string)f["Key"];
                field.PropertyName = (string)f["Property"] ?? field.Key;
                field.FieldName = field.Key;
                field.Name = new LocaleValue((string)f["Name"] ?? field.Key);
                field.Entity = info.GetEntity((string)f["Entity"] ?? "FBillHead");
                field.DefValue = f["Default"]?.ToObject<object>();
                field.NoCopy = (bool?)f["NoCopy"] ?? false;
                field.SumOf = (string)f["Sum"];
                if (field is BaseDataField bd)
                {
                    bd.LookUpObject = new LookUpObject { FormId = (string)f["LookUp"] };
                    bd.ControlFieldKey = (string)f["TypeField"];
                    if (field is OrgField of)
                    {
                        of.IsMainOrg = (int?)f["IsMainOrg"] ?? 0;
                        of.OrgBizRelField = (string)f["OrgBizRelField"];
                        of.OrgBizRel = (string)f["OrgBizRel"];
                        of.OrgBizRelWay = (string)f["OrgBizRelWay"];
                    }
                    if (field is BillTypeField bt && f["BillTypes"] is JArray billTypes)
                    {
                        foreach (JObject b in billTypes)
                        {
                            var obj = new DynamicObject();
                            foreach (var p in b.Properties()) obj[p.Name] = p.Value.ToObject<object>();
                            bt.BillTypeInfo.Add(obj);
                        }
                    }
                }
                if (f["Items"] is JObject items && field is ComboField cf)
                {
                    foreach (var p in items.Properties()) cf.Items[p.Name] = (string)p.Value;
                }
                info.Fields.Add(field);
            }
            foreach (var entity in info.Entrys) entity.Fields.AddRange(info.Fields.Where(x => x.Entity == entity));
            info.MainOrgField = info.Fields.OfType<OrgField>().FirstOrDefault(o => o.IsMainOrg == 1);
            return new FormMetadata { BusinessInfo = info };
        }
    }

    public class BusinessInfo
    {
        public Form Form { get; } = new Form();
        public List<Entity> Entrys { get; } = new List<Entity>();
        public List<Field> Fields { get; } = new List<Field>();
        public OrgField MainOrgField { get; set; }
        public Form GetForm() => Form;
        public List<Field> GetFieldList() => Fields;

        public Field GetField(string key) => Fields.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));

        public Entity GetEntity(string key) => Entrys.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public Entity HeadEntity => Entrys[0];

        private DynamicObjectType type;

        public DynamicObjectType GetDynamicObjectType()
        {
            if (type != null) return type;
            var types = Entrys.ToDictionary(e => e, e => e.DynamicObjectType = new DynamicObjectType(e.Key) { Entity = e, BusinessInfo = this, FormId = Form.Id });
            foreach (var e in Entrys)
            {
                foreach (var f in e.Fields) types[e].Properties.Add(new DynamicProperty { Name = f.PropertyName });
                if (e != Entrys[0]) types[Entrys[0]].Properties.Add(new DynamicProperty { Name = e.EntryName, CollectionItemType = types[e] });
            }
            type = types[Entrys[0]];
            return type;
        }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public abstract class AbstractElement
    {
        public string Id { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ControlElement
{
    /// <summary>How a control looks: its locked and visible flags (bits by form state).</summary>
    public class ControlAppearance
    {
        public int Locked { get; set; }
        public int Visible { get; set; } = -1;
    }
}

namespace Kingdee.BOS.Core.BasedataController.Args
{
    public class BuildCoreFilterArgs
    {
        public BuildCoreFilterArgs(object model, Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField field, DynamicObject entityDataObject) { Model = model; Field = field; EntityDataObject = entityDataObject; }
        public object Model { get; private set; }
        public Kingdee.BOS.Core.Metadata.FieldElement.BaseDataField Field { get; private set; }
        public DynamicObject EntityDataObject { get; private set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form : AbstractElement
    {
        public LocaleValue Name { get; set; }
        public string PkFieldName { get; set; } = "FID";
        public string ParameterObjectId { get; set; }
        public List<string> PlugIns { get; set; } = new List<string>();
        public List<string> ListPlugIns { get; set; } = new List<string>();
        public List<string> BarItems { get; set; } = new List<string>();
        /// <summary>A report filter's columns and summary fields.</summary>
        public List<Kingdee.BOS.Core.CommonFilter.ColumnField> Columns { get; set; } = new List<Kingdee.BOS.Core.CommonFilter.ColumnField>();
        public List<string> Summaries { get; set; } = new List<string>();
        public WriteBackRule WriteBack { get; set; }
        /// <summary>The convert operations (push, draw ...) and the target bills each offers.</summary>
        public Dictionary<string, List<string>> ConvertOperations { get; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A write-back rule: saving a bill writes one row of an entry of the bill it names (Link = LinkTo),
    /// the target's fields given by expressions on the saved bill (Fields: target key -> expression).</summary>
    public class WriteBackRule
    {
        public string FormId { get; set; }
        public string Entry { get; set; }
        public string Link { get; set; }
        public string LinkTo { get; set; }
        public Dictionary<string, string> Fields { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public abstract class Entity
    {
        public string Key { get; set; }
        /// <summary>The property name of the entity's collection on its parent.</summary>
        public string EntryName { get; set; }
        public string TableName { get; set; }
        public string PkFieldName { get; set; }
        public List<Field> Fields { get; } = new List<Field>();
        public DynamicObjectType DynamicObjectType { get; set; }
        public string EntryPkFieldName => PkFieldName;
    }

    public class HeadEntity : Entity { }
    public class SubHeadEntity : Entity { }
    public class EntryEntity : Entity { }
    public class SubEntryEntity : EntryEntity
    {
        public Entity ParentEntity { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public abstract class Field
    {
        public string Key { get; set; }
        public string PropertyName { get; set; }
        public string FieldName { get; set; }
        public LocaleValue Name { get; set; }
        public Entity Entity { get; set; }
        public string EntityKey => Entity?.Key;
        public object DefValue { get; set; }
        /// <summary>A field the platform never copies (push and reconciliation marks).</summary>
        public bool NoCopy { get; set; }
        /// <summary>The entry field whose rows' sum the platform keeps in this header field.</summary>
        public string SumOf { get; set; }

        /// <summary>Converts a value given from code or a user into the value the field holds.</summary>
        public virtual object Convert(object value)
        {
            if (value is DBNull) return null;
            return value;
        }
    }

    public class TextField : Field
    {
        public override object Convert(object value) => value == null || value is DBNull ? null : System.Convert.ToString(value);
    }

    public class DecimalField : Field
    {
        public override object Convert(object value) => value == null || value is DBNull || (value is string s && s.Length == 0) ? 0m : System.Convert.ToDecimal(value);
    }

    public class IntegerField : Field
    {
        public override object Convert(object value) => value == null || value is DBNull || (value is string s && s.Length == 0) ? 0 : System.Convert.ToInt32(value);
    }

    public class DateTimeField : Field
    {
        public override object Convert(object value) => value == null || value is DBNull || (value is string s && s.Length == 0) ? (object)null : System.Convert.ToDateTime(value);
    }

    public class CheckBoxField : Field
    {
        public override object Convert(object value)
        {
            if (value == null || value is DBNull) return false;
            var s = System.Convert.ToString(value);
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ComboField : Field
    {
        public Dictionary<string, string> Items { get; } = new Dictionary<string, string>();
        public override object Convert(object value) => value == null || value is DBNull ? null : System.Convert.ToString(value);
    }

    public class BaseDataField : Field
    {
        public LookUpObject LookUpObject { get; set; }
        public RefPropertyCollection RefProperties { get; } = new RefPropertyCollection();
        public OrgController Controller { get; } = new OrgController();
        public string ControlFieldKey { get; set; }
        public string OrgFieldKey { get; set; }

        public DynamicObjectType RefFormDynamicObjectType => FormMetadata.Read(LookUpObject?.FormId)?.BusinessInfo.GetDynamicObjectType() ?? new DynamicObjectType(LookUpObject?.FormId) { FormId = LookUpObject?.FormId };

        public object GetFieldValue(DynamicObject dataObject) => dataObject?[PropertyName];

        /// <summary>The form the field looks up for a data object (its row).</summary>
        public virtual string LookUpFormId(DynamicObject dataObject) => LookUpObject?.FormId;
    }

    /// <summary>A base-data field whose look-up form is the value of a type field (ControlFieldKey) of its row.</summary>
    public class ItemClassField : BaseDataField
    {
        public override string LookUpFormId(DynamicObject dataObject)
        {
            var formId = dataObject?[Entity?.Fields.FirstOrDefault(f => string.Equals(f.Key, ControlFieldKey, StringComparison.OrdinalIgnoreCase))?.PropertyName ?? ControlFieldKey] as string;
            return string.IsNullOrEmpty(formId) ? base.LookUpFormId(dataObject) : formId;
        }
    }

    public class OrgField : BaseDataField
    {
        public int IsMainOrg { get; set; }
        public string OrgBizRelField { get; set; }
        public string OrgBizRel { get; set; }
        public string OrgBizRelWay { get; set; }
    }

    public class MulBaseDataField : BaseDataField { }

    public class BillTypeField : BaseDataField
    {
        /// <summary>The bill types the form's metadata lists ("BillTypes": Id, Number, Name).</summary>
        public List<DynamicObject> BillTypeInfo { get; } = new List<DynamicObject>();

        /// <summary>Whether a bill type is audited and not forbidden.</summary>
        public bool BillTypeIsNormal(DynamicObject billType) =>
            billType != null && !string.Equals(System.Convert.ToString(billType["FFORBIDSTATUS"]), "B") && (billType["FDOCUMENTSTATUS"] == null || System.Convert.ToString(billType["FDOCUMENTSTATUS"]) == "C");
    }

    public class LotField : BaseDataField { }

    /// <summary>The properties of the referenced record a base-data field carries.</summary>
    public class RefPropertyCollection : List<string>
    {
        public bool ExistsKey(string key) => this.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The base-data controller of a field: the filter of the records the field may take.</summary>
    public class OrgController
    {
        public string BuildCoreFilter(Kingdee.BOS.Core.BasedataController.Args.BuildCoreFilterArgs args) => string.Empty;
    }

    public class DecimalFieldAppearance : Kingdee.BOS.Core.Metadata.ControlElement.ControlAppearance
    {
        public int Scale { get; set; }
    }
}
