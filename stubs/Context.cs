// Stand-in for the K3 Cloud platform's session context (Kingdee.BOS.Context) and its exceptions.
// Each Context holds one SQLite database in memory: the stand-in's data store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS
{
    public enum WebType { Normal = 0, WebService = 1 }

    public class OrganizationInfo
    {
        public long ID { get; set; }
        public string Name { get; set; }
        internal Context Context { get; set; }

        /// <summary>The org's functions: FOrgFunctions of its ORG_Organizations row in its context's store.</summary>
        public List<long> FunctionIds => Kingdee.BOS.ServiceHelper.Store.Read(Context, "SELECT FOrgFunctions FROM ORG_Organizations WHERE FOrgID = " + ID)
            .SelectMany(r => Convert.ToString(r["FOrgFunctions"]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)).Select(long.Parse).ToList();
    }

    public class Context
    {
        private static int dbCount;

        public Context()
        {
            Connection = new SqliteConnection("Data Source=ctx" + System.Threading.Interlocked.Increment(ref dbCount) + ";Mode=Memory;Cache=Shared");
            Connection.Open();
            Kingdee.BOS.ServiceHelper.KSql.Register(Connection);
            CurrentOrganizationInfo = new OrganizationInfo { ID = 1 };
        }

        public long UserId { get; set; } = 100001;
        public string UserName { get; set; } = "administrator";
        private OrganizationInfo currentOrganizationInfo;
        public OrganizationInfo CurrentOrganizationInfo { get { return currentOrganizationInfo; } set { currentOrganizationInfo = value; value.Context = this; } }
        public bool IsMultiOrg { get; set; } = true;
        public CultureInfo UserLocale { get; set; } = new CultureInfo(2052);
        public WebType ServiceType { get; set; } = WebType.Normal;
        public string DBId { get; set; } = "SC";

        /// <summary>The stand-in's data store: one SQLite database in memory.</summary>
        public SqliteConnection Connection { get; private set; }
    }

    public class KDException : Exception
    {
        public KDException(string code, string message) : base(message) { Code = code; }
        public string Code { get; private set; }
    }

    public class KDBusinessException : KDException
    {
        public KDBusinessException(string code, string message) : base(code, message) { }
    }
}
