// Stand-in for the K3 Cloud platform's plug-in event arguments (Kingdee.BOS.Core.*.PlugIn.Args).
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class CancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class PreOpenFormEventArgs : CancelEventArgs
    {
        public PreOpenFormEventArgs(Context ctx, DynamicFormOpenParameter openParameter) { Context = ctx; OpenParameter = openParameter; }
        public Context Context { get; private set; }
        public DynamicFormOpenParameter OpenParameter { get; private set; }
        public string CancelMessage { get; set; }
    }

    public class InitializeEventArgs : EventArgs
    {
        public InitializeEventArgs(DynamicFormOpenParameter paramter) { Paramter = paramter; }
        public DynamicFormOpenParameter Paramter { get; private set; }
    }

    public class DataChangedEventArgs : EventArgs
    {
        public DataChangedEventArgs(Field field, object newValue, object oldValue, int row) { Field = field; NewValue = newValue; OldValue = oldValue; Row = row; }
        public Field Field { get; private set; }
        public object NewValue { get; private set; }
        public object OldValue { get; private set; }
        public int Row { get; private set; }
        public string Key => Field.Key;
    }

    public class BeforeUpdateValueEventArgs : CancelEventArgs
    {
        public BeforeUpdateValueEventArgs(string key, object value, int row) { Key = key; Value = value; Row = row; }
        public string Key { get; private set; }
        public object Value { get; set; }
        public int Row { get; private set; }
    }

    public class ListFilterParameter
    {
        public string Filter { get; set; } = string.Empty;
        public string OrderBy { get; set; }
    }

    public class BeforeF7SelectEventArgs : CancelEventArgs
    {
        public BeforeF7SelectEventArgs(BaseDataField field, int row) { BaseDataField = field; FieldKey = field.Key; Row = row; }
        public BeforeF7SelectEventArgs(string fieldKey, int row) { FieldKey = fieldKey; Row = row; }
        public BaseDataField BaseDataField { get; private set; }
        public string FieldKey { get; private set; }
        public bool EnableUICache { get; set; } = true;
        public int Row { get; private set; }
        public ListFilterParameter ListFilterParameter { get; } = new ListFilterParameter();
        public ListShowParameter DynamicFormShowParameter { get; set; } = new ListShowParameter();
        public bool IsShowUsed { get; set; } = true;
        public bool IsShowApproved { get; set; } = true;
    }

    public class BeforeSetItemValueByNumberArgs : CancelEventArgs
    {
        public BeforeSetItemValueByNumberArgs(BaseDataField field, string number, int row) { BaseDataField = field; Number = number; Row = row; }
        public BaseDataField BaseDataField { get; private set; }
        public string BaseDataFieldKey => BaseDataField.Key;
        public string Number { get; private set; }
        public int Row { get; private set; }
        public string Filter { get; set; } = string.Empty;
        public bool IsShowApproved { get; set; } = true;
        public bool IsShowUsed { get; set; } = true;
    }

    public class BarItemClickEventArgs : CancelEventArgs
    {
        public BarItemClickEventArgs(string key, string parentKey = null) { BarItemKey = key; ParentKey = parentKey; }
        public string BarItemKey { get; private set; }
        public string ParentKey { get; private set; }
    }

    public class AfterBarItemClickEventArgs : EventArgs
    {
        public AfterBarItemClickEventArgs(string key, string parentKey = null) { BarItemKey = key; ParentKey = parentKey; }
        public string BarItemKey { get; private set; }
        public string ParentKey { get; private set; }
    }

    public class ButtonClickEventArgs : CancelEventArgs
    {
        public ButtonClickEventArgs(string key) { Key = key; }
        public string Key { get; private set; }
    }

    public class AfterButtonClickEventArgs : EventArgs
    {
        public AfterButtonClickEventArgs(string key) { Key = key; }
        public string Key { get; private set; }
    }

    public class BeforeDoOperationEventArgs : CancelEventArgs
    {
        public BeforeDoOperationEventArgs(FormOperation operation) { Operation = new FormOperationInfo(operation); }
        public FormOperationInfo Operation { get; private set; }
    }

    public class AfterDoOperationEventArgs : EventArgs
    {
        public AfterDoOperationEventArgs(FormOperation operation, OperationResult result) { Operation = new FormOperationInfo(operation); OperationResult = result; }
        public FormOperationInfo Operation { get; private set; }
        public OperationResult OperationResult { get; private set; }
    }

    public class CreateNewEntryEventArgs : EventArgs
    {
        public CreateNewEntryEventArgs(Entity entity, int row) { Entity = entity; Row = row; }
        public Entity Entity { get; private set; }
        public int Row { get; private set; }
    }

    public class BeforeDeleteRowEventArgs : CancelEventArgs
    {
        public BeforeDeleteRowEventArgs(string entityKey, int row) { EntityKey = entityKey; Row = row; }
        public string EntityKey { get; private set; }
        public int Row { get; private set; }
    }

    public class AfterDeleteRowEventArgs : EventArgs
    {
        public AfterDeleteRowEventArgs(string entityKey, int row) { EntityKey = entityKey; Row = row; }
        public string EntityKey { get; private set; }
        public int Row { get; private set; }
    }

    public class AfterCopyRowEventArgs : EventArgs
    {
        public AfterCopyRowEventArgs(string entityKey, int row, int newRow) { EntityKey = entityKey; Row = row; NewRow = newRow; }
        public string EntityKey { get; private set; }
        public int Row { get; private set; }
        public int NewRow { get; private set; }
    }

    public class QueryProgressValueEventArgs : EventArgs
    {
        public int Value { get; set; }
        public string Caption { get; set; }
    }

    public class ShowConvertOpFormEventArgs : EventArgs
    {
        public ShowConvertOpFormEventArgs(FormOperationEnum operation, List<ConvertBillElement> bills) { ConvertOperation = operation; Bills = bills; BillList = bills; }
        public FormOperationEnum ConvertOperation { get; private set; }
        public List<ConvertBillElement> Bills { get; set; }
        public List<ConvertBillElement> BillList { get; private set; }
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn.Args
{
    public class BeforeSaveEventArgs : Kingdee.BOS.Core.DynamicForm.PlugIn.Args.CancelEventArgs { }

    public class CopyDataEventArgs : EventArgs
    {
        public CopyDataEventArgs(DynamicObject src) { SrcDataObject = src; }
        public DynamicObject SrcDataObject { get; private set; }
    }
}

namespace Kingdee.BOS.Core.List.PlugIn.Args
{
    public class FilterArgs : EventArgs
    {
        public string FilterString { get; set; } = string.Empty;
        public string SortString { get; set; }
    }
}

namespace Kingdee.BOS.Core.CommonFilter.PlugIn.Args
{
    public class OnParseSettingEventArgs : EventArgs { }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    public class ConvertBillElement
    {
        public string FormID { get; set; }
        public string ConvertBillId { get; set; }
        public LocaleValue Name { get; set; }
    }
}
