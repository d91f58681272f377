// Stand-in for the K3 Cloud platform's session context (Kingdee.BOS.Context) and its exceptions.
// Each Context holds one SQLite database in memory: the stand-in's data store.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS
{
    public enum WebType { Normal = 0, WebService = 1 }

    public class OrganizationInfo
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public List<long> FunctionIds { get; set; } = new List<long>();
    }

    public class Context
    {
        private static int dbCount;

        public Context()
        {
            Connection = new SqliteConnection("Data Source=ctx" + System.Threading.Interlocked.Increment(ref dbCount) + ";Mode=Memory;Cache=Shared");
            Connection.Open();
            Kingdee.BOS.ServiceHelper.KSql.Register(Connection);
        }

        public long UserId { get; set; } = 100001;
        public string UserName { get; set; } = "administrator";
        public OrganizationInfo CurrentOrganizationInfo { get; set; } = new OrganizationInfo { ID = 1 };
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
