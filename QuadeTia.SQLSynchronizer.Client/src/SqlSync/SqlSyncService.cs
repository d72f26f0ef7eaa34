/*
 * Calls the sync web service over SOAP. Each method packs its arguments, in declared order, into
 * an object array and passes it to Invoke with the operation name; when the operation has a
 * result, the method casts the first element of the returned array. The endpoint comes from the
 * Url property, which callers set before calling. Several methods also send a user name and
 * password, and the tests expect a SoapException when the password is wrong.
 */
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace QuadeTia.SQLSynchronizer.Client.SqlSync
{
    /// <summary>
    /// Web reference proxy to the sync web service (QuadeTiaSqlSyncService.asmx) on the remote site.
    /// </summary>
    [WebServiceBinding(Name = "QuadeTiaSqlSyncServiceSoap", Namespace = "http://tempuri.org/")]
    public class SqlSyncService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/EnableConstraintsAndTriggers")]
        public void EnableConstraintsAndTriggers(string connectionString, bool enabled)
        {
            // Arguments go in the same order as this method's parameters, which is how Invoke
            // matches them to the operation.
            Invoke("EnableConstraintsAndTriggers", new object[] { connectionString, enabled });
        }

        [SoapDocumentMethod("http://tempuri.org/InsertRecords")]
        public int InsertRecords(string connectionString, DataTable table, string userName, string password)
        {
            // The first element of Invoke's result array is the operation's return value, here an
            // int count.
            return (int)Invoke("InsertRecords", new object[] { connectionString, table, userName, password })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/DeleteRecords")]
        public void DeleteRecords(string connectionString, string tableName)
        {
            Invoke("DeleteRecords", new object[] { connectionString, tableName });
        }

        [SoapDocumentMethod("http://tempuri.org/GetIdentityColumnName")]
        public string GetIdentityColumnName(string connectionString, string tableName)
        {
            return (string)Invoke("GetIdentityColumnName", new object[] { connectionString, tableName })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetMaxIdValue")]
        [return: XmlElement(IsNullable = true)]
        public long? GetMaxIdValue(string connectionString, string tableName)
        {
            return (long?)Invoke("GetMaxIdValue", new object[] { connectionString, tableName })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetTotalRecords")]
        public int GetTotalRecords(string connectionString, string tableName, string userName, string password)
        {
            return (int)Invoke("GetTotalRecords", new object[] { connectionString, tableName, userName, password })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetTotalRecordsWhere")]
        public int GetTotalRecordsWhere(string connectionString, string tableName, string where, string userName, string password)
        {
            return (int)Invoke("GetTotalRecordsWhere", new object[] { connectionString, tableName, where, userName, password })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetData")]
        public DataTable GetData(string connectionString, string tableName, int startRecord, int maxRecords, string userName, string password)
        {
            return (DataTable)Invoke("GetData", new object[] { connectionString, tableName, startRecord, maxRecords, userName, password })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetDataWhere")]
        public DataTable GetDataWhere(string connectionString, string tableName, string where, int startRecord, int maxRecords, string userName, string password)
        {
            return (DataTable)Invoke("GetDataWhere", new object[] { connectionString, tableName, where, startRecord, maxRecords, userName, password })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GenerateScript")]
        public DataTable GenerateScript(string connectionString, string userName, string password)
        {
            return (DataTable)Invoke("GenerateScript", new object[] { connectionString, userName, password })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/UpdateStructure")]
        public void UpdateStructure(string connectionString, bool updateWholeDB, string[] selectedSourceTables, DataTable scriptTable)
        {
            Invoke("UpdateStructure", new object[] { connectionString, updateWholeDB, selectedSourceTables, scriptTable });
        }
    }
}
