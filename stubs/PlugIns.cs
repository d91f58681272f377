// Stand-in for the K3 Cloud platform's plug-in base classes (Kingdee.BOS.Core.*.PlugIn) and its licence
// check (Kingdee.BOS.VerificationHelper). Every event the platform raises is a virtual method doing nothing.
using System;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.CommonFilter.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn.Args;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractDynamicFormPlugIn
    {
        protected DynamicFormView HostView { get; private set; }

        internal void SetView(DynamicFormView view) { HostView = view; }

        public IDynamicFormView View => HostView;
        public IDataModel Model => HostView.Model;
        public Context Context => HostView.Context;

        public virtual void PreOpenForm(PreOpenFormEventArgs e) { }
        public virtual void OnInitialize(InitializeEventArgs e) { }
        public virtual void AfterCreateNewData(EventArgs e) { }
        public virtual void AfterLoadData(EventArgs e) { }
        public virtual void OnLoad(EventArgs e) { }
        public virtual void BeforeBindData(EventArgs e) { }
        public virtual void AfterBindData(EventArgs e) { }
        public virtual void AfterUpdateViewState(EventArgs e) { }
        public virtual void BeforeUpdateValue(BeforeUpdateValueEventArgs e) { }
        public virtual void DataChanged(DataChangedEventArgs e) { }
        public virtual void BeforeF7Select(BeforeF7SelectEventArgs e) { }
        public virtual void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e) { }
        public virtual void BarItemClick(BarItemClickEventArgs e) { }
        public virtual void AfterBarItemClick(AfterBarItemClickEventArgs e) { }
        public virtual void EntryBarItemClick(BarItemClickEventArgs e) { }
        public virtual void AfterEntryBarItemClick(AfterBarItemClickEventArgs e) { }
        public virtual void ButtonClick(ButtonClickEventArgs e) { }
        public virtual void AfterButtonClick(AfterButtonClickEventArgs e) { }
        public virtual void BeforeDoOperation(BeforeDoOperationEventArgs e) { }
        public virtual void AfterDoOperation(AfterDoOperationEventArgs e) { }
        public virtual void AfterCreateNewEntryRow(CreateNewEntryEventArgs e) { }
        public virtual void BeforeDeleteRow(BeforeDeleteRowEventArgs e) { }
        public virtual void AfterDeleteRow(AfterDeleteRowEventArgs e) { }
        public virtual void AfterCopyRow(AfterCopyRowEventArgs e) { }
        public virtual void AfterCopyData(CopyDataEventArgs e) { }
        public virtual void AfterSave(EventArgs e) { }
        public virtual void OnQueryProgressValue(QueryProgressValueEventArgs e) { }
        public virtual void OnShowConvertOpForm(ShowConvertOpFormEventArgs e) { }
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn
{
    public abstract class AbstractBillPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        public new IBillView View => HostView;
        public new IBillModel Model => HostView.DataModel;

        public virtual void BeforeSave(BeforeSaveEventArgs e) { }
    }
}

namespace Kingdee.BOS.Core.List.PlugIn
{
    public abstract class AbstractListPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        public new IListView View => HostView;
        public IListView ListView => HostView;

        public virtual void PrepareFilterParameter(FilterArgs e) { }
    }
}

namespace Kingdee.BOS.Core.CommonFilter.PlugIn
{
    public abstract class AbstractCommonFilterPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        public virtual void OnParseSetting(OnParseSettingEventArgs e) { }
    }
}

namespace Kingdee.BOS.VerificationHelper.Verifiers
{
    /// <summary>The platform's licence check. The stand-in holds no licence: it always refuses.</summary>
    public static class FeatureVerifier
    {
        public static void CheckFeature(Context ctx, string featureId)
        {
            throw new KDException("Licence", string.Format("当前数据中心未获得“{0}”功能的许可，不能使用该功能！", featureId));
        }
    }
}
