// Stand-in for the K3 Cloud platform's form runtime (Kingdee.BOS.Core.DynamicForm / Bill / List): the
// views and their data model. A view is made from a form's metadata with the plug-ins it lists, and
// raises their events in the platform's order. Messages, control states and forms shown are kept on
// the view, so a test or a user can read them.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Core.DynamicForm
{
    public enum CreateFrom { Default, Copy, CopyBill = Copy, Draw, Push, CreateRef, Recognition, In }

    public enum MessageBoxOptions { OK, YesNo, YesNoCancel, OKCancel }

    public enum MessageBoxResult { None, OK, Cancel, Yes, No }

    public enum MessageBoxType { Notice, Advise, Error, Warning }

    public enum ShowType { Default, Modal, Floating, MainNewTabPage, InContainer, NonModal, NewTabPage }

    public enum FormOperationEnum { New, Save, NoBillToBuildBill, ImmediateReceive, Add, Other }

    public class OpenStyle
    {
        public ShowType ShowType { get; set; }
    }

    /// <summary>What a child form hands back to its parent's callback when it closes.</summary>
    public class FormResult
    {
        public FormResult(object returnData) { ReturnData = returnData; }
        public object ReturnData { get; set; }
    }

    public class FormOperation
    {
        public const string Operation_New = "New";
        public FormOperation(string operation) { Operation = operation; OperationId = operation; OperationName = new LocaleValue(operation); }
        public string Operation { get; set; }
        public string OperationId { get; set; }
        public LocaleValue OperationName { get; set; }
    }

    public interface IFormOperation
    {
        FormOperation FormOperation { get; }
    }

    public class FormOperationInfo : IFormOperation
    {
        public FormOperationInfo(FormOperation operation) { FormOperation = operation; }
        public FormOperation FormOperation { get; private set; }
        public string Operation => FormOperation.Operation;
    }

    public class ValidationErrorInfo
    {
        public string Message { get; set; }
    }

    public class OperationResult
    {
        public bool IsSuccess { get; set; } = true;
        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
    }

    public class DynamicFormShowParameter
    {
        public string FormId { get; set; }
        public string PageId { get; set; } = Guid.NewGuid().ToString();
        public string ParentPageId { get; set; }
        public OpenStyle OpenStyle { get; } = new OpenStyle();
        public OperationStatus Status { get; set; } = OperationStatus.ADDNEW;
        public bool MultiSelect { get; set; }
        public string SubSystemId { get; set; }
        public Dictionary<string, string> CustomParams { get; } = new Dictionary<string, string>();
        public Dictionary<string, object> CustomComplexParams { get; } = new Dictionary<string, object>();
        public bool SyncCallBackAction { get; set; }

        public void CreateWebParams() { }
    }

    /// <summary>The parameter a form is opened with (what the plug-ins read as View.OpenParameter).</summary>
    public class DynamicFormOpenParameter
    {
        public DynamicFormOpenParameter(string formId) { FormId = formId; }
        public string FormId { get; set; }
        public string PageId { get; set; } = Guid.NewGuid().ToString();
        public OperationStatus Status { get; set; } = OperationStatus.ADDNEW;
        public CreateFrom CreateFrom { get; set; } = CreateFrom.Default;
        public object PkValue { get; set; }
        public string SubSystemId { get; set; }
        public Dictionary<string, object> CustomParams { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object GetCustomParameter(string key)
        {
            object v;
            return CustomParams.TryGetValue(key, out v) ? v : null;
        }

        public T GetCustomParameter<T>(string key, T defValue)
        {
            var v = GetCustomParameter(key);
            if (v == null) return defValue;
            if (v is T t) return t;
            return (T)Convert.ChangeType(v, typeof(T));
        }

        public void SetCustomParameter(string key, object value) { CustomParams[key] = value; }
    }

    public class ViewMessage
    {
        public string Kind { get; set; }
        public string Text { get; set; }
        public string Title { get; set; }
        public Action<MessageBoxResult> Callback { get; set; }
    }

    /// <summary>A form shown by a plug-in: the parameter asked for, the child view opened, or why it was refused.</summary>
    public class ShownForm
    {
        public DynamicFormShowParameter Parameter { get; set; }
        public DynamicFormView View { get; set; }
        public string RefusedMessage { get; set; }
    }

    public interface IDynamicFormView
    {
        Context Context { get; }
        string PageId { get; }
        BusinessInfo BusinessInfo { get; }
        BusinessInfo BillBusinessInfo { get; }
        IDataModel Model { get; }
        DynamicFormOpenParameter OpenParameter { get; }
        IDynamicFormView ParentFormView { get; }
        RuleContainer RuleContainer { get; }
        StyleManager StyleManager { get; }
        Control GetControl(string key);
        T GetControl<T>(string key) where T : Control;
        FieldEditor GetFieldEditor(string key, int row);
        T GetFieldEditor<T>(string key, int row) where T : Control;
        BarItemControl GetMainBarItem(string key);
        void UpdateView(string key = null, int row = -1);
        void ShowMessage(string msg, MessageBoxOptions options = MessageBoxOptions.OK, Action<MessageBoxResult> callback = null, string title = "", MessageBoxType type = MessageBoxType.Notice);
        void ShowMessage(string msg, MessageBoxType type);
        void ShowErrMessage(string msg, string title = "", MessageBoxType type = MessageBoxType.Error);
        void ShowWarnningMessage(string msg, string title = "", MessageBoxOptions options = MessageBoxOptions.OK, Action<MessageBoxResult> callback = null, MessageBoxType type = MessageBoxType.Advise);
        void ShowForm(DynamicFormShowParameter parameter, Action<FormResult> callback = null);
        void ReturnToParentWindow(object data);
        void Close();
        void Refresh();
        void SendDynamicFormAction(IDynamicFormView view);
        void SetFormTitle(LocaleValue title);
        void CreateNewModelData();
        bool TryGetFormOperation(FormOperationEnum operation, ref IFormOperation formOperation);
    }

    public interface IDynamicFormModel
    {
        object GetValue(string key, int row = -1);
    }

    /// <summary>The data model of a form: its data object, values by field key and row, entry rows.</summary>
    public interface IDataModel : IDynamicFormModel
    {
        DynamicObject DataObject { get; set; }
        BusinessInfo BusinessInfo { get; }
        BusinessInfo BillBusinessInfo { get; }
        DynamicFormOpenParameter OpenParameter { get; }
        bool DataChanged { get; set; }
        T GetValue<T>(string key, int row = -1, T defValue = default(T));
        object GetValue(Field field, int row = -1);
        void SetValue(string key, object value, int row = -1);
        void SetItemValueByID(string key, object id, int row);
        int GetEntryRowCount(string entryKey);
        DynamicObjectCollection GetEntityDataObject(Entity entity);
        DynamicObject GetEntityDataObject(Entity entity, int row);
        int GetEntryCurrentRowIndex(string entryKey);
        void SetEntryCurrentRowIndex(string entryKey, int row);
        object GetPKValue();
        object GetEntryPKValue(string entryKey, int row);
        void CreateNewEntryRow(string entryKey);
        void DeleteEntryData(string entryKey);
        void DeleteEntryRow(string entryKey, int row);
        void BeginIniti();
        void EndIniti();
        void CreateNewData();
        void Save();
    }

    /// <summary>A form opened from its metadata, with the plug-ins the metadata lists.</summary>
    public class DynamicFormView : IDynamicFormView, IBillView, IListView
    {
        protected readonly List<AbstractDynamicFormPlugIn> plugIns = new List<AbstractDynamicFormPlugIn>();
        private readonly Dictionary<string, Control> controls = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, BarItemControl> barItems = new Dictionary<string, BarItemControl>(StringComparer.OrdinalIgnoreCase);

        public DynamicFormView(Context ctx, FormMetadata meta, DynamicFormOpenParameter openParameter, bool isList = false)
        {
            Context = ctx;
            Metadata = meta;
            OpenParameter = openParameter;
            IsList = isList;
            DataModel = new DataModel(this);
            RuleContainer = new RuleContainer(this);
            StyleManager = new StyleManager(this);
            var names = isList ? meta.BusinessInfo.Form.ListPlugIns : meta.BusinessInfo.Form.PlugIns;
            foreach (var name in names)
            {
                var type = PlugInAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
                if (type == null) throw new InvalidOperationException("插件类不存在：" + name);
                var plugIn = (AbstractDynamicFormPlugIn)Activator.CreateInstance(type);
                plugIn.SetView(this);
                plugIns.Add(plugIn);
            }
        }

        /// <summary>The assemblies plug-ins are looked for in: the Kingdee.* assemblies beside the program.</summary>
        private static IEnumerable<System.Reflection.Assembly> PlugInAssemblies()
        {
            foreach (var file in System.IO.Directory.GetFiles(AppContext.BaseDirectory, "Kingdee.*.dll"))
            {
                var name = System.Reflection.AssemblyName.GetAssemblyName(file);
                yield return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? System.Reflection.Assembly.Load(name);
            }
        }

        /// <summary>Makes the view of a form by id, as the platform does from the form's metadata.</summary>
        public static DynamicFormView Create(Context ctx, DynamicFormOpenParameter openParameter, bool isList = false)
        {
            var meta = FormMetadata.Read(openParameter.FormId) ?? throw new InvalidOperationException("表单元数据不存在：" + openParameter.FormId);
            return new DynamicFormView(ctx, meta, openParameter, isList);
        }

        public Context Context { get; private set; }
        public FormMetadata Metadata { get; private set; }
        public bool IsList { get; private set; }
        public string PageId => OpenParameter.PageId;
        public BusinessInfo BusinessInfo => Metadata.BusinessInfo;
        public BusinessInfo BillBusinessInfo => Metadata.BusinessInfo;
        public DataModel DataModel { get; private set; }
        public IDataModel Model => DataModel;
        public DynamicFormOpenParameter OpenParameter { get; private set; }
        public IDynamicFormView ParentFormView { get; set; }
        public RuleContainer RuleContainer { get; private set; }
        public StyleManager StyleManager { get; private set; }
        public IReadOnlyList<AbstractDynamicFormPlugIn> PlugIns => plugIns;

        public List<ViewMessage> Messages { get; } = new List<ViewMessage>();
        public List<ShownForm> ShownForms { get; } = new List<ShownForm>();
        public object ReturnData { get; private set; }
        public bool IsClosed { get; private set; }
        public string Title { get; private set; }
        internal Action<FormResult> CloseCallback { get; set; }

        // ---- lifecycle, in the platform's order ----

        /// <summary>PreOpenForm: a plug-in may cancel the opening (or the licence check throws).</summary>
        public PreOpenFormEventArgs PreOpenForm() => PreOpenForm(new PreOpenFormEventArgs(Context, OpenParameter));

        public PreOpenFormEventArgs PreOpenForm(PreOpenFormEventArgs e)
        {
            foreach (var p in plugIns)
            {
                p.PreOpenForm(e);
                if (e.Cancel) break;
            }
            return e;
        }

        /// <summary>The steps after PreOpenForm: OnInitialize, new or loaded data, BeforeBindData, AfterBindData.</summary>
        public DynamicFormView Load()
        {
            Raise(p => p.OnInitialize(new InitializeEventArgs(OpenParameter)));
            if (!IsList)
            {
                if (OpenParameter.PkValue != null && OpenParameter.CreateFrom == CreateFrom.Copy)
                {
                    var src = BusinessDataServiceHelper.LoadSingle(Context, OpenParameter.PkValue, BusinessInfo.GetDynamicObjectType());
                    OpenParameter.Status = OperationStatus.ADDNEW;
                    DataModel.Copy(src);
                    Raise(p => p.AfterCopyData(new CopyDataEventArgs(src)));
                }
                else if (OpenParameter.PkValue != null && OpenParameter.Status != OperationStatus.ADDNEW)
                {
                    LoadData(OpenParameter.PkValue);
                }
                else
                {
                    DataModel.CreateNewData();
                }
            }
            Raise(p => p.OnLoad(EventArgs.Empty));
            BindData();
            return this;
        }

        /// <summary>A saved bill's data from the store; AfterLoadData.</summary>
        private void LoadData(object pk)
        {
            DataModel.DataObject = BusinessDataServiceHelper.LoadSingle(Context, pk, BusinessInfo.GetDynamicObjectType());
            Raise(p => p.AfterLoadData(EventArgs.Empty));
        }

        private void BindData()
        {
            Raise(p => p.BeforeBindData(EventArgs.Empty));
            Raise(p => p.AfterBindData(EventArgs.Empty));
        }

        /// <summary>Opens the form as the platform does: PreOpenForm first; a cancelled opening throws with its message.</summary>
        public DynamicFormView Open()
        {
            var e = PreOpenForm();
            if (e.Cancel) throw new KDException("", e.CancelMessage);
            return Load();
        }

        internal void Raise(Action<AbstractDynamicFormPlugIn> action)
        {
            foreach (var p in plugIns) action(p);
        }

        /// <summary>Runs a user's action; an exception a plug-in throws is shown as the platform shows it.</summary>
        protected T UserAction<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (KDException ex)
            {
                ShowErrMessage(ex.Message);
                return default(T);
            }
        }

        // ---- what a user does ----

        /// <summary>A user's edit: BeforeUpdateValue (cancellable), then the value is set and DataChanged raised.</summary>
        public bool UpdateValue(string key, object value, int row = 0)
        {
            return UserAction(() =>
            {
                Focus(key, row);
                var e = new BeforeUpdateValueEventArgs(key, value, row);
                foreach (var p in plugIns) p.BeforeUpdateValue(e);
                if (e.Cancel) return false;
                Model.SetValue(key, e.Value, row);
                return true;
            });
        }

        public bool ClickBarItem(string key)
        {
            return UserAction(() =>
            {
                var e = new BarItemClickEventArgs(key);
                foreach (var p in plugIns) p.BarItemClick(e);
                if (e.Cancel) return false;
                var op = BusinessInfo.Form.BarItems.Contains(key, StringComparer.OrdinalIgnoreCase) ? null : OperationOfBarItem(key);
                if (op != null) InvokeOperation(op);
                Raise(p => p.AfterBarItemClick(new AfterBarItemClickEventArgs(key)));
                return true;
            });
        }

        private static string OperationOfBarItem(string key)
        {
            switch (key.ToUpperInvariant())
            {
                case "TBSAVE": return "Save";
                case "TBNEW": return "New";
                default: return null;
            }
        }

        public bool ClickEntryBarItem(string entryKey, string key)
        {
            return UserAction(() =>
            {
                var e = new BarItemClickEventArgs(key, entryKey);
                foreach (var p in plugIns) p.EntryBarItemClick(e);
                if (e.Cancel) return false;
                Raise(p => p.AfterEntryBarItemClick(new AfterBarItemClickEventArgs(key, entryKey)));
                return true;
            });
        }

        public bool ClickButton(string key)
        {
            return UserAction(() =>
            {
                var e = new ButtonClickEventArgs(key);
                foreach (var p in plugIns) p.ButtonClick(e);
                if (e.Cancel) return false;
                Raise(p => p.AfterButtonClick(new AfterButtonClickEventArgs(key)));
                // a report filter's OK parses its settings for the report
                if (StringUtils.EqualsIgnoreCase(key, "FBTNOK"))
                {
                    foreach (var p in plugIns.OfType<Kingdee.BOS.Core.CommonFilter.PlugIn.AbstractCommonFilterPlugIn>()) p.OnParseSetting(new Kingdee.BOS.Core.CommonFilter.PlugIn.Args.OnParseSettingEventArgs());
                }
                return true;
            });
        }

        /// <summary>An operation: BeforeDoOperation (cancellable), the operation itself, AfterDoOperation.</summary>
        public bool InvokeOperation(string operation, string entryKey = null, int row = -1)
        {
            return UserAction(() =>
            {
                var op = new FormOperation(operation);
                var e = new BeforeDoOperationEventArgs(op);
                foreach (var p in plugIns) p.BeforeDoOperation(e);
                if (e.Cancel) return false;
                var result = new OperationResult { IsSuccess = RunOperation(operation, entryKey, row) };
                Raise(p => p.AfterDoOperation(new AfterDoOperationEventArgs(op, result)));
                return result.IsSuccess;
            });
        }

        private bool RunOperation(string operation, string entryKey, int row)
        {
            switch (operation.ToUpperInvariant())
            {
                case "SAVE":
                    return DataModel.SaveWithEvents();
                case "NEW":
                    CreateNewModelData();
                    return true;
                case "NEWENTRY":
                    DataModel.CreateNewEntryRow(entryKey);
                    return true;
                case "DELETEENTRY":
                    return DataModel.DeleteEntryRowWithEvents(entryKey, row);
                case "COPYENTRYROW":
                    DataModel.CopyEntryRow(entryKey, row);
                    return true;
                default:
                    // a convert operation the metadata lists: its target bills, as the plug-ins leave them
                    List<string> targets;
                    if (BusinessInfo.Form.ConvertOperations.TryGetValue(operation, out targets))
                    {
                        FormOperationEnum op;
                        var bills = ShowConvertOpForm(Enum.TryParse(operation, true, out op) ? op : FormOperationEnum.Other, targets.Select(id => new Kingdee.BOS.Core.Metadata.ConvertElement.ConvertBillElement { FormID = id }).ToList());
                        ShowMessage(string.Join(", ", bills.Select(b => b.FormID)));
                    }
                    return true;
            }
        }

        /// <summary>A look-up (F7): BeforeF7Select, then the look-up form's rows that pass the filter (none for the
        /// button of a text field, whose plug-ins show their own form).</summary>
        public DynamicObjectCollection F7(string key, int row = 0)
        {
            return UserAction(() =>
            {
                var field = BusinessInfo.GetField(key);
                Focus(key, row);
                var e = new BeforeF7SelectEventArgs(field, row);
                e.DynamicFormShowParameter.FormId = e.BaseDataField == null ? null : LookUpFormOf(e.BaseDataField, row);
                foreach (var p in plugIns) p.BeforeF7Select(e);
                if (e.Cancel) return null;
                // a text field with an F7 button has no look-up form: its plug-ins do the picking
                if (e.DynamicFormShowParameter.FormId == null) return new DynamicObjectCollection();
                // a bill type: those the form's metadata lists
                if (field is BillTypeField bt) { var types = new DynamicObjectCollection(); types.AddRange(bt.BillTypeInfo); return types; }
                return QueryServiceHelper.GetDynamicObjectCollection(Context, new QueryBuilderParemeter { FormId = e.DynamicFormShowParameter.FormId, FilterClauseWihtKey = e.ListFilterParameter.Filter });
            });
        }

        /// <summary>A user's action on an entry field first makes its row the entry's current row.</summary>
        private void Focus(string key, int row)
        {
            var entity = BusinessInfo.GetField(key)?.Entity;
            if (entity is EntryEntity) DataModel.SetEntryCurrentRowIndex(entity.Key, row);
        }

        /// <summary>The form a base-data field of a row looks up (an item-class field: the one its type field names).</summary>
        private string LookUpFormOf(BaseDataField field, int row) => field.LookUpFormId(Model.GetEntityDataObject(field.Entity, row));

        /// <summary>Picks a look-up row: the F7 list, then the chosen row's id goes into the field as a user's edit.</summary>
        public bool PickLookUp(string key, object id, int row = 0)
        {
            var rows = F7(key, row);
            if (rows == null) return false;
            var field = (BaseDataField)BusinessInfo.GetField(key);
            string pk = field is BillTypeField ? "Id" : Store.PkOf(LookUpFormOf(field, row));
            if (!rows.Any(r => Convert.ToString(r[pk]) == Convert.ToString(id))) return false;
            return UpdateValue(key, id, row);
        }

        /// <summary>Typing a number in a base-data field: BeforeSetItemValueByNumber, then the record found with that filter.</summary>
        public bool SetItemValueByNumber(string key, string number, int row = 0)
        {
            return UserAction(() =>
            {
                var field = (BaseDataField)BusinessInfo.GetField(key);
                Focus(key, row);
                var e = new BeforeSetItemValueByNumberArgs(field, number, row);
                foreach (var p in plugIns) p.BeforeSetItemValueByNumber(e);
                if (e.Cancel) return false;
                if (field is BillTypeField bt)
                {
                    var type = bt.BillTypeInfo.FirstOrDefault(b => Convert.ToString(b["Number"]) == number);
                    return type != null && UpdateValue(key, type["Id"], row);
                }
                string formId = LookUpFormOf(field, row);
                string filter = StringUtils.JoinFilterString(string.Format("FNumber = '{0}'", number.Replace("'", "''")), e.Filter);
                var rows = QueryServiceHelper.GetDynamicObjectCollection(Context, new QueryBuilderParemeter { FormId = formId, FilterClauseWihtKey = filter });
                if (rows.Count == 0) return false;
                return UpdateValue(key, rows[0][Store.PkOf(formId)], row);
            });
        }

        /// <summary>A convert operation (push, draw, immediate receipt ...): OnShowConvertOpForm, then the target bills
        /// offered, in the order the plug-ins leave them.</summary>
        public List<Kingdee.BOS.Core.Metadata.ConvertElement.ConvertBillElement> ShowConvertOpForm(FormOperationEnum operation, List<Kingdee.BOS.Core.Metadata.ConvertElement.ConvertBillElement> bills)
        {
            var e = new ShowConvertOpFormEventArgs(operation, bills);
            Raise(p => p.OnShowConvertOpForm(e));
            return e.Bills;
        }

        /// <summary>Answers the last message that waits for an answer (Yes/No ...).</summary>
        public void AnswerMessage(MessageBoxResult result)
        {
            var msg = Messages.LastOrDefault(m => m.Callback != null);
            if (msg == null) return;
            var callback = msg.Callback;
            msg.Callback = null;
            UserAction(() => { callback(result); return true; });
        }

        // ---- what plug-ins ask of the view ----

        public Control GetControl(string key)
        {
            Control c;
            if (!controls.TryGetValue(key, out c))
            {
                var field = BusinessInfo.GetField(key);
                c = field is ComboField ? new ComboFieldEditor() : field != null ? new FieldEditor() : new Control();
                c.Key = key;
                controls[key] = c;
            }
            return c;
        }

        /// <summary>A control that is no field is made of the type the plug-in asks for (a button, a progress bar).</summary>
        public T GetControl<T>(string key) where T : Control
        {
            if (!controls.ContainsKey(key) && BusinessInfo.GetField(key) == null && typeof(T) != typeof(Control)) controls[key] = (Control)Activator.CreateInstance(typeof(T));
            var c = GetControl(key);
            c.Key = key;
            return c as T;
        }

        /// <summary>
        /// The row is ignored: every row of an entry field gets the one control kept for its key,
        /// so a state set for one row holds for all rows, where the platform keeps an editor per
        /// row.
        /// </summary>
        public FieldEditor GetFieldEditor(string key, int row) => GetControl(key) as FieldEditor ?? new FieldEditor { Key = key };

        /// <summary>
        /// The row is ignored here too, as in the overload above.
        /// </summary>
        public T GetFieldEditor<T>(string key, int row) where T : Control => GetControl(key) as T;

        public BarItemControl GetMainBarItem(string key)
        {
            BarItemControl c;
            if (!barItems.TryGetValue(key, out c)) barItems[key] = c = new BarItemControl { Key = key };
            return c;
        }


        /// <summary>
        /// Does nothing: the platform sends the field's value to the page here, but this view draws
        /// no page, and plug-ins reading the model already see any value set.
        /// </summary>
        public void UpdateView(string key = null, int row = -1) { }

        public void ShowMessage(string msg, MessageBoxOptions options = MessageBoxOptions.OK, Action<MessageBoxResult> callback = null, string title = "", MessageBoxType type = MessageBoxType.Notice)
        {
            // The options and the type are not kept: every call is stored with Kind "Message",
            // where the platform shows a box with the buttons and icon they ask for. A callback
            // waits on the stored message until AnswerMessage runs it.
            Messages.Add(new ViewMessage { Kind = "Message", Text = msg, Title = title, Callback = callback });
        }

        public void ShowMessage(string msg, MessageBoxType type) => ShowMessage(msg, MessageBoxOptions.OK, null, "", type);

        public void ShowErrMessage(string msg, string title = "", MessageBoxType type = MessageBoxType.Error)
        {
            Messages.Add(new ViewMessage { Kind = "Error", Text = msg, Title = title });
        }

        public void ShowWarnningMessage(string msg, string title = "", MessageBoxOptions options = MessageBoxOptions.OK, Action<MessageBoxResult> callback = null, MessageBoxType type = MessageBoxType.Advise)
        {
            Messages.Add(new ViewMessage { Kind = "Warning", Text = msg, Title = title, Callback = callback });
        }

        public void ShowForm(DynamicFormShowParameter parameter, Action<FormResult> callback = null)
        {
            var shown = new ShownForm { Parameter = parameter };
            ShownForms.Add(shown);
            var open = new DynamicFormOpenParameter(parameter.FormId) { PageId = parameter.PageId, Status = parameter.Status, SubSystemId = parameter.SubSystemId };
            foreach (var kv in parameter.CustomParams) open.CustomParams[kv.Key] = kv.Value;
            foreach (var kv in parameter.CustomComplexParams) open.CustomParams[kv.Key] = kv.Value;
            bool isList = parameter is ListShowParameter;
            if (parameter is BillShowParameter bill)
            {
                open.PkValue = bill.PKey;
                if (bill.CreateFrom != CreateFrom.Default) open.CreateFrom = bill.CreateFrom;
            }
            if (isList) open = new ListOpenParameter((ListShowParameter)parameter, open);
            var meta = FormMetadata.Read(parameter.FormId);
            if (meta == null)
            {
                shown.RefusedMessage = "表单元数据不存在：" + parameter.FormId;
                return;
            }
            var child = new DynamicFormView(Context, meta, open, isList) { ParentFormView = this, CloseCallback = callback };
            try
            {
                var e = child.PreOpenForm();
                if (e.Cancel)
                {
                    shown.RefusedMessage = e.CancelMessage;
                    return;
                }
            }
            catch (KDException ex)
            {
                shown.RefusedMessage = ex.Message;
                return;
            }
            shown.View = child;
            child.Load();
        }

        public void ReturnToParentWindow(object data) { ReturnData = data; }

        public void Close()
        {
            if (IsClosed) return;
            IsClosed = true;
            var callback = CloseCallback;
            CloseCallback = null;
            callback?.Invoke(new FormResult(ReturnData));
        }

        /// <summary>A bill with an id is loaded again from the store and bound again, as loading it does.</summary>
        public void Refresh()
        {
            if (IsList || ObjectUtils.IsEmptyPrimaryKey(DataModel.GetPKValue())) return;
            LoadData(DataModel.GetPKValue());
            BindData();
        }

        /// <summary>
        /// Does nothing: the platform sends the given view's pending page actions along with this
        /// one's, and this view has no page.
        /// </summary>
        public void SendDynamicFormAction(IDynamicFormView view) { }

        public void SetFormTitle(LocaleValue title) { Title = Convert.ToString(title); }

        public void CreateNewModelData()
        {
            OpenParameter.Status = OperationStatus.ADDNEW;
            OpenParameter.PkValue = null;
            DataModel.CreateNewData();
            BindData();
        }

        public bool TryGetFormOperation(FormOperationEnum operation, ref IFormOperation formOperation)
        {
            formOperation = new FormOperationInfo(new FormOperation(operation.ToString()));
            return true;
        }

        // ---- the list ----

        public ListSelectedRowCollection SelectedRowsInfo { get; } = new ListSelectedRowCollection();

        /// <summary>The list's rows: PrepareFilterParameter, then the rows that pass the filters.</summary>
        public DynamicObjectCollection ListRows()
        {
            var e = new FilterArgs();
            foreach (var p in plugIns.OfType<AbstractListPlugIn>()) p.PrepareFilterParameter(e);
            var list = OpenParameter as ListOpenParameter;
            var filter = StringUtils.JoinFilterString(list?.ListFilterParameter.Filter, e.FilterString);
            var para = new QueryBuilderParemeter { FormId = OpenParameter.FormId, FilterClauseWihtKey = filter, OrderByClauseWihtKey = e.SortString };
            if (list != null) para.ExtJoinTables.AddRange(list.ExtJoinTables);
            return QueryServiceHelper.GetDynamicObjectCollection(Context, para);
        }

        /// <summary>Selects list rows by the bill's id (and entry id where the list shows entries), with the row's number and name.</summary>
        public void SelectRows(params object[] primaryKeys)
        {
            SelectedRowsInfo.Clear();
            foreach (var pk in primaryKeys)
            {
                var record = Store.LoadReference(Context, OpenParameter.FormId, pk);
                SelectedRowsInfo.Add(new ListSelectedRow(Convert.ToString(pk), null, 0, OpenParameter.FormId) { Number = Convert.ToString(record?["FNumber"]), Name = Convert.ToString(record?["FName"]) });
            }
        }

        /// <summary>A look-up list's OK: the selected rows go back to the parent and the list closes.</summary>
        public void ReturnSelectedRows()
        {
            ReturnToParentWindow(SelectedRowsInfo);
            Close();
        }

        /// <summary>The platform polling a running task's progress: OnQueryProgressValue.</summary>
        public QueryProgressValueEventArgs QueryProgress()
        {
            var e = new QueryProgressValueEventArgs();
            Raise(p => p.OnQueryProgressValue(e));
            return e;
        }
    }

    /// <summary>The data model of a view.</summary>
    public class DataModel : IDataModel, IBillModel, Kingdee.BOS.Core.CommonFilter.ICommonFilterModelService
    {
        private readonly DynamicFormView view;
        private int initiDepth;
        private readonly Dictionary<string, int> currentRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public DataModel(DynamicFormView view)
        {
            this.view = view;
            ColumnObject.Fields.AddRange(view.BusinessInfo.Form.Columns.Select(c => new Kingdee.BOS.Core.CommonFilter.ColumnField { Key = c.Key, ColWidth = c.ColWidth, DefaultColWidth = c.ColWidth }));
            SummaryObject.SummaryFieldList.AddRange(view.BusinessInfo.Form.Summaries);
        }

        /// <summary>A report filter's column and summary settings (from the form's metadata).</summary>
        public Kingdee.BOS.Core.CommonFilter.ColumnObject ColumnObject { get; } = new Kingdee.BOS.Core.CommonFilter.ColumnObject();
        public Kingdee.BOS.Core.CommonFilter.SummaryObject SummaryObject { get; } = new Kingdee.BOS.Core.CommonFilter.SummaryObject();

        public DynamicObject DataObject { get; set; }
        public BusinessInfo BusinessInfo => view.BusinessInfo;
        public BusinessInfo BillBusinessInfo => view.BusinessInfo;
        public DynamicFormOpenParameter OpenParameter => view.OpenParameter;
        public bool DataChanged { get; set; }
        private Context Context => view.Context;

        private Field FieldOf(string key) => BusinessInfo.GetField(key) ?? throw new KeyNotFoundException("字段不存在：" + key);

        private DynamicObject Target(Field field, int row)
        {
            if (field.Entity == null || field.Entity is HeadEntity) return DataObject;
            var rows = GetEntityDataObject(field.Entity);
            if (row < 0) row = GetEntryCurrentRowIndex(field.Entity.Key);
            return row >= 0 && row < rows.Count ? rows[row] : null;
        }

        public object GetValue(string key, int row = -1)
        {
            var field = BusinessInfo.GetField(key);
            if (field == null) return DataObject?[key];
            return Target(field, row)?[field.PropertyName];
        }

        public object GetValue(Field field, int row = -1) => GetValue(field.Key, row);

        public T GetValue<T>(string key, int row = -1, T defValue = default(T))
        {
            var v = GetValue(key, row);
            if (v is DynamicObject d && typeof(T) != typeof(DynamicObject) && typeof(T) != typeof(object)) v = d["Id"];
            if (v == null) return defValue;
            if (v is T t) return t;
            return (T)Convert.ChangeType(v, typeof(T));
        }

        /// <summary>The value a DataChanged event names: a base-data field's id, or the value.</summary>
        private static object EventValue(Field field, object value) => field is BaseDataField && !(field is MulBaseDataField) ? (value as DynamicObject)?["Id"] : value;

        public void SetValue(string key, object value, int row = -1)
        {
            var field = FieldOf(key);
            var target = Target(field, row);
            if (target == null) return;
            var old = EventValue(field, target[field.PropertyName]);
            if (field is MulBaseDataField mul)
            {
                target[field.PropertyName] = MultiValue(mul, value);
            }
            else
            {
                Store.SetFieldValue(Context, target, field, value is DynamicObject d && field is BaseDataField ? d["Id"] : value);
            }
            if (!(field.Entity is HeadEntity)) UpdateSums();
            var now = EventValue(field, target[field.PropertyName]);
            if (Equals(Convert.ToString(old), Convert.ToString(now)) && !(field is MulBaseDataField)) return;
            DataChanged = true;
            // the item-class fields this field types no longer name a record of their type
            foreach (var typed in field.Entity.Fields.OfType<ItemClassField>().Where(f => StringUtils.EqualsIgnoreCase(f.ControlFieldKey, field.Key))) SetValue(typed.Key, null, row);
            if (initiDepth > 0) return;
            int r = field.Entity is HeadEntity ? 0 : (row < 0 ? GetEntryCurrentRowIndex(field.Entity.Key) : row);
            view.Raise(p => p.DataChanged(new DataChangedEventArgs(field, now, old, r)));
        }

        /// <summary>A multi-select base-data value: one row per id, each with the record and its id.</summary>
        private DynamicObjectCollection MultiValue(MulBaseDataField field, object value)
        {
            var coll = new DynamicObjectCollection();
            var ids = value is DynamicObjectCollection c ? c.Select(o => o[field.Key + "_Id"]) : value is System.Collections.IEnumerable e && !(value is string) ? e.Cast<object>() : Convert.ToString(value).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var id in ids)
            {
                var item = new DynamicObject();
                item[field.Key] = Store.LoadReference(Context, field.LookUpObject.FormId, id);
                item[field.Key + "_Id"] = id;
                coll.Add(item);
            }
            return coll;
        }

        public void SetItemValueByID(string key, object id, int row) => SetValue(key, id, row);

        public int GetEntryRowCount(string entryKey) => GetEntityDataObject(BusinessInfo.GetEntity(entryKey))?.Count ?? 0;

        public DynamicObjectCollection GetEntityDataObject(Entity entity) => entity == null ? null : entity is HeadEntity ? new DynamicObjectCollection { DataObject } : DataObject[entity.EntryName] as DynamicObjectCollection;

        public DynamicObject GetEntityDataObject(Entity entity, int row)
        {
            if (entity is HeadEntity) return DataObject;
            var rows = GetEntityDataObject(entity);
            return rows != null && row >= 0 && row < rows.Count ? rows[row] : null;
        }

        public int GetEntryCurrentRowIndex(string entryKey)
        {
            int row;
            if (currentRows.TryGetValue(entryKey, out row)) return row;
            return GetEntryRowCount(entryKey) > 0 ? 0 : -1;
        }

        public void SetEntryCurrentRowIndex(string entryKey, int row) { currentRows[entryKey] = row; }

        public object GetPKValue() => DataObject?["Id"];

        public object GetEntryPKValue(string entryKey, int row) => GetEntityDataObject(BusinessInfo.GetEntity(entryKey), row)?["Id"];

        /// <summary>A new row with its defaults; AfterCreateNewEntryRow is raised.</summary>
        public void CreateNewEntryRow(string entryKey)
        {
            var entity = BusinessInfo.GetEntity(entryKey);
            var rows = GetEntityDataObject(entity);
            var row = NewRow(entity);
            rows.Add(row);
            int index = rows.Count - 1;
            SetEntryCurrentRowIndex(entryKey, index);
            UpdateSums();
            view.Raise(p => p.AfterCreateNewEntryRow(new CreateNewEntryEventArgs(entity, index)));
        }

        private DynamicObject NewRow(Entity entity)
        {
            var row = (DynamicObject)entity.DynamicObjectType.CreateInstance();
            foreach (var f in entity.Fields) Store.SetFieldValue(Context, row, f, DefaultOf(f));
            return row;
        }

        /// <summary>A field's default from its metadata: a value, or @Today, @CurrentOrg, @CurrentUser.</summary>
        private object DefaultOf(Field field)
        {
            switch (Convert.ToString(field.DefValue))
            {
                case "@Today": return TimeServiceHelper.GetSystemDateTime(Context).Date;
                case "@CurrentOrg": return Context.CurrentOrganizationInfo.ID;
                case "@CurrentUser": return Context.UserId;
                default: return field.DefValue;
            }
        }

        public void CopyEntryRow(string entryKey, int row)
        {
            var entity = BusinessInfo.GetEntity(entryKey);
            var rows = GetEntityDataObject(entity);
            if (row < 0) row = GetEntryCurrentRowIndex(entryKey);
            var src = rows[row];
            var copy = NewRow(entity);
            foreach (var f in entity.Fields) Store.SetFieldValue(Context, copy, f, src[f.PropertyName]);
            rows.Add(copy);
            int newRow = rows.Count - 1;
            SetEntryCurrentRowIndex(entryKey, newRow);
            UpdateSums();
            // the copied row is new: AfterCreateNewEntryRow sees it with the copied values, then AfterCopyRow
            view.Raise(p => p.AfterCreateNewEntryRow(new CreateNewEntryEventArgs(entity, newRow)));
            view.Raise(p => p.AfterCopyRow(new AfterCopyRowEventArgs(entryKey, row, newRow)));
        }

        public void DeleteEntryData(string entryKey) => GetEntityDataObject(BusinessInfo.GetEntity(entryKey))?.Clear();

        public void DeleteEntryRow(string entryKey, int row)
        {
            var rows = GetEntityDataObject(BusinessInfo.GetEntity(entryKey));
            rows.RemoveAt(row);
            if (GetEntryCurrentRowIndex(entryKey) >= rows.Count) SetEntryCurrentRowIndex(entryKey, rows.Count - 1);
            UpdateSums();
        }

        /// <summary>The header fields the metadata keeps as the sum of an entry field (FTOTALAMOUNT of FAmount).</summary>
        private void UpdateSums()
        {
            foreach (var f in BusinessInfo.Entrys[0].Fields.Where(f => f.SumOf != null))
            {
                var of = FieldOf(f.SumOf);
                Store.SetFieldValue(Context, DataObject, f, GetEntityDataObject(of.Entity).Sum(r => Convert.ToDecimal(r[of.PropertyName])));
            }
        }

        public bool DeleteEntryRowWithEvents(string entryKey, int row)
        {
            if (row < 0) row = GetEntryCurrentRowIndex(entryKey);
            var e = new BeforeDeleteRowEventArgs(entryKey, row);
            foreach (var p in view.PlugIns) p.BeforeDeleteRow(e);
            if (e.Cancel) return false;
            DeleteEntryRow(entryKey, row);
            view.Raise(p => p.AfterDeleteRow(new AfterDeleteRowEventArgs(entryKey, row)));
            return true;
        }

        public void BeginIniti() { initiDepth++; }

        public void EndIniti() { if (initiDepth > 0) initiDepth--; }

        /// <summary>A new data object with the fields' defaults and one row in each entry; CreateNewData events raised.</summary>
        public void CreateNewData()
        {
            NewData();
            view.Raise(p => p.AfterCreateNewData(EventArgs.Empty));
        }

        private void NewData()
        {
            BeginIniti();
            currentRows.Clear();
            DataObject = (DynamicObject)BusinessInfo.GetDynamicObjectType().CreateInstance();
            foreach (var f in BusinessInfo.Entrys[0].Fields) Store.SetFieldValue(Context, DataObject, f, DefaultOf(f));
            foreach (var entity in BusinessInfo.Entrys.OfType<EntryEntity>()) GetEntityDataObject(entity)?.Add(NewRow(entity));
            EndIniti();
        }

        /// <summary>A field a copy takes: not the number, the status or a field the platform never copies.</summary>
        private static bool Copied(Field f) => !f.NoCopy && !StringUtils.EqualsIgnoreCase(f.Key, "FBillNo") && !StringUtils.EqualsIgnoreCase(f.Key, "FDocumentStatus");

        /// <summary>The data of a copied bill, a new draft: every value it takes but the ids; then AfterCreateNewData, as for a new bill.</summary>
        public void Copy(DynamicObject src)
        {
            NewData();
            BeginIniti();
            foreach (var f in BusinessInfo.Entrys[0].Fields.Where(Copied)) Store.SetFieldValue(Context, DataObject, f, src[f.PropertyName]);
            foreach (var entity in BusinessInfo.Entrys.OfType<EntryEntity>())
            {
                var rows = GetEntityDataObject(entity);
                rows.Clear();
                foreach (var s in (DynamicObjectCollection)src[entity.EntryName])
                {
                    var row = NewRow(entity);
                    foreach (var f in entity.Fields.Where(Copied)) Store.SetFieldValue(Context, row, f, s[f.PropertyName]);
                    rows.Add(row);
                }
            }
            UpdateSums();
            EndIniti();
            view.Raise(p => p.AfterCreateNewData(EventArgs.Empty));
        }

        public void Save() => Store.Save(Context, BusinessInfo, DataObject);

        /// <summary>The Save operation: BeforeSave (cancellable), store, AfterSave.</summary>
        public bool SaveWithEvents()
        {
            // blank rows are not saved: the plug-ins see the rows that will be stored
            foreach (var entity in BusinessInfo.Entrys.OfType<EntryEntity>())
            {
                var rows = GetEntityDataObject(entity);
                for (int i = (rows?.Count ?? 0) - 1; i >= 0; i--) if (Store.IsBlank(entity, rows[i])) DeleteEntryRow(entity.Key, i);
            }
            var e = new BeforeSaveEventArgs();
            foreach (var p in view.PlugIns.OfType<Kingdee.BOS.Core.Bill.PlugIn.AbstractBillPlugIn>()) p.BeforeSave(e);
            if (e.Cancel) return false;
            Save();
            view.OpenParameter.PkValue = GetPKValue();
            if (view.OpenParameter.Status == OperationStatus.ADDNEW) view.OpenParameter.Status = OperationStatus.EDIT;
            view.Raise(p => p.AfterSave(EventArgs.Empty));
            return true;
        }
    }
}

