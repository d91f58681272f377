/*
 * Keeps the organization fields of a bill form consistent while the user edits it, and clears
 * dependent account, bank and entry values when the bill type or settlement type changes. The form
 * has a funds org, pay and receive orgs and an entry grid. When an org field changes,
 * BeforeUpdateValue cancels the platform's own update and writes the id itself with bTrigChange
 * cleared. SetBizRelOrgValue then pushes a derived org into each dependent org field, using
 * business relations cached per org and direction; SetOrgValue, SetOrg and SetDestOrgValue recurse
 * through these dependents, and hasSetOrgFieldRow stops a field from being written twice. Org
 * values are checked against function codes chosen by bill type, and lot lookups are limited to
 * the row's org and material.
 */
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
		/// <summary>
		/// The form's main org field, captured in OnInitialize; it is null when the form defines
		/// none, so most uses test it first.
		/// </summary>
		private OrgField mainOrgField;

		/// <summary>
		/// Set by AfterLoadData when it disables the main org editor; AfterCreateNewData re-enables
		/// the editor and clears the flag, so a loaded bill keeps its main org locked while a fresh
		/// bill gets it back.
		/// </summary>
		private bool bPlugLockMainOrgField;

		/// <summary>
		/// Org id for the next new bill: set to the chosen org when the user confirms a main-org
		/// change, and reset to 0 by the New operation so a plain New falls back to GetMainOrg.
		/// </summary>
		private long curOrgId;

		/// <summary>
		/// Bill type value from before the last FBillTypeID change; it is restored if the user
		/// declines the main-org-change dialog and cleared once the user accepts.
		/// </summary>
		private object preBillTypeId;

		/// <summary>
		/// When true, lot lookups also offer lots whose cancel status is not 'A'; read from the
		/// user parameter at initialization and again for each new bill.
		/// </summary>
		private bool canUseCancelLot;

		/// <summary>
		/// Built lazily by CreateBizRelationMetadata and used to load relation objects from cache.
		/// </summary>
		private DynamicObjectType bizRelationMetadata;

		public override void OnInitialize(InitializeEventArgs e)
		{
			base.OnInitialize(e);
			this.mainOrgField = this.View.BusinessInfo.MainOrgField;
			// Collects every OrgField of the bill in field-list order; both SetBizRelOrgValue and
			// CheckAllOrgFieldValue iterate this list.
			this.lstOrgFields = (from p in this.View.BillBusinessInfo.GetFieldList().Where(p => p is OrgField)
			                     select p as OrgField).ToList();
			this.canUseCancelLot = this.GetLotCancelUseSetting();
		}

		public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
		{
			// Resetting before the base operation runs means AfterCreateNewData never reuses an
			// org id left over from an earlier confirmed main-org change.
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
			// Only FBillTypeID and FSettleTypeID are handled; any other key, or a null key, leaves
			// the data untouched.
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
					// Bill type branch. The old value is kept so the main-org dialog can roll the
					// bill type back if the user declines.
					this.preBillTypeId = e.OldValue;
					long fundsOrgId = base.View.Model.GetBaseDataID("FFundsOrgID", 0);
					// The funds org survives only if its functions satisfy the requirement of the
					// new bill type. For example, if the org's function list fails the check for
					// the new type, fundsOrgId drops to 0 and the field is cleared below.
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
						if (orgs.Count() > 0 && !this.CheckContainsOrgFunsinfo(fundsOrgFunctions, orgs[0].GetValue<string>("OrgFunctions")))
						{
							fundsOrgId = 0;
						}
					}
					// The funds org is written even when it is unchanged. Heads that depend on the
					// bill type are then cleared, and all FFUNDSTRANSFENTRY rows are deleted so
					// that no row built for the old type remains.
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
				// Settlement type branch: banks and accounts are cleared on the head and the
				// entry, and the entry rows are kept but lose their per-row bill links and amount.
				base.View.Model.SetValue("FBankActID", null);
				base.View.Model.SetValue("FBankID", null);
				base.View.Model.SetValue("FINNERACCOUNTID", null);
				base.View.Model.SetValue("FCASHACTID", null);
				base.View.Model.SetValue("FEntryBankID", null);
				base.View.Model.SetValue("FENTRYBANKActID", null);
				base.View.Model.SetValue("FENTRYCASHActID", null);
				base.View.Model.SetValue("FOPPOSITEINNERACCTID", null);
				// The row count is re-read on each pass; the loop runs zero times when the entry
				// is empty.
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
			// A fresh hasSetOrgFieldRow per call means each new bill starts with no org field
			// marked as already written.
			base.AfterCreateNewData(e);
			HashSet<string> hasSetOrgFieldRow = new HashSet<string>();
			this.canUseCancelLot = this.GetLotCancelUseSetting();
			if (this.mainOrgField != null)
			{
				long orgId = this.curOrgId;
				DynamicObject mainOrg = base.View.Model.GetValue(this.mainOrgField.Key) as DynamicObject;
				// A main org that already has a value is not overwritten; only its dependents are
				// filled (events suppressed, forceCover false).
				if (mainOrg != null)
				{
					orgId = Convert.ToInt64(mainOrg["Id"]);
					this.SetBizRelOrgValue(this.mainOrgField, orgId, hasSetOrgFieldRow, 0, true, false);
				}
				else
				{
					// GetMainOrg leaves a non-zero orgId as it is, so an id carried in curOrgId
					// from a confirmed org change wins over the login org.
					this.GetMainOrg(ref orgId);
					this.SetOrgValue(this.mainOrgField, orgId, hasSetOrgFieldRow, 0, true, true);
					// Resets the model's DataChanged flag after these programmatic writes.
					base.View.Model.DataChanged = false;
				}
			}
			// Runs after the defaults are filled so that any org field, whether defaulted or
			// copied, is cleared if it lacks the function required for the current bill type.
			this.CheckAllOrgFieldValue();
			if (this.bPlugLockMainOrgField)
			{
				this.View.GetFieldEditor(this.mainOrgField.Key, 0).Enabled = true;
				this.bPlugLockMainOrgField = false;
			}
		}

		private void GetMainOrg(ref long orgId)
		{
			// Does nothing when an org is already chosen or while the plugin itself is writing org
			// fields (bTrigChange false).
			if (orgId != 0 || !this.bTrigChange)
			{
				return;
			}
			string fundsOrgFunctions = this.GetFundsOrgFuncByBillType(Convert.ToString(base.View.Model.DataObject["FBillTypeID_Id"]));
			// The login org's function ids are joined with commas into the same form as an org's
			// function list before being checked against the requirement for the current bill
			// type.
			if (this.CheckContainsOrgFunsinfo(fundsOrgFunctions, string.Join(",", base.Context.CurrentOrganizationInfo.FunctionIds)))
			{
				orgId = Convert.ToInt64(base.Context.CurrentOrganizationInfo.ID);
			}
		}

		protected virtual string GetFundsOrgFuncByBillType(string billType)
		{
			// Maps a bill type id to the function code the funds org must have; two of the listed
			// ids share one code, and any unlisted id yields null. Derived classes can override
			// this mapping.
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
			// Pay-org requirement by bill type; unlisted types yield null. The receive-org mapping
			// below returns the same codes for the same ids.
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
			// The first row (index 0) is skipped; every later row inherits the receive org of row
			// 0 and a default inner account.
			if (e.Row <= 0)
			{
				return;
			}
			long receiveOrgId = base.View.Model.GetBaseDataID("FReceiveOrgId", 0);
			long oppositeInnerAcctId = 0;
			if (receiveOrgId > 0L)
			{
				// BeginIniti/EndIniti bracket these writes so that setting the receive org and the
				// account does not start the field-change handling for the new row.
				base.View.Model.BeginIniti();
				base.View.Model.SetValue("FReceiveOrgId", receiveOrgId, e.Row);
				if (oppositeInnerAcctId == 0L)
				{
					long fundsOrgId = base.View.Model.GetBaseDataID("FFundsOrgID", 0);
					long innerAccountId = base.View.Model.GetBaseDataID("FINNERACCOUNTID", 0);
					// Looks for the inner account created by the funds org and mapped to and used
					// by the receive org, with document status 'C', forbid status 'A' and the
					// default flag set, excluding the account already on FINNERACCOUNTID. For
					// example, with funds org 100, receive org 200 and head account 5, account 5
					// is never returned.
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
						// The first row of the result is used; when nothing matches, 0 is written
						// to the row.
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
			// Warns when the copied bill type is no longer normal; the copy itself is not stopped.
			BillTypeField billTypeField = this.View.BillBusinessInfo.GetFieldList().Where(p => p is BillTypeField).FirstOrDefault() as BillTypeField;
			if (billTypeField == null)
			{
				return;
			}
			DynamicObject srcBillType = billTypeField.GetFieldValue(e.SrcDataObject) as DynamicObject;
			if (srcBillType == null)
			{
				return;
			}
			// The source bill type is matched by comparing Id strings against the field's list of
			// bill types.
			DynamicObject billType = billTypeField.BillTypeInfo.FirstOrDefault(p => p["Id"].ToString().Equals(srcBillType["Id"].ToString()));
			if (!billTypeField.BillTypeIsNormal(billType))
			{
				this.View.ShowWarnningMessage(string.Format(ResManager.LoadKDString("单据类型“{0}”已被反审核或失效!", "0031140000020825", SubSystemType.BOS, new object[0]), billType["Name"]), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
			}
		}

		public override void AfterBindData(EventArgs e)
		{
			// Bill created by Draw: the main org's dependents are filled without suppressing
			// change events and without overwriting values that already pass the check.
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
					// Copy: the copied main org must be among the orgs where the user may create
					// this form; otherwise the error message closes the view.
					DynamicObject[] createOrgs = OrganizationServiceHelper.GetCreateOrg(base.Context, this.Model.BillBusinessInfo.GetForm().Id, "fce8b1aca2144beeb3c6655eaf78bc34");
					// Counting matches ≤ 0 means the copied org id was not found among the
					// returned create orgs.
					if (createOrgs.Where(org => Convert.ToInt64(org["Id"]) == mainOrgId).Count() <= 0)
					{
						string formName = (string)this.View.BillBusinessInfo.GetForm().Name;
						this.ShowCopyErrMessage(mainOrg, formName);
					}
				}
			}
			// Single-org context: every org field and every org-lookup base data field is forced
			// to the login org and locked.
			if (!base.Context.IsMultiOrg)
			{
				List<BaseDataField> orgFields = (
				                      		from p in this.Model.BillBusinessInfo.GetFieldList()
				                      		where p is OrgField || this.IsOrgBaseDataField(p)
				                      		select p as BaseDataField).ToList();
				foreach (BaseDataField baseDataField in orgFields)
				{
					FieldEditor fieldEditor = (FieldEditor)this.View.GetControl(baseDataField.Key);
					this.SetUseOrgRefValue(baseDataField);
					fieldEditor.Enabled = false;
				}
			}
		}

		private void ShowCopyErrMessage(DynamicObject mainOrgObj, string formName)
		{
			StringBuilder stringBuilder = new StringBuilder();
			// The header line uses only placeholder {1} (the form name); {0} and {1} in the two
			// reason lines take the org name and the form name.
			stringBuilder.AppendLine(string.Format(ResManager.LoadKDString("您不能复制【{1}】，可能原因如下：", "0031140000020826", SubSystemType.BOS, new object[0]), mainOrgObj["Name"], formName));
			stringBuilder.AppendLine(string.Format(ResManager.LoadKDString("1.　您在【{0}】下无【{1}】的{2}权；", "0031140000020827", SubSystemType.BOS, new object[0]), mainOrgObj["Name"], formName, ResManager.LoadKDString("创建", "0031140000020828", SubSystemType.BOS, new object[0])));
			stringBuilder.AppendLine(string.Format(ResManager.LoadKDString("2.　【{0}】无【{1}】主组织所需的组织职能。", "0031140000020829", SubSystemType.BOS, new object[0]), mainOrgObj["Name"], formName));
			// The callback closes the view on whatever button closes the message.
			this.View.ShowWarnningMessage(stringBuilder.ToString(), ResManager.LoadKDString("不允许复制", "0031140000020830", SubSystemType.BOS, new object[0]), MessageBoxOptions.OK, delegate(MessageBoxResult msgResult)
			{
				this.View.Close();
			}, MessageBoxType.Advise);
		}

		private bool IsOrgBaseDataField(Field field)
		{
			// True only for base data fields whose lookup form is ORG_Organizations or
			// ORG_OrganizationsForSelect, compared case-insensitively.
			return field is BaseDataField && (field as BaseDataField).LookUpObject != null && ((field as BaseDataField).LookUpObject.FormId.EqualsIgnoreCase("ORG_Organizations") || (field as BaseDataField).LookUpObject.FormId.EqualsIgnoreCase("ORG_OrganizationsForSelect"));
		}

		public void SetUseOrgRefValue(BaseDataField org)
		{
			// If this field depends on another org field that is still empty, that field is filled
			// first. The recursion stops at a field that has no OrgFieldKey or whose controlling
			// field already has a value.
			if (!org.OrgFieldKey.IsNullOrEmptyOrWhiteSpace() && this.Model.GetValue(org.OrgFieldKey).IsNullOrEmptyOrWhiteSpace())
			{
				this.SetUseOrgRefValue(this.View.Model.BillBusinessInfo.GetField(org.OrgFieldKey) as BaseDataField);
			}
			// A multi-value field receives a one-element array holding the login org id; any other
			// field gets the id directly.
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
			// A caller can switch off the main-org-change confirmation through this custom
			// parameter; without it the default of true stays.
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
					// The main org of a loaded bill cannot be edited; the flag lets
					// AfterCreateNewData undo this for a later new bill.
					fieldEditor.Enabled = false;
					this.bPlugLockMainOrgField = true;
				}
			}
		}

		private static long GetBaseId(object value)
		{
			// Accepts either a data object, whose primary key is used, or a raw id. For example, a
			// data object keyed 300 and the value 300 both give 300, and null gives 0.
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
				// While bTrigChange is false, the plugin's own writes pass through untouched,
				// which prevents re-entering this handler.
				if (!this.bTrigChange)
				{
					return;
				}
				long oldOrgId = FundsTransferOrgEdit.GetBaseId(this.Model.GetValue(e.Key, e.Row));
				long newOrgId = FundsTransferOrgEdit.GetBaseId(e.Value);
				// An update to the same org id is left to the platform.
				if (oldOrgId == newOrgId)
				{
					return;
				}
				// From here the platform's write is cancelled and the plugin writes the value
				// itself, then propagates the new org to dependent fields.
				e.Cancel = true;
				HashSet<string> hasSetOrgFieldRow = new HashSet<string>();
				object importParameter = this.View.OpenParameter.GetCustomParameter("IsImport");
				// Import writes the new org directly and overwrites dependents (forceCover true),
				// with no dialog.
				if (importParameter != null && importParameter.ToString().EqualsIgnoreCase("TRUE"))
				{
					this.bTrigChange = false;
					this.View.Model.SetValue(orgField.Key, newOrgId, e.Row);
					this.SetBizRelOrgValue(orgField, newOrgId, hasSetOrgFieldRow, e.Row, false, true);
					this.bTrigChange = true;
					return;
				}
				// A main-org change in a normal web session with confirmation enabled becomes a
				// choice between starting a new bill and keeping the current one.
				if (orgField.IsMainOrg == 1 && this.showConfirmDialogWhenChangeOrg && base.Context.ServiceType == WebType.Normal)
				{
					this.View.ShowMessage(ResManager.LoadKDString("主业务组织已改变，系统将创建新单，是否继续？", "0031140000020831", SubSystemType.BOS, new object[0]), MessageBoxOptions.YesNo, delegate(MessageBoxResult result)
					{
						if (result == MessageBoxResult.Yes)
						{
							this.bTrigChange = false;
							// curOrgId must be set before ClearBill so the new bill's
							// AfterCreateNewData picks this org instead of the login org.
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
								// Declined: because the update was cancelled, the model still
								// holds the old org. The bill type is restored quietly, and the
								// control is given the old name and id so the display matches the
								// model again.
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
								// Errors while restoring the display are logged and do not reach
								// the user.
								Logger.Error("Multi-Org", ex.ToString(), ex);
							}
						}
					}, "", MessageBoxType.Notice);
					return;
				}
				// Other org fields are written and propagated at once, and values that are already
				// valid are overwritten.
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
				// Lots must have lot status '1' and biz type '1'; cancel status 'A' is required
				// too unless canUseCancelLot is set.
				string statusFilter = " (FLotStatus = '1' AND FBizType = '1' ";
				if (!this.canUseCancelLot)
				{
					statusFilter += " AND FCancelStatus = 'A' ";
				}
				statusFilter += ")";
				string lotCommonFilter = this.GetLotCommonFilter(e.BaseDataField as LotField, false, e.Row);
				// Without an org and a material on the row there is no lot filter, so the lookup
				// is refused with a prompt.
				if (string.IsNullOrWhiteSpace(lotCommonFilter))
				{
					this.View.ShowMessage(ResManager.LoadKDString("请先录入批号对应的库存组织和物料！", "0031140000020832", SubSystemType.BOS, new object[0]), MessageBoxType.Notice);
					e.Cancel = true;
					return;
				}
				lotCommonFilter = StringUtils.JoinFilterString(lotCommonFilter, statusFilter, "AND");
				// The lot conditions are joined with AND to any filter the list already carries.
				e.ListFilterParameter.Filter = StringUtils.JoinFilterString(lotCommonFilter, e.ListFilterParameter.Filter, "AND");
			}
		}

		public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
		{
			base.BeforeSetItemValueByNumber(e);
			if (e.BaseDataField is LotField)
			{
				// Entering a lot by number is limited to the row's org and material only; the
				// status conditions of BeforeF7Select are not added here.
				string lotCommonFilter = this.GetLotCommonFilter(e.BaseDataField as LotField, true, e.Row);
				e.Filter = StringUtils.JoinFilterString(lotCommonFilter, e.Filter, "AND");
			}
		}

		protected string GetLotCommonFilter(LotField lotField, bool useNStatusLot, int index = -1)
		{
			int row = index;
			// An index of -1 means the lot entity's current row.
			if (row == -1)
			{
				row = this.View.Model.GetEntryCurrentRowIndex(lotField.EntityKey);
			}
			long orgId = 0;
			DynamicObject fieldValue = this.View.Model.GetValue(lotField.OrgFieldKey, row) as DynamicObject;
			if (fieldValue != null && Convert.ToInt64(fieldValue["Id"]) > 0L)
			{
				orgId = Convert.ToInt64(fieldValue["Id"]);
			}
			long materialId = 0;
			fieldValue = this.View.Model.GetValue(lotField.ControlFieldKey, row) as DynamicObject;
			if (fieldValue != null && Convert.ToInt64(fieldValue["Id"]) > 0L)
			{
				// The material is tested by its Id but filtered by its master id, so all
				// org-specific copies of a material share one lot filter.
				materialId = Convert.ToInt64(fieldValue[FormConst.MASTER_ID]);
			}
			// Either value missing gives an empty string. For example, org 100 and master id 2001
			// give " (  FUseOrgId = 100 AND FMaterialId = 2001 ) ".
			if (orgId < 1L || materialId < 1L)
			{
				return "";
			}
			string filter = " ( ";
			filter += string.Format(" FUseOrgId = {0} AND FMaterialId = {1} ", orgId, materialId);
			return filter + ") ";
		}

		private bool IsIssueBaseData(string pkIDs)
		{
			// Checks the given ids against the login org alone, passed as a one-element list.
			return OrganizationServiceHelper.IsIssueData(base.Context, this.View.BillBusinessInfo, pkIDs, new List<long>
			{
				base.Context.CurrentOrganizationInfo.ID
			});
		}

		private bool SetOrgValue(OrgField orgField, long orgId, HashSet<string> hasSetOrgFieldRow, int row = 0, bool ignoreDataChangeEvent = true, bool forceCover = true)
		{
			// Returns false when the field or its lookup is missing, or when the org is not among
			// the orgs the field allows; the other paths return true.
			if (orgField == null || orgField.LookUpObject == null)
			{
				return false;
			}
			// An org id of 0 clears the field and still propagates 0 to the dependents.
			if (orgId == 0L)
			{
				this.SetOrg(orgField, orgId, row, ignoreDataChangeEvent, 0L, forceCover, hasSetOrgFieldRow);
				return true;
			}
			// Without forceCover, a current value that passes the function check is kept, and only
			// the dependents are refreshed.
			if (!forceCover && this.CheckOrgFieldValue(orgField, row))
			{
				this.SetBizRelOrgValue(orgField, orgId, hasSetOrgFieldRow, row, ignoreDataChangeEvent, forceCover);
				return true;
			}
			// The allowed orgs come from the field's own core filter. For example, with allowed
			// orgs {1, 2}, id 2 is written and true returned, while id 3 writes 0 and returns
			// false. In both cases the requested id is still passed on to the dependents.
			DynamicObject[] orgs = this.ReadAgreeWithOrgFieldInfo(orgField, row);
			if (orgs.LongLength > 0L)
			{
				Dictionary<long, DynamicObject> orgsById = orgs.ToDictionary(org => Convert.ToInt64(org["Id"]));
				DynamicObject foundOrg = null;
				orgsById.TryGetValue(orgId, out foundOrg);
				this.SetOrg(orgField, orgId, row, ignoreDataChangeEvent, (foundOrg != null) ? orgId : 0L, forceCover, hasSetOrgFieldRow);
				return foundOrg != null;
			}
			// If the filter allows no org at all, the field is cleared but true is returned.
			this.SetOrg(orgField, orgId, row, ignoreDataChangeEvent, 0L, forceCover, hasSetOrgFieldRow);
			return true;
		}

		private void SetOrg(OrgField orgField, long orgId, int row, bool ignoreDataChangeEvent, long valueOrgId, bool forceCover, HashSet<string> hasSetOrgFieldRow)
		{
			// A field already written in this propagation is skipped, which stops cycles when org
			// fields depend on each other. The set is keyed by field key only, so rows are
			// separated by the per-row copies made in LoopSetDestOrgValue.
			if (hasSetOrgFieldRow != null && hasSetOrgFieldRow.Contains(orgField.Key))
			{
				Logger.Info("Multi-Org", (string)orgField.Name + "[" + orgField.Key + "] row " + row + " had update,not need to continue update this value!");
				return;
			}
			// With ignoreDataChangeEvent, the write happens between BeginIniti and EndIniti, so
			// field-change handling does not fire for it.
			if (ignoreDataChangeEvent)
			{
				this.Model.BeginIniti();
			}
			this.View.Model.SetValue(orgField.Key, valueOrgId, row);
			if (ignoreDataChangeEvent)
			{
				this.Model.EndIniti();
			}
			if (hasSetOrgFieldRow == null)
			{
				hasSetOrgFieldRow = new HashSet<string>();
			}
			hasSetOrgFieldRow.Add(orgField.Key);
			// Dependents receive the requested orgId, not the value written; a field cleared for
			// failing the filter still drives its dependents from the requested org.
			this.SetBizRelOrgValue(orgField, orgId, hasSetOrgFieldRow, row, ignoreDataChangeEvent, forceCover);
		}

		private OrgBizRelation[] GetOrgBizRelation(long orgId, string orgBizRelWay)
		{
			OrgBizRelation[] relations = null;
			// Cache key is "orgId-way", for example "100-2". An empty result is cached as an empty
			// array, so a repeat call returns it without querying again.
			this.dctOrgBizRelation.TryGetValue(string.Format("{0}-{1}", orgId, orgBizRelWay), out relations);
			if (relations != null)
			{
				return relations;
			}
			this.CreateBizRelationMetadata();
			string sql;
			// Direction "2" finds relations in which the org is the related party; any other
			// direction finds those where it is the owning org.
			if (orgBizRelWay == "2")
			{
				sql = "select FBIZRELATIONID from t_org_bizrelationEntry where FRelationOrgID=@FOrgID";
			}
			else
			{
				sql = "select FBIZRELATIONID from t_org_bizrelationEntry where FOrgID=@FOrgID";
			}
			DynamicObjectCollection rows = DBServiceHelper.ExecuteDynamicObject(base.Context, sql, null, null, CommandType.Text, new SqlParam[]
			{
				new SqlParam("@FOrgID", KDDbType.Int64, orgId)
			});
			IEnumerable<object> relationIds = from p in rows
			                                 select p["FBIZRELATIONID"];
			DynamicObject[] relationObjects = BusinessDataServiceHelper.LoadFromCache(this.View.Context, relationIds.ToArray(), this.bizRelationMetadata);
			relations = new OrgBizRelation[relationObjects.Length];
			for (int i = 0; i < relationObjects.Length; i++)
			{
				relations[i] = new OrgBizRelation(relationObjects[i]);
			}
			this.dctOrgBizRelation.Add(string.Format("{0}-{1}", orgId, orgBizRelWay), relations);
			return relations;
		}

		private void CreateBizRelationMetadata()
		{
			// Built once per plugin instance and reused for every relation load.
			if (this.bizRelationMetadata == null)
			{
				this.bizRelationMetadata = FormMetaDataCache.GetCachedFormMetaData(base.Context, "ORG_BizRelation").BusinessInfo.GetDynamicObjectType();
			}
		}

		private void SetBizRelOrgValue(OrgField srcOrgField, long orgId, HashSet<string> hasSetOrgFieldRow, int row = 0, bool ignoreDataChangeEvent = true, bool forceCover = true)
		{
			foreach (OrgField orgField in this.lstOrgFields)
			{
				// The source field is skipped, and so is any field with no relation type.
				if (!(orgField.Key == srcOrgField.Key))
				{
					if (!StringUtils.IsEmpty(orgField.OrgBizRel))
					{
						// Relations are loaded (or served from cache) before IsChildOrgField
						// decides whether this field depends on the source.
						OrgBizRelation[] orgBizRelations = this.GetOrgBizRelation(orgId, orgField.OrgBizRelWay);
						if (this.IsChildOrgField(srcOrgField, orgField))
						{
							// Same entity: the dependent value is set on the same row as the
							// source.
							if (srcOrgField.EntityKey == orgField.EntityKey)
							{
								this.SetDestOrgValue(orgField, orgId, orgBizRelations, hasSetOrgFieldRow, row, ignoreDataChangeEvent, forceCover);
							}
							else
							{
								List<string> entityParentList = this.GetEntityParentList(base.View.BillBusinessInfo, orgField.Entity);
								// An empty parent list means the dependent sits on the head, so
								// row 0 is used.
								if (entityParentList.Count == 0)
								{
									this.SetDestOrgValue(orgField, orgId, orgBizRelations, hasSetOrgFieldRow, 0, ignoreDataChangeEvent, forceCover);
								}
								else
								{
									string entityKey = srcOrgField.EntityKey;
									// For a deeper entity, rows are filled only when the source's
									// entity is one of its ancestors or is a sub-head.
									if (entityParentList.FirstOrDefault(item => item.EqualsIgnoreCase(entityKey)) != null || srcOrgField.Entity is SubHeadEntity)
									{
										List<string> loopEntityKeys = new List<string>();
										string startEntityKey = srcOrgField.EntityKey;
										// A sub-head source starts the walk from the outermost
										// entity (the head), since a sub-head is not itself in the
										// parent chain.
										if (srcOrgField.Entity is SubHeadEntity)
										{
											startEntityKey = entityParentList[0];
										}
										// Keeps the entities below the start point, ending with
										// the dependent's own entity. For example, parents [Head,
										// Entry], a dependent on SubEntry and a head source give
										// [Entry, SubEntry].
										bool isAfterStart = false;
										foreach (string parentKey in entityParentList)
										{
											if (isAfterStart)
											{
												loopEntityKeys.Add(parentKey);
											}
											if (parentKey.EqualsIgnoreCase(startEntityKey))
											{
												isAfterStart = true;
											}
										}
										loopEntityKeys.Add(orgField.EntityKey);
										// Current row indexes are saved before the loop moves
										// them, and restored afterwards so the user's selected
										// rows do not change.
										List<EntityRowInfo> savedRowInfos = new List<EntityRowInfo>();
										foreach (string loopEntityKey in loopEntityKeys)
										{
											EntityRowInfo rowInfo = new EntityRowInfo(loopEntityKey, this.Model.GetEntryCurrentRowIndex(loopEntityKey), this.Model.GetEntryRowCount(loopEntityKey));
											savedRowInfos.Add(rowInfo);
										}
										this.LoopSetDestOrgValue(loopEntityKeys, 0, orgField, orgId, orgBizRelations, hasSetOrgFieldRow, ignoreDataChangeEvent, forceCover);
										foreach (EntityRowInfo entityRowInfo in savedRowInfos)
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
			// A dependent is driven by the main org when it names no controlling field, or by
			// whichever org field its OrgBizRelField names.
			return (this.mainOrgField != null && srcOrgField.Key == this.mainOrgField.Key && string.IsNullOrWhiteSpace(destOrgField.OrgBizRelField)) || srcOrgField.Key == destOrgField.OrgBizRelField;
		}

		private void LoopSetDestOrgValue(List<string> entityKeys, int loopIndex, OrgField destOrgField, long orgId, OrgBizRelation[] orgBizs, HashSet<string> hasSetOrgFieldRow = null, bool ignoreDataChangeEvent = true, bool forceCover = true)
		{
			// Walks one nesting level per call; setting the current row index at each level makes
			// the model resolve child rows under that parent row.
			string entityKey = entityKeys[loopIndex];
			int entryRowCount = this.Model.GetEntryRowCount(entityKey);
			for (int i = 0; i < entryRowCount; i++)
			{
				this.Model.SetEntryCurrentRowIndex(entityKey, i);
				// At the deepest level each row gets its own copy of the written-field set, so
				// writing one row does not block its sibling rows. For example, 2 entry rows with
				// 3 sub rows each give 6 writes.
				if (loopIndex == entityKeys.Count - 1)
				{
					HashSet<string> rowHasSetOrgFields = new HashSet<string>();
					foreach (string orgFieldKey in hasSetOrgFieldRow)
					{
						rowHasSetOrgFields.Add(orgFieldKey);
					}
					this.SetDestOrgValue(destOrgField, orgId, orgBizs, rowHasSetOrgFields, i, ignoreDataChangeEvent, forceCover);
				}
				else
				{
					this.LoopSetDestOrgValue(entityKeys, loopIndex + 1, destOrgField, orgId, orgBizs, hasSetOrgFieldRow, ignoreDataChangeEvent, forceCover);
				}
			}
		}

		private void SetDestOrgValue(OrgField destOrgField, long orgId, OrgBizRelation[] orgBizs, HashSet<string> hasSetOrgFieldRow, int row = 0, bool ignoreDataChangeEvent = true, bool forceCover = true)
		{
			IEnumerable<OrgBizRelationEntry> defaultEntries;
			// Direction "2" uses entries flagged IsDefaultSOrg, while other directions use
			// IsDefault; only relations of the field's relation type count.
			if (destOrgField.OrgBizRelWay == "2")
			{
				defaultEntries = from p in orgBizs
				             from a in p.OrgBizRelationEntrys
				             where a.IsDefaultSOrg && p.BRTypeId == destOrgField.OrgBizRel
				             select a;
			}
			else
			{
				defaultEntries = from p in orgBizs
				             from a in p.OrgBizRelationEntrys
				             where a.IsDefault && p.BRTypeId == destOrgField.OrgBizRel
				             select a;
			}
			bool isSet = false;
			if (defaultEntries != null)
			{
				OrgBizRelationEntry[] entries = defaultEntries.ToArray();
				if (entries.Length > 0)
				{
					// The related org is used only if writing it leaves a non-zero value on the
					// field.
					long relationOrgId = this.GetRelationOrgId(entries, destOrgField.OrgBizRelWay, orgId);
					if (relationOrgId != 0L)
					{
						this.SetOrgValue(destOrgField, relationOrgId, hasSetOrgFieldRow, row, ignoreDataChangeEvent, forceCover);
						DynamicObject destOrg = (DynamicObject)this.Model.GetValue(destOrgField);
						if (destOrg == null || destOrg["Id"].ToString() == "0")
						{
							isSet = false;
						}
						else
						{
							isSet = true;
						}
					}
				}
			}
			// Without a usable default relation, the dependent falls back to the source org
			// itself.
			if (!isSet)
			{
				this.SetOrgValue(destOrgField, orgId, hasSetOrgFieldRow, row, ignoreDataChangeEvent, forceCover);
			}
		}

		private long GetRelationOrgId(OrgBizRelationEntry[] orgEntry, string orgBizRelWay, long curOrg)
		{
			// The first matching entry wins, and no match gives 0. For example, an entry with
			// OrgId 10 and RelationOrgId 20 maps 10→20 in the normal direction and 20→10 in
			// direction "2".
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
			// The status switches to add-new and the title to the New operation's name before the
			// model is rebuilt as an empty bill.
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
			// Only row 0 is checked. Failing fields, empty ones included, are set to null without
			// change events.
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
			DynamicObject org = this.Model.GetValue(orgField.Key, rowid) as DynamicObject;
			// An empty field or an id of 0 counts as failing; the first property of the org object
			// is read as its id.
			if (org != null && Convert.ToInt64(org[0]) != 0L)
			{
				// The org's functions are taken from the referenced properties when the field
				// loads FOrgFunctions; otherwise they are read and cached by ReadOrgInfo.
				if (orgField.RefProperties.ExistsKey("FOrgFunctions"))
				{
					organization = new Organization(org);
				}
				else
				{
					organization = this.ReadOrgInfo(Convert.ToInt64(org[0]));
				}
				string orgFunctions = organization.OrgFunctions;
				string billType = Convert.ToString(base.View.Model.DataObject["FBillTypeID_Id"]);
				string requiredFunction = null;
				// Only the funds, pay and receive org keys have a required function; any other org
				// field is checked with a null requirement.
				switch (orgField.Key)
				{
					case "FFundsOrgID":
						requiredFunction = this.GetFundsOrgFuncByBillType(billType);
						break;
					case "FPayOrgID":
						requiredFunction = this.GetPayOrgFuncByBillType(billType);
						break;
					case "FReceiveOrgId":
						requiredFunction = this.GetReceiveOrgFuncByBillType(billType);
						break;
				}
				result = this.CheckContainsOrgFunsinfo(requiredFunction, orgFunctions);
			}
			return result;
		}

		private Organization ReadOrgInfo(long orgId)
		{
			Organization organization;
			// Only orgs that are found get cached, so an unknown id queries again each time and
			// yields null.
			this.dctOrganization.TryGetValue(orgId, out organization);
			if (organization != null)
			{
				return organization;
			}
			List<SelectorItemInfo> selectItems = new List<SelectorItemInfo>();
			selectItems.Add(new SelectorItemInfo("FOrgID"));
			selectItems.Add(new SelectorItemInfo("FNumber"));
			selectItems.Add(new SelectorItemInfo("FName"));
			selectItems.Add(new SelectorItemInfo("FOrgFunctions"));
			OQLFilter filter = new OQLFilter();
			OQLFilterHeadEntityItem filterItem = new OQLFilterHeadEntityItem();
			filterItem.FilterString = string.Format(" FOrgID={0}", orgId);
			filter.Add(filterItem);
			DynamicObject[] orgs = BusinessDataServiceHelper.Load(this.View.Context, "ORG_Organizations", selectItems, filter);
			if (orgs.Count() > 0)
			{
				organization = new Organization(orgs[0]);
				this.dctOrganization.Add(orgId, organization);
			}
			return organization;
		}

		private DynamicObject[] ReadAgreeWithOrgFieldInfo(OrgField orgField, int row = 0)
		{
			DynamicObject entityDataObject = this.Model.GetEntityDataObject(orgField.Entity, row);
			QueryBuilderParemeter orgQuery = new QueryBuilderParemeter();
			orgQuery.FormId = orgField.LookUpObject.FormId;
			// The filter text doubles as the cache key, so fields or rows that produce the same
			// filter share one result, even an empty one.
			orgQuery.FilterClauseWihtKey = orgField.Controller.BuildCoreFilter(new BuildCoreFilterArgs(this.Model, orgField, entityDataObject));
			DynamicObject[] cachedOrgs;
			if (this.dctOrgGroup.TryGetValue(orgQuery.FilterClauseWihtKey, out cachedOrgs))
			{
				return cachedOrgs;
			}
			DynamicObject[] orgs = BusinessDataServiceHelper.LoadFromCache(base.Context, orgField.RefFormDynamicObjectType, orgQuery);
			this.dctOrgGroup.Add(orgQuery.FilterClauseWihtKey, orgs);
			return orgs;
		}

		private List<string> GetEntityParentList(BusinessInfo info, Entity entity)
		{
			List<string> parentKeys = new List<string>();
			// Returns ancestor keys from the outermost inward: a head gives [], a sub-head or
			// entry gives [head], and a sub-entry gives [head, …, direct parent]. Any other entity
			// kind gives [].
			HeadEntity headEntity = info.Entrys.Where(p => p is HeadEntity).Select(p => p as HeadEntity).FirstOrDefault();
			if (entity is HeadEntity)
			{
				return parentKeys;
			}
			if (entity is SubHeadEntity || entity is EntryEntity)
			{
				parentKeys.Add(headEntity.Key);
			}
			else if (entity is SubEntryEntity)
			{
				Entity parent = (entity as SubEntryEntity).ParentEntity;
				// Climbs through nested sub-entries until the parent is not a sub-entry. For
				// example, SubEntry under Entry collects [Entry], then Head is appended and the
				// list reversed to [Head, Entry].
				for (;;)
				{
					parentKeys.Add(parent.Key);
					if (parent is SubEntryEntity)
					{
						parent = (parent as SubEntryEntity).ParentEntity;
					}
					else
					{
						parent = null;
					}
					if (parent == null)
					{
						break;
					}
				}
				parentKeys.Add(headEntity.Key);
			}
			parentKeys.Reverse();
			return parentKeys;
		}

		protected void SetFormTitle(LocaleValue operationTitle)
		{
			LocaleValue formName = this.View.BusinessInfo.GetForm().Name;
			LocaleValue title = new LocaleValue();
			// The title is built as form name, then " - ", then the operation name.
			title.Merger(formName, "", true);
			title.Merger(operationTitle, " - ", true);
			this.View.SetFormTitle(title);
		}

		private bool GetLotCancelUseSetting()
		{
			string parameterFormId = "BOS_BillUserParameter";
			// The form's own parameter object is used when it names one; otherwise the generic
			// bill user parameter form is used.
			if (!string.IsNullOrWhiteSpace(this.View.BusinessInfo.GetForm().ParameterObjectId))
			{
				parameterFormId = this.View.BusinessInfo.GetForm().ParameterObjectId;
			}
			FormMetadata formMetadata = MetaDataServiceHelper.Load(base.Context, parameterFormId, true) as FormMetadata;
			if (formMetadata == null)
			{
				return false;
			}
			bool result = false;
			DynamicObject userParameter = UserParamterServiceHelper.Load(base.Context, formMetadata.BusinessInfo, base.Context.UserId, this.View.BusinessInfo.GetForm().Id, "UserParameter");
			// True only when the saved parameters contain a non-blank UseCancelLot that converts
			// to true; missing metadata or a missing setting give false.
			if (userParameter != null && userParameter.DynamicObjectType.Properties.ContainsKey("UseCancelLot") && userParameter["UseCancelLot"] != null && !string.IsNullOrWhiteSpace(userParameter["UseCancelLot"].ToString()))
			{
				result = Convert.ToBoolean(userParameter["UseCancelLot"]);
			}
			return result;
		}

		/// <summary>
		/// Filled in OnInitialize.
		/// </summary>
		private List<OrgField> lstOrgFields = new List<OrgField>();

		/// <summary>
		/// Cleared while the plugin writes org fields itself, so BeforeUpdateValue passes those
		/// writes through and GetMainOrg picks no org.
		/// </summary>
		private bool bTrigChange = true;

		/// <summary>
		/// Org info by id; filled by ReadOrgInfo and kept for the life of this plugin instance.
		/// </summary>
		private Dictionary<long, Organization> dctOrganization = new Dictionary<long, Organization>();

		/// <summary>
		/// Allowed orgs by core filter text; filled by ReadAgreeWithOrgFieldInfo.
		/// </summary>
		private Dictionary<string, DynamicObject[]> dctOrgGroup = new Dictionary<string, DynamicObject[]>();

		/// <summary>
		/// Business relations by "orgId-way"; filled by GetOrgBizRelation.
		/// </summary>
		private Dictionary<string, OrgBizRelation[]> dctOrgBizRelation = new Dictionary<string, OrgBizRelation[]>();

		/// <summary>
		/// Default of true; OnLoad can override it from the open parameter.
		/// </summary>
		private bool showConfirmDialogWhenChangeOrg = true;
	}
}
