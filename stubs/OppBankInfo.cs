// Stand-in for the cashier's counterpart bank picker CN_OPPBANKINFO (its plug-in, Kingdee.K3.FIN.CN.Business.PlugIn):
// it lists the bank rows of the unit its UNITID/UNITTYPE name and, on OK, returns the selected row to the parent.
using System;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.K3.FIN.CN.Business.PlugIn
{
    public class OppBankInfoEdit : AbstractDynamicFormPlugIn
    {
        /// <summary>The rows of the unit's bank entry (its entry named *BANK*), one per bank row.</summary>
        public override void AfterCreateNewData(EventArgs e)
        {
            Model.DeleteEntryData("FEntity");
            var unitInfo = FormMetadata.Read(Convert.ToString(View.OpenParameter.GetCustomParameter("UNITTYPE")))?.BusinessInfo;
            var bankEntity = unitInfo?.Entrys.Skip(1).FirstOrDefault(x => x.Key.IndexOf("BANK", StringComparison.OrdinalIgnoreCase) >= 0);
            if (bankEntity == null) return;
            var unit = BusinessDataServiceHelper.LoadSingle(Context, View.OpenParameter.GetCustomParameter("UNITID"), unitInfo.GetDynamicObjectType());
            foreach (DynamicObject bank in (DynamicObjectCollection)unit?[bankEntity.EntryName] ?? new DynamicObjectCollection())
            {
                Model.CreateNewEntryRow("FEntity");
                int row = Model.GetEntryRowCount("FEntity") - 1;
                foreach (var f in bankEntity.Fields)
                {
                    // a customer's bank row names its holder FACCOUNTNAME
                    string key = StringUtils.EqualsIgnoreCase(f.Key, "FACCOUNTNAME") ? "FBANKHOLDER" : f.Key;
                    if (View.BusinessInfo.GetField(key) != null) Model.SetValue(key, bank[f.PropertyName] is DynamicObject d ? d["Id"] : bank[f.PropertyName], row);
                }
            }
            Model.SetEntryCurrentRowIndex("FEntity", 0);
        }

        /// <summary>OK: the selected (current) row's values, by field key, go back to the parent and the form closes.</summary>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            if (!StringUtils.EqualsIgnoreCase(e.Key, "FBTNOK")) return;
            var entity = View.BusinessInfo.GetEntity("FEntity");
            var row = Model.GetEntityDataObject(entity, Model.GetEntryCurrentRowIndex("FEntity"));
            if (row == null) return;
            // every field, an empty text as "": the ids FBankTypeRec and FBankDetail are integer fields, empty as 0
            View.ReturnToParentWindow(entity.Fields.ToDictionary(f => f.Key, f => Convert.ToString(row[f.PropertyName])));
            View.Close();
        }
    }
}