namespace Kingdee.BOS.Core.Bill
{
    using Kingdee.BOS.Core.DynamicForm;

    public interface IBillView : IDynamicFormView { }

    public interface IBillModel : IDataModel { }

    public class BillShowParameter : DynamicFormShowParameter
    {
        public object PKey { get; set; }
        public CreateFrom CreateFrom { get; set; }
    }
}

namespace Kingdee.BOS.Core.List
{
    using Kingdee.BOS.Core.DynamicForm;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
    using Kingdee.BOS.Core.SqlBuilder;

    public interface IListView : IDynamicFormView
    {
        ListSelectedRowCollection SelectedRowsInfo { get; }
    }

    public class ListSelectedRow
    {
        public ListSelectedRow(string primaryKeyValue, string entryPrimaryKeyValue, int rowKey, string formId)
        {
            PrimaryKeyValue = primaryKeyValue;
            EntryPrimaryKeyValue = entryPrimaryKeyValue;
            RowKey = rowKey;
            FormID = formId;
        }
        public string PrimaryKeyValue { get; set; }
        public string EntryPrimaryKeyValue { get; set; }
        public bool Selected { get; set; } = true;
        public string Number { get; set; }
        public string Name { get; set; }
        public string EntryEntityKey { get; set; }
        public int RowKey { get; set; }
        public string FormID { get; set; }
        public string BillNo { get; set; }
    }

