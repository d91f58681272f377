using Kingdee.BOS;
using Kingdee.BOS.BusinessEntity.Organizations;
using Kingdee.BOS.Business.Bill.PlugIn;
using Kingdee.BOS.Collections.Generic;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.BasedataController.Args;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.FIN.Core;
using Kingdee.K3.FIN.ServiceHelper;
using Kingdee.K3.FIN.SC.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.FIN.SC.Business.PlugIn.FundsTransfer
{
	[System.ComponentModel.Description("资金调拨单特殊处理维护插件")]
	public partial class FundsTransferOrgEdit : TemplateBillEdit
	{
		private OrgField mainOrgField;

		private bool bPlugLockMainOrgField;

		private long curOrgId;

		private object preBillTypeId;

		private bool canUseCancelLot;

		private DynamicObjectType bizRelationMetadata;

		public override void OnInitialize(InitializeEventArgs e)
		{
			base.OnInitialize(e);
			this.mainOrgField = this.View.BusinessInfo.MainOrgField;
			this.lstOrgFields = (from p in this.View.BillBusinessInfo.GetFieldList().Where((Field p) => p is OrgField)
			                     select p as OrgField).ToList<OrgField>();
			this.canUseCancelLot = this.GetLotCancelUseSetting();
		}

		public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
		{
			if (e.Operation.FormOperation.OperationId == FormOperation.Operation_New)
			{
				this.curOrgId = 0;
			}
			base.BeforeDoOperation(e);
		}

		public override void DataChanged(DataChangedEventArgs e)
		{
			base.DataChanged(e);
			string key = e.Field.Key;
			if (key != null)
			{
				if (!(key == "FBillTypeID"))
				{
					if (!(key == "FSettleTypeID"))
					{
						return;
					}
				}
				else
				{
					this.preBillTypeId = e.OldValue;
					long fundsOrgId = base.View.Model.GetBaseDataID("FFundsOrgID", 0);
					if (fundsOrgId > 0L)
					{
						List<SelectorItemInfo> selectItems = new List<SelectorItemInfo>();
						selectItems.Add(new SelectorItemInfo("FOrgFunctions"));
						OQLFilter filter = new OQLFilter();
						OQLFilterHeadEntityItem filterItem = new OQLFilterHeadEntityItem
						{
							FilterString = string.Format(" FOrgID={0}", base.View.Model.GetBaseDataID("FFundsOrgID", 0))
						};
						filter.Add(filterItem);
						DynamicObject[] orgs = BusinessDataServiceHelper.Load(this.View.Context, "ORG_Organizations", selectItems, filter);
						string fundsOrgFunctions = this.GetFundsOrgFuncByBillType(Convert.ToString(e.NewValue));
						if (orgs.Count<DynamicObject>() > 0 && !this.CheckContainsOrgFunsinfo(fundsOrgFunctions, orgs[0].GetValue<string>("OrgFunctions")))
						{
							fundsOrgId = 0;
						}
					}
					base.View.Model.SetValue("FFundsOrgID", fundsOrgId, 0);
					base.View.Model.SetValue("FBankActID", null);
					base.View.Model.SetValue("FPayOrgID", null);
					base.View.Model.SetValue("FBankID", null);
					base.View.Model.SetValue("FINNERACCOUNTID", null);
					base.View.Model.SetValue("FCASHACTID", null);
					base.View.Model.SetValue("FSettleTypeID", null);
					this.View.UpdateView("FSettleTypeID");
					base.View.Model.DeleteEntryData("FFUNDSTRANSFENTRY");
					return;
				}
				base.View.Model.SetValue("FBankActID", null);
				base.View.Model.SetValue("FBankID", null);
				base.View.Model.SetValue("FINNERACCOUNTID", null);
				base.View.Model.SetValue("FCASHACTID", null);
				base.View.Model.SetValue("FEntryBankID", null);
				base.View.Model.SetValue("FENTRYBANKActID", null);
				base.View.Model.SetValue("FENTRYCASHActID", null);
				base.View.Model.SetValue("FOPPOSITEINNERACCTID", null);
				for (int i = 0; i < base.View.Model.GetEntryRowCount("FFUNDSTRANSFENTRY"); i++)
				{
					base.View.Model.SetValue("FRECBILLID", null, i);
					base.View.Model.SetValue("FPAYBILLID", null, i);
					base.View.Model.SetValue("FPARAMOUNTFOR", null, i);
				}
			}
		}

		public override void AfterCreateNewData(EventArgs e)
		{
			base.AfterCreateNewData(e);
			HashSet<string> hasSetOrgFieldRow = new HashSet<string>();
			this.canUseCancelLot = this.GetLotCancelUseSetting();
			if (this.mainOrgField != null)
			{
				long orgId = this.curOrgId;
				DynamicObject mainOrg = base.View.Model.GetValue(this.mainOrgField.Key) as DynamicObject;
				if (mainOrg != null)
				{
					orgId = Convert.ToInt64(mainOrg["Id"]);
					this.SetBizRelOrgValue(this.mainOrgField, orgId, hasSetOrgFieldRow, 0, true, false);
				}
				else
				{
					this.GetMainOrg(ref orgId);
					this.SetOrgValue(this.mainOrgField, orgId, hasSetOrgFieldRow, 0, true, true);
					base.View.Model.DataChanged = false;
				}
			}
			this.CheckAllOrgFieldValue();
			if (this.bPlugLockMainOrgField)
			{
				this.View.GetFieldEditor(this.mainOrgField.Key, 0).Enabled = true;
				this.bPlugLockMainOrgField = false;
			}
		}

		private void GetMainOrg(ref long orgId)
		{
			if (orgId != 0 || !this.bTrigChange)
			{
				return;
			}
			string fundsOrgFunctions = this.GetFundsOrgFuncByBillType(Convert.ToString(base.View.Model.DataObject["FBillTypeID_Id"]));
			if (this.CheckContainsOrgFunsinfo(fundsOrgFunctions, string.Join<long>(",", base.Context.CurrentOrganizationInfo.FunctionIds)))
			{
				orgId = Convert.ToInt64(base.Context.CurrentOrganizationInfo.ID);
			}
		}

		protected virtual string GetFundsOrgFuncByBillType(string billType)
		{
			string result = null;
			switch (billType)
			{
				case "552b125d0c0fe0":
					result = "111";
					break;
				case "546d4a78d26794":
				case "552b12170c0fac":
					result = "110";
					break;
			}
			return result;
		}

		protected virtual string GetPayOrgFuncByBillType(string billType)
		{
			string result = null;
			switch (billType)
			{
				case "552b125d0c0fe0":
				case "546d4a78d26794":
					result = "110";
					break;
				case "552b12170c0fac":
					result = "107";
					break;
			}
			return result;
		}

		protected virtual string GetReceiveOrgFuncByBillType(string billType)
		{
			string result = null;
			switch (billType)
			{
				case "552b125d0c0fe0":
				case "546d4a78d26794":
					result = "110";
					break;
				case "552b12170c0fac":
					result = "107";
					break;
			}
			return result;
		}

		public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
		{
			if (e.Row <= 0)
			{
				return;
			}
			long receiveOrgId = base.View.Model.GetBaseDataID("FReceiveOrgId", 0);
			long oppositeInnerAcctId = 0;
			if (receiveOrgId > 0L)
			{
				base.View.Model.BeginIniti();
				base.View.Model.SetValue("FReceiveOrgId", receiveOrgId, e.Row);
				if (oppositeInnerAcctId == 0L)
				{
					long fundsOrgId = base.View.Model.GetBaseDataID("FFundsOrgID", 0);
					long innerAccountId = base.View.Model.GetBaseDataID("FINNERACCOUNTID", 0);
					QueryBuilderParemeter innerAccountQuery = new QueryBuilderParemeter
					{
						FormId = "CN_INNERACCOUNT",
						SelectItems = SelectorItemInfo.CreateItems("FID"),
						FilterClauseWihtKey = string.Format(" FORGSETGROUP={0} and FCreateOrgId={1} and FMAPPINGORGID = {2}  and FUseOrgId = {2} AND FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' AND FISDEFAULTINNERACCT='1' AND FID!={3} ", new object[]
						{
							2,
							fundsOrgId,
							receiveOrgId,
							innerAccountId
						})
					};
					DynamicObjectCollection innerAccounts = QueryServiceHelper.GetDynamicObjectCollection(base.Context, innerAccountQuery, null);
					if (innerAccounts != null && innerAccounts.Count > 0)
					{
						oppositeInnerAcctId = Convert.ToInt64(innerAccounts[0]["FID"]);
					}
				}
				base.View.Model.SetValue("FOPPOSITEINNERACCTID", oppositeInnerAcctId, e.Row);
				this.View.UpdateView("FOPPOSITEINNERACCTID", e.Row);
				this.View.UpdateView("FOPPOSITEINNERACCTNAME", e.Row);
				base.View.Model.EndIniti();
				return;
			}
		}

		public override void AfterCopyData(CopyDataEventArgs e)
		{
			base.AfterCopyData(e);
			BillTypeField billTypeField = this.View.BillBusinessInfo.GetFieldList().Where((Field p) => p is BillTypeField).FirstOrDefault<Field>() as BillTypeField;
			if (billTypeField == null)
			{
				return;
			}
			DynamicObject srcBillType = billTypeField.GetFieldValue(e.SrcDataObject) as DynamicObject;
			if (srcBillType == null)
			{
				return;
			}
			DynamicObject billType = billTypeField.BillTypeInfo.FirstOrDefault((DynamicObject p) => p["Id"].ToString().Equals(srcBillType["Id"].ToString()));
			if (!billTypeField.BillTypeIsNormal(billType))
			{
				this.View.ShowWarnningMessage(string.Format(ResManager.LoadKDString("单据类型“{0}”已被反审核或失效!", "0031140000020825", SubSystemType.BOS, new object[0]), billType["Name"]), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
			}
		}

		public override void AfterBindData(EventArgs e)
		{
			if (base.View.OpenParameter.CreateFrom == CreateFrom.Draw && this.mainOrgField != null)
			{
				DynamicObject mainOrg = base.View.Model.GetValue(this.mainOrgField.Key) as DynamicObject;
				if (mainOrg != null)
				{
					long orgId = Convert.ToInt64(mainOrg["Id"]);
					HashSet<string> hasSetOrgFieldRow = new HashSet<string>();
					this.SetBizRelOrgValue(this.mainOrgField, orgId, hasSetOrgFieldRow, 0, false, false);
				}
			}
			if (base.View.OpenParameter.CreateFrom == CreateFrom.Copy && this.mainOrgField != null)
			{
				DynamicObject mainOrg = base.View.Model.GetValue(this.mainOrgField.Key) as DynamicObject;
				if (mainOrg != null)
				{
					long mainOrgId = Convert.ToInt64(mainOrg["Id"]);
					DynamicObject[] createOrgs = OrganizationServiceHelper.GetCreateOrg(base.Context, this.Model.BillBusinessInfo.GetForm().Id, "fce8b1aca2144beeb3c6655eaf78bc34");
					if (createOrgs.Where((DynamicObject org) => Convert.ToInt64(org["Id"]) == mainOrgId).Count<DynamicObject>() <= 0)
					{
						string formName = (string)this.View.BillBusinessInfo.GetForm().Name;
						this.ShowCopyErrMessage(mainOrg, formName);
					}
				}
			}
			if (!base.Context.IsMultiOrg)
			{
				List<BaseDataField> orgFields = (
				                      		from p in this.Model.BillBusinessInfo.GetFieldList()
				                      		where p is OrgField || this.IsOrgBaseDataField(p)
				                      		select p as BaseDataField).ToList<BaseDataField>();
				foreach (BaseDataField baseDataField in orgFields)
				{
					FieldEditor fieldEditor = (FieldEditor)this.View.GetControl(baseDataField.Key);
					this.SetUseOrgRefValue(baseDataField);
					fieldEditor.Enabled = false;
				}
			}
		}

		private void ShowCopyErrMessage(DynamicObject mainOrgObj, string Name)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine(string.Format(ResManager.LoadKDString("您不能复制【{1}】，可能原因如下：", "0031140000020826", SubSystemType.BOS, new object[0]), mainOrgObj["Name"], Name));
			stringBuilder.AppendLine(string.Format(ResManager.LoadKDString("1.　您在【{0}】下无【{1}】的{2}权；", "0031140000020827", SubSystemType.BOS, new object[0]), mainOrgObj["Name"], Name, ResManager.LoadKDString("创建", "0031140000020828", SubSystemType.BOS, new object[0])));
			stringBuilder.AppendLine(string.Format(ResManager.LoadKDString("2.　【{0}】无【{1}】主组织所需的组织职能。", "0031140000020829", SubSystemType.BOS, new object[0]), mainOrgObj["Name"], Name));
			this.View.ShowWarnningMessage(stringBuilder.ToString(), ResManager.LoadKDString("不允许复制", "0031140000020830", SubSystemType.BOS, new object[0]), MessageBoxOptions.OK, delegate(MessageBoxResult msgResult)
			{
				this.View.Close();
			}, MessageBoxType.Advise);
		}

		private bool IsOrgBaseDataField(Field field)
		{
			return field is BaseDataField && (field as BaseDataField).LookUpObject != null && ((field as BaseDataField).LookUpObject.FormId.EqualsIgnoreCase("ORG_Organizations") || (field as BaseDataField).LookUpObject.FormId.EqualsIgnoreCase("ORG_OrganizationsForSelect"));
		}

		public void SetUseOrgRefValue(BaseDataField org)
		{
			if (!org.OrgFieldKey.IsNullOrEmptyOrWhiteSpace() && this.Model.GetValue(org.OrgFieldKey).IsNullOrEmptyOrWhiteSpace())
			{
				this.SetUseOrgRefValue(this.View.Model.BillBusinessInfo.GetField(org.OrgFieldKey) as BaseDataField);
			}
			if (org is MulBaseDataField)
			{
				this.Model.SetValue(org.Key, new object[]
				{
					base.Context.CurrentOrganizationInfo.ID
				});
				return;
			}
			this.Model.SetValue(org.Key, base.Context.CurrentOrganizationInfo.ID);
		}

		public override void OnLoad(EventArgs e)
		{
			if (this.View.OpenParameter.GetCustomParameter("ShowConfirmDialogWhenChangeOrg") != null)
			{
				this.showConfirmDialogWhenChangeOrg = Convert.ToBoolean(this.View.OpenParameter.GetCustomParameter("ShowConfirmDialogWhenChangeOrg"));
			}
		}

		public override void AfterLoadData(EventArgs e)
		{
			base.AfterLoadData(e);
			if (this.mainOrgField != null)
			{
				FieldEditor fieldEditor = this.View.GetFieldEditor(this.mainOrgField.Key, 0);
				if (fieldEditor != null)
				{
					fieldEditor.Enabled = false;
					this.bPlugLockMainOrgField = true;
				}
			}
		}

		private static long GetBaseId(object value)
		{
			DynamicObject dataObject = value as DynamicObject;
			object pkValue;
			if (dataObject != null)
			{
				pkValue = OrmUtils.GetPrimaryKeyValue(dataObject, false);
			}
			else
			{
				pkValue = value;
			}
			if (pkValue == null)
			{
				return 0;
			}
			return Convert.ToInt64(pkValue);
		}

		public override void BeforeUpdateValue(BeforeUpdateValueEventArgs e)
		{
			base.BeforeUpdateValue(e);
			if (e.Cancel)
			{
				return;
			}
			OrgField orgField = this.Model.BillBusinessInfo.GetField(e.Key) as OrgField;
			if (orgField != null)
			{
				if (!this.bTrigChange)
				{
					return;
				}
				long oldOrgId = FundsTransferOrgEdit.GetBaseId(this.Model.GetValue(e.Key, e.Row));
				long newOrgId = FundsTransferOrgEdit.GetBaseId(e.Value);
				if (oldOrgId == newOrgId)
				{
					return;
				}
				e.Cancel = true;
				HashSet<string> hasSetOrgFieldRow = new HashSet<string>();
				object importParameter = this.View.OpenParameter.GetCustomParameter("IsImport");
				if (importParameter != null && importParameter.ToString().EqualsIgnoreCase("TRUE"))
				{
					this.bTrigChange = false;
					this.View.Model.SetValue(orgField.Key, newOrgId, e.Row);
					this.SetBizRelOrgValue(orgField, newOrgId, hasSetOrgFieldRow, e.Row, false, true);
					this.bTrigChange = true;
					return;
				}
				if (orgField.IsMainOrg == 1 && this.showConfirmDialogWhenChangeOrg && base.Context.ServiceType == WebType.Normal)
				{
					this.View.ShowMessage(ResManager.LoadKDString("主业务组织已改变，系统将创建新单，是否继续？", "0031140000020831", SubSystemType.BOS, new object[0]), MessageBoxOptions.YesNo, delegate(MessageBoxResult result)
					{
						if (result == MessageBoxResult.Yes)
						{
							this.bTrigChange = false;
							this.curOrgId = newOrgId;
							this.ClearBill();
							this.View.UpdateView();
							this.bTrigChange = true;
							this.preBillTypeId = null;
							return;
						}
						if (result == MessageBoxResult.No)
						{
							try
							{
								if (this.preBillTypeId != null)
								{
									this.View.Model.BeginIniti();
									this.View.Model.SetValue("FBillTypeID", this.preBillTypeId);
									this.View.Model.EndIniti();
								}
								DynamicObject currentOrg = this.Model.DataObject[orgField.PropertyName] as DynamicObject;
								if (currentOrg != null)
								{
									List<string> controlValue = new List<string>();
									controlValue.Add(currentOrg["Name"].ToString());
									controlValue.Add(currentOrg["Id"].ToString());
									this.View.GetControl(orgField.Key).SetCustomPropertyValue("Value", controlValue);
									this.View.UpdateView();
								}
							}
							catch (Exception ex)
							{
								Logger.Error("Multi-Org", ex.ToString(), ex);
							}
						}
					}, "", MessageBoxType.Notice);
					return;
				}
				this.bTrigChange = false;
				this.View.Model.SetValue(orgField.Key, newOrgId, e.Row);
				this.SetBizRelOrgValue(orgField, newOrgId, hasSetOrgFieldRow, e.Row, false, true);
				this.bTrigChange = true;
			}
		}

		public override void BeforeF7Select(BeforeF7SelectEventArgs e)
		{
			base.BeforeF7Select(e);
			if (e.BaseDataField is LotField)
			{
				string statusFilter = " (FLotStatus = '1' AND FBizType = '1' ";
				if (!this.canUseCancelLot)
				{
					statusFilter += " AND FCancelStatus = 'A' ";
				}
				statusFilter += ")";
				string lotCommonFilter = this.GetLotCommonFilter(e.BaseDataField as LotField, false, e.Row);
				if (string.IsNullOrWhiteSpace(lotCommonFilter))
				{
					this.View.ShowMessage(ResManager.LoadKDString("请先录入批号对应的库存组织和物料！", "0031140000020832", SubSystemType.BOS, new object[0]), MessageBoxType.Notice);
					e.Cancel = true;
					return;
				}
				lotCommonFilter = StringUtils.JoinFilterString(lotCommonFilter, statusFilter, "AND");
				e.ListFilterParameter.Filter = StringUtils.JoinFilterString(lotCommonFilter, e.ListFilterParameter.Filter, "AND");
			}
		}

		public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
		{
			base.BeforeSetItemValueByNumber(e);
			if (e.BaseDataField is LotField)
			{
				string lotCommonFilter = this.GetLotCommonFilter(e.BaseDataField as LotField, true, e.Row);
				e.Filter = StringUtils.JoinFilterString(lotCommonFilter, e.Filter, "AND");
			}
		}

		protected string GetLotCommonFilter(LotField lotField, bool useNStatusLot, int index = -1)
		{
			int num = index;
			if (num == -1)
			{
				num = this.View.Model.GetEntryCurrentRowIndex(lotField.EntityKey);
			}
			long num2 = 0;
			DynamicObject dynamicObject = this.View.Model.GetValue(lotField.OrgFieldKey, num) as DynamicObject;
			if (dynamicObject != null && Convert.ToInt64(dynamicObject["Id"]) > 0L)
			{
				num2 = Convert.ToInt64(dynamicObject["Id"]);
			}
			long num3 = 0;
			dynamicObject = (this.View.Model.GetValue(lotField.ControlFieldKey, num) as DynamicObject);
			if (dynamicObject != null && Convert.ToInt64(dynamicObject["Id"]) > 0L)
			{
				num3 = Convert.ToInt64(dynamicObject[FormConst.MASTER_ID]);
			}
			if (num2 < 1L || num3 < 1L)
			{
				return "";
			}
			string text = " ( ";
			text += string.Format(" FUseOrgId = {0} AND FMaterialId = {1} ", num2, num3);
			return text + ") ";
		}

		private bool IsIssueBaseData(string pkIDs)
		{
			return OrganizationServiceHelper.IsIssueData(base.Context, this.View.BillBusinessInfo, pkIDs, new List<long>
			{
				base.Context.CurrentOrganizationInfo.ID
			});
		}

		private bool SetOrgValue(OrgField orgField, long orgId, HashSet<string> hasSetOrgFieldRow, int row = 0, bool IgnoreDataChangeEvent = true, bool forceCover = true)
		{
			if (orgField == null || orgField.LookUpObject == null)
			{
				return false;
			}
			if (orgId == 0L)
			{
				this.SetOrg(orgField, orgId, row, IgnoreDataChangeEvent, 0L, forceCover, hasSetOrgFieldRow);
				return true;
			}
			if (!forceCover && this.CheckOrgFieldValue(orgField, row))
			{
				this.SetBizRelOrgValue(orgField, orgId, hasSetOrgFieldRow, row, IgnoreDataChangeEvent, forceCover);
				return true;
			}
			DynamicObject[] array = this.ReadAgreeWithOrgFieldInfo(orgField, row);
			if (array.LongLength > 0L)
			{
				Dictionary<long, DynamicObject> source = array.ToDictionary((DynamicObject obj) => Convert.ToInt64(obj["Id"]));
				DynamicObject dynamicObject = null;
				source.TryGetValue(orgId, out dynamicObject);
				this.SetOrg(orgField, orgId, row, IgnoreDataChangeEvent, (dynamicObject != null) ? orgId : 0L, forceCover, hasSetOrgFieldRow);
				return dynamicObject != null;
			}
			this.SetOrg(orgField, orgId, row, IgnoreDataChangeEvent, 0L, forceCover, hasSetOrgFieldRow);
			return true;
		}

		private void SetOrg(OrgField orgField, long orgId, int row, bool IgnoreDataChangeEvent, long ret, bool forceCover, HashSet<string> hasSetOrgFieldRow)
		{
			if (hasSetOrgFieldRow != null && hasSetOrgFieldRow.Contains(orgField.Key))
			{
				Logger.Info("Multi-Org", (string)orgField.Name + "[" + orgField.Key + "] row " + row + " had update,not need to continue update this value!");
				return;
			}
			if (IgnoreDataChangeEvent)
			{
				this.Model.BeginIniti();
			}
			this.View.Model.SetValue(orgField.Key, ret, row);
			if (IgnoreDataChangeEvent)
			{
				this.Model.EndIniti();
			}
			if (hasSetOrgFieldRow == null)
			{
				hasSetOrgFieldRow = new HashSet<string>();
			}
			hasSetOrgFieldRow.Add(orgField.Key);
			this.SetBizRelOrgValue(orgField, orgId, hasSetOrgFieldRow, row, IgnoreDataChangeEvent, forceCover);
		}

		private OrgBizRelation[] GetOrgBizRelation(long orgId, string orgBizRelWay)
		{
			OrgBizRelation[] array = null;
			this.dctOrgBizRelation.TryGetValue(string.Format("{0}-{1}", orgId, orgBizRelWay), out array);
			if (array != null)
			{
				return array;
			}
			this.CreateBizRelationMetadata();
			string text;
			if (orgBizRelWay == "2")
			{
				text = "select FBIZRELATIONID from t_org_bizrelationEntry where FRelationOrgID=@FOrgID";
			}
			else
			{
				text = "select FBIZRELATIONID from t_org_bizrelationEntry where FOrgID=@FOrgID";
			}
			DynamicObjectCollection dynamicObjectCollection = DBServiceHelper.ExecuteDynamicObject(base.Context, text, null, null, CommandType.Text, new SqlParam[]
			{
				new SqlParam("@FOrgID", KDDbType.Int64, orgId)
			});
			IEnumerable<object> dataSource = from p in dynamicObjectCollection
			                                 select p["FBIZRELATIONID"];
			DynamicObject[] dynamicObjects = BusinessDataServiceHelper.LoadFromCache(((IDynamicFormView)this.View).Context, dataSource.ToArray<object>(), this.bizRelationMetadata);
			array = new OrgBizRelation[dynamicObjects.Length];
			for (int i = 0; i < dynamicObjects.Length; i++)
			{
				array[i] = new OrgBizRelation(dynamicObjects[i]);
			}
			this.dctOrgBizRelation.Add(string.Format("{0}-{1}", orgId, orgBizRelWay), array);
			return array;
		}

		private void CreateBizRelationMetadata()
		{
			if (this.bizRelationMetadata == null)
			{
				this.bizRelationMetadata = FormMetaDataCache.GetCachedFormMetaData(base.Context, "ORG_BizRelation").BusinessInfo.GetDynamicObjectType();
			}
		}

		private void SetBizRelOrgValue(OrgField srcOrgField, long orgId, HashSet<string> hasSetOrgFieldRow, int row = 0, bool IgnoreDataChangeEvent = true, bool forceCover = true)
		{
			foreach (OrgField orgField in this.lstOrgFields)
			{
				if (!(orgField.Key == srcOrgField.Key))
				{
					if (!StringUtils.IsEmpty(orgField.OrgBizRel))
					{
						OrgBizRelation[] orgBizRelation = this.GetOrgBizRelation(orgId, orgField.OrgBizRelWay);
						if (this.IsChildOrgField(srcOrgField, orgField))
						{
							if (srcOrgField.EntityKey == orgField.EntityKey)
							{
								this.SetDestOrgValue(orgField, orgId, orgBizRelation, hasSetOrgFieldRow, row, IgnoreDataChangeEvent, forceCover);
							}
							else
							{
								List<string> entityParentList = this.GetEntityParentList(base.View.BillBusinessInfo, orgField.Entity);
								if (entityParentList.Count == 0)
								{
									this.SetDestOrgValue(orgField, orgId, orgBizRelation, hasSetOrgFieldRow, 0, IgnoreDataChangeEvent, forceCover);
								}
								else
								{
									string entityKey = srcOrgField.EntityKey;
									if (entityParentList.FirstOrDefault((string item) => item.EqualsIgnoreCase(entityKey)) != null || srcOrgField.Entity is SubHeadEntity)
									{
										List<string> list = new List<string>();
										string text = srcOrgField.EntityKey;
										if (srcOrgField.Entity is SubHeadEntity)
										{
											text = entityParentList[0];
										}
										bool flag = false;
										foreach (string text2 in entityParentList)
										{
											if (flag)
											{
												list.Add(text2);
											}
											if (text2.EqualsIgnoreCase(text))
											{
												flag = true;
											}
										}
										list.Add(orgField.EntityKey);
										List<EntityRowInfo> list2 = new List<EntityRowInfo>();
										foreach (string text3 in list)
										{
											EntityRowInfo item2 = new EntityRowInfo(text3, this.Model.GetEntryCurrentRowIndex(text3), this.Model.GetEntryRowCount(text3));
											list2.Add(item2);
										}
										this.LoopSetDestOrgValue(list, 0, orgField, orgId, orgBizRelation, hasSetOrgFieldRow, IgnoreDataChangeEvent, forceCover);
										foreach (EntityRowInfo entityRowInfo in list2)
										{
											this.Model.SetEntryCurrentRowIndex(entityRowInfo.EntityKey, entityRowInfo.RowIndex);
										}
									}
								}
							}
						}
					}
				}
			}
		}

		private bool IsChildOrgField(OrgField srcOrgField, OrgField destOrgField)
		{
			bool flag = false;
			flag = (this.mainOrgField != null && srcOrgField.Key == this.mainOrgField.Key && string.IsNullOrWhiteSpace(destOrgField.OrgBizRelField));
			return flag || srcOrgField.Key == destOrgField.OrgBizRelField;
		}

		private void LoopSetDestOrgValue(List<string> entityKeies, int loopIndex, OrgField destOrgField, long orgId, OrgBizRelation[] orgBizs, HashSet<string> hasSetOrgFieldRow = null, bool IgnoreDataChangeEvent = true, bool forceCover = true)
		{
			string text = entityKeies[loopIndex];
			int entryRowCount = this.Model.GetEntryRowCount(text);
			for (int i = 0; i < entryRowCount; i++)
			{
				this.Model.SetEntryCurrentRowIndex(text, i);
				if (loopIndex == entityKeies.Count - 1)
				{
					HashSet<string> hashSet = new HashSet<string>();
					foreach (string item in hasSetOrgFieldRow)
					{
						hashSet.Add(item);
					}
					this.SetDestOrgValue(destOrgField, orgId, orgBizs, hashSet, i, IgnoreDataChangeEvent, forceCover);
				}
				else
				{
					this.LoopSetDestOrgValue(entityKeies, loopIndex + 1, destOrgField, orgId, orgBizs, hasSetOrgFieldRow, IgnoreDataChangeEvent, forceCover);
				}
			}
		}

		private void SetDestOrgValue(OrgField destOrgField, long orgId, OrgBizRelation[] orgBizs, HashSet<string> hasSetOrgFieldRow, int row = 0, bool IgnoreDataChangeEvent = true, bool forceCover = true)
		{
			IEnumerable<OrgBizRelationEntry> enumerable;
			if (destOrgField.OrgBizRelWay == "2")
			{
				enumerable = from p in orgBizs
				             from a in p.OrgBizRelationEntrys
				             where a.IsDefaultSOrg && p.BRTypeId == destOrgField.OrgBizRel
				             select a;
			}
			else
			{
				enumerable = from p in orgBizs
				             from a in p.OrgBizRelationEntrys
				             where a.IsDefault && p.BRTypeId == destOrgField.OrgBizRel
				             select a;
			}
			bool flag = false;
			if (enumerable != null)
			{
				OrgBizRelationEntry[] array = enumerable.ToArray<OrgBizRelationEntry>();
				if (array.Length > 0)
				{
					long relationOrgId = this.GetRelationOrgId(array, destOrgField.OrgBizRelWay, orgId);
					if (relationOrgId != 0L)
					{
						this.SetOrgValue(destOrgField, relationOrgId, hasSetOrgFieldRow, row, IgnoreDataChangeEvent, forceCover);
						DynamicObject value = (DynamicObject)this.Model.GetValue(destOrgField);
						if (value == null || value["Id"].ToString() == "0")
						{
							flag = false;
						}
						else
						{
							flag = true;
						}
					}
				}
			}
			if (!flag)
			{
				this.SetOrgValue(destOrgField, orgId, hasSetOrgFieldRow, row, IgnoreDataChangeEvent, forceCover);
			}
		}

		private long GetRelationOrgId(OrgBizRelationEntry[] orgEntry, string orgBizRelWay, long curOrg)
		{
			foreach (OrgBizRelationEntry orgBizRelationEntry in orgEntry)
			{
				if (orgBizRelWay == "2" && orgBizRelationEntry.RelationOrgId == curOrg)
				{
					return orgBizRelationEntry.OrgId;
				}
				if (orgBizRelWay != "2" && orgBizRelationEntry.OrgId == curOrg)
				{
					return orgBizRelationEntry.RelationOrgId;
				}
			}
			return 0L;
		}

		private void ClearBill()
		{
			this.View.OpenParameter.Status = OperationStatus.ADDNEW;
			IFormOperation formOperation = null;
			this.View.TryGetFormOperation(FormOperationEnum.New, ref formOperation);
			if (formOperation != null)
			{
				this.SetFormTitle(formOperation.FormOperation.OperationName);
			}
			this.View.CreateNewModelData();
		}

		private void CheckAllOrgFieldValue()
		{
			this.Model.BeginIniti();
			foreach (OrgField orgField in this.lstOrgFields)
			{
				if (!this.CheckOrgFieldValue(orgField, 0))
				{
					this.Model.SetValue(orgField.Key, null);
				}
			}
			this.Model.EndIniti();
		}

		private bool CheckOrgFieldValue(OrgField orgField, int rowid = 0)
		{
			bool result = false;
			Organization organization = null;
			DynamicObject dynamicObject = this.Model.GetValue(orgField.Key, rowid) as DynamicObject;
			if (dynamicObject != null && Convert.ToInt64(dynamicObject[0]) != 0L)
			{
				if (orgField.RefProperties.ExistsKey("FOrgFunctions"))
				{
					organization = new Organization(dynamicObject);
				}
				else
				{
					organization = this.ReadOrgInfo(Convert.ToInt64(dynamicObject[0]));
				}
				string orgFunctions = organization.OrgFunctions;
				string billType = Convert.ToString(base.View.Model.DataObject["FBillTypeID_Id"]);
				string text = null;
				switch (orgField.Key)
				{
					case "FFundsOrgID":
						text = this.GetFundsOrgFuncByBillType(billType);
						break;
					case "FPayOrgID":
						text = this.GetPayOrgFuncByBillType(billType);
						break;
					case "FReceiveOrgId":
						text = this.GetReceiveOrgFuncByBillType(billType);
						break;
				}
				result = this.CheckContainsOrgFunsinfo(text, orgFunctions);
			}
			return result;
		}

		private Organization ReadOrgInfo(long orgId)
		{
			Organization organization;
			this.dctOrganization.TryGetValue(orgId, out organization);
			if (organization != null)
			{
				return organization;
			}
			List<SelectorItemInfo> list = new List<SelectorItemInfo>();
			list.Add(new SelectorItemInfo("FOrgID"));
			list.Add(new SelectorItemInfo("FNumber"));
			list.Add(new SelectorItemInfo("FName"));
			list.Add(new SelectorItemInfo("FOrgFunctions"));
			OQLFilter param = new OQLFilter();
			OQLFilterHeadEntityItem oqlfilterHeadEntityItem = new OQLFilterHeadEntityItem();
			oqlfilterHeadEntityItem.FilterString = string.Format(" FOrgID={0}", orgId);
			param.Add(oqlfilterHeadEntityItem);
			DynamicObject[] array = BusinessDataServiceHelper.Load(((IDynamicFormView)this.View).Context, "ORG_Organizations", list, param);
			if (array.Count<DynamicObject>() > 0)
			{
				organization = new Organization(array[0]);
				this.dctOrganization.Add(orgId, organization);
			}
			return organization;
		}

		private DynamicObject[] ReadAgreeWithOrgFieldInfo(OrgField orgField, int row = 0)
		{
			DynamicObject entityDataObject = this.Model.GetEntityDataObject(orgField.Entity, row);
			QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
			queryBuilderParemeter.FormId = orgField.LookUpObject.FormId;
			queryBuilderParemeter.FilterClauseWihtKey = orgField.Controller.BuildCoreFilter(new BuildCoreFilterArgs(this.Model, orgField, entityDataObject));
			DynamicObject[] array;
			if (this.dctOrgGroup.TryGetValue(queryBuilderParemeter.FilterClauseWihtKey, out array))
			{
				return array;
			}
			DynamicObject[] array2 = BusinessDataServiceHelper.LoadFromCache(base.Context, orgField.RefFormDynamicObjectType, queryBuilderParemeter);
			this.dctOrgGroup.Add(queryBuilderParemeter.FilterClauseWihtKey, array2);
			return array2;
		}

		private List<string> GetEntityParentList(BusinessInfo info, Entity entity)
		{
			List<string> list = new List<string>();
			HeadEntity headEntity = info.Entrys.Where((Entity p) => p is HeadEntity).Select((Entity p) => p as HeadEntity).FirstOrDefault<HeadEntity>();
			if (entity is HeadEntity)
			{
				return list;
			}
			if (entity is SubHeadEntity || entity is EntryEntity)
			{
				list.Add(headEntity.Key);
			}
			else if (entity is SubEntryEntity)
			{
				Entity entity2 = (entity as SubEntryEntity).ParentEntity;
				for (;;)
				{
					list.Add(entity2.Key);
					if (entity2 is SubEntryEntity)
					{
						entity2 = (entity2 as SubEntryEntity).ParentEntity;
					}
					else
					{
						entity2 = null;
					}
					if (entity2 == null)
					{
						break;
					}
				}
				list.Add(headEntity.Key);
			}
			list.Reverse();
			return list;
		}

		protected void SetFormTitle(LocaleValue OperationTilte)
		{
			LocaleValue name = this.View.BusinessInfo.GetForm().Name;
			LocaleValue localeValue = new LocaleValue();
			localeValue.Merger(name, "", true);
			localeValue.Merger(OperationTilte, " - ", true);
			this.View.SetFormTitle(localeValue);
		}

		private bool GetLotCancelUseSetting()
		{
			string key = "BOS_BillUserParameter";
			if (!string.IsNullOrWhiteSpace(this.View.BusinessInfo.GetForm().ParameterObjectId))
			{
				key = this.View.BusinessInfo.GetForm().ParameterObjectId;
			}
			FormMetadata formMetadata = MetaDataServiceHelper.Load(base.Context, key, true) as FormMetadata;
			if (formMetadata == null)
			{
				return false;
			}
			bool result = false;
			DynamicObject dynamicObject = UserParamterServiceHelper.Load(base.Context, formMetadata.BusinessInfo, base.Context.UserId, this.View.BusinessInfo.GetForm().Id, "UserParameter");
			if (dynamicObject != null && dynamicObject.DynamicObjectType.Properties.ContainsKey("UseCancelLot") && dynamicObject["UseCancelLot"] != null && !string.IsNullOrWhiteSpace(dynamicObject["UseCancelLot"].ToString()))
			{
				result = Convert.ToBoolean(dynamicObject["UseCancelLot"]);
			}
			return result;
		}

		private List<OrgField> lstOrgFields = new List<OrgField>();

		private bool bTrigChange = true;

		private Dictionary<long, Organization> dctOrganization = new Dictionary<long, Organization>();

		private Dictionary<string, DynamicObject[]> dctOrgGroup = new Dictionary<string, DynamicObject[]>();

		private Dictionary<string, OrgBizRelation[]> dctOrgBizRelation = new Dictionary<string, OrgBizRelation[]>();

		private bool showConfirmDialogWhenChangeOrg = true;
	}
}
