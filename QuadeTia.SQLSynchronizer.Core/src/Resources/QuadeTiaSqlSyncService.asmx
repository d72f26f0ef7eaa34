<%@ WebService Language="C#" Class="QuadeTia.SQLSynchronizer.Core.Service.QuadeTiaSqlSyncService" %>
using System;
using System.Data;
using System.Web.Services;
using System.Xml.Serialization;

namespace QuadeTia.SQLSynchronizer.Core.Service {
    /// <summary>
    /// 同步Web服务：把客户端的调用交给Core（WebServicePublisher发布时填入凭据）
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    public class QuadeTiaSqlSyncService : WebService {
        const string publishedUserName = "$UserName$";
        const string publishedPassword = "$Password$";

        static void checkCredentials(string userName, string password) {
            if (userName != publishedUserName || password != publishedPassword) {
                throw new UnauthorizedAccessException("Invalid user name or password.");
            }
        }

        [WebMethod]
        public void EnableConstraintsAndTriggers(string connectionString, bool enabled) {
            new DbOperator(connectionString).EnableConstraintsAndTriggers(enabled);
        }

        [WebMethod]
        public int InsertRecords(string connectionString, DataTable table, string userName, string password) {
            checkCredentials(userName, password);
            return new DbOperator(connectionString).InsertRecords(table);
        }

        [WebMethod]
        public void DeleteRecords(string connectionString, string tableName) {
            new DbOperator(connectionString).DeleteRecords(tableName);
        }

        [WebMethod]
        public string GetIdentityColumnName(string connectionString, string tableName) {
            return new DbOperator(connectionString).GetIdentityColumnName(tableName);
        }

        [WebMethod]
        [return: XmlElement(IsNullable = true)]
        public long? GetMaxIdValue(string connectionString, string tableName) {
            return new DbOperator(connectionString).GetMaxIdValue(tableName);
        }

        [WebMethod]
        public int GetTotalRecords(string connectionString, string tableName, string userName, string password) {
            checkCredentials(userName, password);
            return new DbOperator(connectionString).GetTotalRecords(tableName);
        }

        [WebMethod]
        public int GetTotalRecordsWhere(string connectionString, string tableName, string where, string userName, string password) {
            checkCredentials(userName, password);
            return new DbOperator(connectionString).GetTotalRecordsWhere(tableName, where);
        }

        [WebMethod]
        public DataTable GetData(string connectionString, string tableName, int startRecord, int maxRecords, string userName, string password) {
            checkCredentials(userName, password);
            return new DbOperator(connectionString).GetData(tableName, startRecord, maxRecords);
        }

        [WebMethod]
        public DataTable GetDataWhere(string connectionString, string tableName, string where, int startRecord, int maxRecords, string userName, string password) {
            checkCredentials(userName, password);
            return new DbOperator(connectionString).GetDataWhere(tableName, where, startRecord, maxRecords);
        }

        [WebMethod]
        public DataTable GenerateScript(string connectionString, string userName, string password) {
            checkCredentials(userName, password);
            return new DbOperator(connectionString).GenerateScript();
        }

        [WebMethod]
        public void UpdateStructure(string connectionString, bool updateWholeDB, string[] selectedSourceTables, DataTable scriptTable) {
            new StructureHelper(connectionString, scriptTable, updateWholeDB, selectedSourceTables).UpdateTargetDB();
        }
    }
}