    public class ListSelectedRowCollection : List<ListSelectedRow>
    {
        public string[] GetPrimaryKeyValues() => this.Select(r => r.PrimaryKeyValue).Distinct().ToArray();
    }

    public enum ListType { List = 1, BaseData = 2 }

    public class ListShowParameter : DynamicFormShowParameter
    {
        public ListFilterParameter ListFilterParameter { get; } = new ListFilterParameter();
        public List<ExtJoinTableDescription> ExtJoinTables { get; } = new List<ExtJoinTableDescription>();
        public bool IsIsolationOrg { get; set; } = true;
        public bool IsShowUsed { get; set; }
        public bool IsShowApproved { get; set; }
        public bool IsShowFilter { get; set; }
        public bool IsShowQuickFilter { get; set; }
        public bool IsLookUp { get; set; }
        public int ListType { get; set; }
    }

    public class ListOpenParameter : DynamicFormOpenParameter
    {
        public ListOpenParameter(string formId) : base(formId) { }

        internal ListOpenParameter(ListShowParameter show, DynamicFormOpenParameter open) : base(open.FormId)
        {
            PageId = open.PageId;
            Status = open.Status;
            foreach (var kv in open.CustomParams) CustomParams[kv.Key] = kv.Value;
            ListFilterParameter.Filter = show.ListFilterParameter.Filter;
            ExtJoinTables.AddRange(show.ExtJoinTables);
        }

