using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using dradaria.agent.framework;

namespace dradaria.agent.module.asset
{
    /// <summary>Connections to the Backup Exec database (BEDB) of a device's SQL Server instance.</summary>
    internal static class BackupExecDatabase
    {
        internal static SqlConnection Open(string ip, string instance, string database, string account, string password)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = string.IsNullOrEmpty(instance) ? ip : ip + @"\" + instance;
            builder.InitialCatalog = string.IsNullOrEmpty(database) ? "BEDB" : database;
            builder.UserID = account;
            builder.Password = password;
            builder.ConnectTimeout = 15;
            SqlConnection connection = new SqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }
    }

    /// <summary>Gives the discovery account read access to the Backup Exec database.</summary>
    public static class CreateBackupExecUser
    {
        public static void Execute(IAgentLog logger, string ip, string account, string password, string instance, string database)
        {
            using (SqlConnection connection = BackupExecDatabase.Open(ip, instance, database, account, password))
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = "IF USER_ID(@user) IS NULL BEGIN DECLARE @sql nvarchar(400) = N'CREATE USER ' + QUOTENAME(@user) + N' FOR LOGIN ' + QUOTENAME(@user); EXEC (@sql); END; " +
                                      "EXEC sp_addrolemember N'db_datareader', @user;";
                command.Parameters.AddWithValue("@user", account);
                command.ExecuteNonQuery();
                if (logger.IsDebugEnabled) logger.DebugFormat("{0}: Backup Exec database user {1} ready", ip, account);
            }
        }
    }

    /// <summary>The Backup Exec jobs of a device, from its job history: one record per job with its last run.</summary>
    public static class BackupExecDiscovery
    {
        public static List<Dictionary<string, string>> DoBackupExecDiscovery(IAgentLog logger, string instance, string account, string password, string database, string ip)
        {
            List<Dictionary<string, string>> jobs = new List<Dictionary<string, string>>();
            using (SqlConnection connection = BackupExecDatabase.Open(ip, instance, database, account, password))
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT h.JobName, h.BackupSetDescription, h.ActualStartTime, h.FinalJobStatus FROM JobHistorySummary h " +
                                      "WHERE h.ActualStartTime = (SELECT MAX(l.ActualStartTime) FROM JobHistorySummary l WHERE l.JobName = h.JobName)";
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, string> job = new Dictionary<string, string>();
                        CimHelper.AddDataValue(job, BackupKeys.DiscoveryType, "BackupExec");
                        CimHelper.AddDataValue(job, BackupKeys.JobName, Convert.ToString(reader[0]));
                        CimHelper.AddDataValue(job, BackupKeys.BackupSet, Convert.ToString(reader[1]));
                        CimHelper.AddDataValue(job, BackupKeys.LastRunTime, reader.IsDBNull(2) ? null : dradaria.agent.framework.util.Utility.FormatTimeString(reader.GetDateTime(2)));
                        CimHelper.AddDataValue(job, BackupKeys.LastRunStatus, Convert.ToString(reader[3]));
                        CimHelper.AddDataValue(job, BackupKeys.TargetURI, ip);
                        jobs.Add(job);
                    }
                }
            }
            if (logger.IsDebugEnabled) logger.DebugFormat("{0}: {1} Backup Exec job(s)", ip, jobs.Count);
            return jobs;
        }
    }
}
