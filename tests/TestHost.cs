using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.K3.FIN.SC.Tests
{
    /// <summary>Seeds the stand-in's store and opens forms through the host, behind the licence check.</summary>
    public static class TestHost
    {
        /// <summary>A context (user 100001, org 1, multi-org) whose store holds the shared seed.</summary>
        public static Context NewContext()
        {
            var ctx = new Context();
            Seed.Common(ctx);
            return ctx;
        }

        /// <summary>Inserts rows given as anonymous objects (property name = column) into a table.</summary>
        public static void Insert(this Context ctx, string table, params object[] rows)
        {
            foreach (var row in rows)
            {
                // Property names are used as column names unchanged, so they must be spelled
                // exactly as the table's columns.
                Store.Insert(ctx, table, row.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(row)));
            }
        }

        /// <summary>Opens a bill as the platform does, starting at OnInitialize (behind PreOpenForm and its licence check).</summary>
        public static DynamicFormView OpenBill(this Context ctx, string formId, object pk = null, OperationStatus status = OperationStatus.ADDNEW, CreateFrom createFrom = CreateFrom.Default)
        {
            // Without a pk the status is always ADDNEW, whatever was passed. Opening an existing
            // bill in another status therefore needs both pk and status.
            var param = new DynamicFormOpenParameter(formId) { PkValue = pk, Status = pk == null ? OperationStatus.ADDNEW : status, CreateFrom = createFrom };
            return DynamicFormView.Create(ctx, param).Load();
        }

        /// <summary>Opens a form's list behind the licence check, with custom parameters.</summary>
        public static DynamicFormView OpenList(this Context ctx, string formId, params (string Key, object Value)[] custom)
        {
            var param = new ListOpenParameter(formId);
            // If a key is repeated, the later value overwrites the earlier one.
            foreach (var kv in custom) param.CustomParams[kv.Key] = kv.Value;
            return DynamicFormView.Create(ctx, param, true).Load();
        }

        /// <summary>
        /// Returns null when the view holds no messages.
        /// </summary>
        public static string LastMessage(this DynamicFormView view) => view.Messages.LastOrDefault()?.Text;
    }
}