        public ListFilterParameter ListFilterParameter { get; } = new ListFilterParameter();
        public List<ExtJoinTableDescription> ExtJoinTables { get; } = new List<ExtJoinTableDescription>();
    }
}

namespace Kingdee.BOS.Core.DependencyRules
{
    using Kingdee.BOS.Core.DynamicForm;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

    public class BOSActionExecuteContext
    {
        public BOSActionExecuteContext(IDynamicFormView view) { View = view; }
        public IDynamicFormView View { get; private set; }
    }

    /// <summary>The value-update rules of a form. The stand-in's metadata holds no rules, so raising
    /// a field's rules raises the plug-ins' DataChanged for that field, as the rules' own updates would.</summary>
    public class RuleContainer
    {
        private readonly DynamicFormView view;
        public RuleContainer(DynamicFormView view) { this.view = view; }

        public void RaiseDataChanged(string key, DynamicObject dataObject, BOSActionExecuteContext context)
        {
            var field = view.BusinessInfo.GetField(key);
            if (field == null || dataObject == null) return;
            int row = 0;
            if (!(field.Entity is Kingdee.BOS.Core.Metadata.EntityElement.HeadEntity))
            {
                row = view.Model.GetEntityDataObject(field.Entity).IndexOf(dataObject);
                if (row < 0) return;
            }
            var value = dataObject[field.PropertyName];
            if (value is DynamicObject d) value = d["Id"];
            view.Raise(p => p.DataChanged(new DataChangedEventArgs(field, value, value, row)));
        }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel
{
    using Kingdee.BOS.Core.DynamicForm;

    /// <summary>A control's state on the view: enabled, visible, locked and its custom properties.</summary>
    public class Control
    {
        public string Key { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool Locked { get; set; }
        public string Text { get; set; }
        public Kingdee.BOS.Core.Metadata.ControlElement.ControlAppearance ControlAppearance { get; set; } = new Kingdee.BOS.Core.Metadata.FieldElement.DecimalFieldAppearance();
        public Dictionary<string, object> CustomProperties { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public void SetCustomPropertyValue(string name, object value) { CustomProperties[name] = value; }
        /// <summary>
        /// Stores the arguments under the method's name (a single argument alone, several as the
        /// array), where the platform sends the call to the control on the page; a later call with
        /// the same method name replaces the stored value.
        /// </summary>
        public void InvokeControlMethod(string method, params object[] args) { CustomProperties[method] = args.Length == 1 ? args[0] : args; }
    }

    public class Button : Control { }

    public class ProgressBar : Control
    {
        public int Value { get; set; }
        public int Interval { get; set; }
        /// <summary>
        /// Only the interval is kept and no timer starts, so OnQueryProgressValue is raised only
        /// when QueryProgress is called, where the platform's page polls the server at this
        /// interval.
        /// </summary>
        public void Start(int interval) { Interval = interval; }
        public void SetValue(int value) { Value = value; }
    }

    public class FieldEditor : Control
    {
        public bool MustInput => CustomProperties.TryGetValue("MustInput", out var v) && Convert.ToBoolean(v);
    }

    public class ComboFieldEditor : FieldEditor
    {
        public List<Kingdee.BOS.Core.Metadata.EnumItem> Items { get; private set; } = new List<Kingdee.BOS.Core.Metadata.EnumItem>();
        public void SetComboItems(List<Kingdee.BOS.Core.Metadata.EnumItem> items) { Items = items; }
    }

    public class BarItemControl : Control { }

    public class StyleManager
    {
        private readonly DynamicFormView view;
        public StyleManager(DynamicFormView view) { this.view = view; }

        public void SetEnabled(string key, string styleKey, bool enabled) { view.GetControl(key).Enabled = enabled; }

        /// <summary>The number of decimals a field shows.</summary>
        public void SetScale(Kingdee.BOS.Core.Metadata.FieldElement.DecimalFieldAppearance appearance, short scale) { if (appearance != null) appearance.Scale = scale; }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public enum OperationStatus { ADDNEW = 0, EDIT = 1, VIEW = 2, DISASSEMBLY = 3 }

    public class EnumItem
    {
        public string EnumId { get; set; }
        public string Value { get; set; }
        public LocaleValue Caption { get; set; }
        public int Seq { get; set; }
    }
}
