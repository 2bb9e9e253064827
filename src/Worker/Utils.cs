/*
 * Creates a SQL Server Compact database file holding a LocalPrintCount and a JobHistory table when
 * the file is missing, and writes error and debug messages to the Windows event log. Failures in
 * setup and in logging are caught here, so none of these methods throws to its caller.
 */
using System;
using System.Diagnostics;

using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Data.Sql;
using System.Runtime.CompilerServices;
using System.Runtime;
using SnmpSharpNet;

namespace Worker
{
    public static class Utils
    {

 
        public static void SetupDB(string Path)
        {
            // The same quoted-path connection string serves both the engine that creates the file
            // and the connection that builds the tables.
            string StrConn =  string.Format("DataSource=\"{0}\"",Path);
            SqlCeConnection cn = new SqlCeConnection(StrConn);
            bool created = false;
            try
            {

                // An existing file is left as it is; its tables are not checked.
                if (!System.IO.File.Exists(Path))
                {

                    using (SqlCeEngine en = new SqlCeEngine(StrConn))
                    {
                        en.CreateDatabase();
                    }
                    // Set only after the file exists, so a failure inside CreateDatabase leaves no
                    // file marked for deletion.
                    created = true;
                    using (cn)
                    {
                        cn.Open();
                        string sql = "CREATE TABLE LocalPrintCount (  Port nvarchar(100) NULL , PageCount int NULL DEFAULT 0, Printer nvarchar(100) NULL, SerialNumber nvarchar(100) NULL, Location nvarchar(100) NULL, Driver nvarchar(100) NULL, ShareName nvarchar(100) NULL, InPrinterMIB bit NULL DEFAULT 0, PrinterID int NOT NULL  IDENTITY (1,1), Computer nvarchar(100) NULL)";

                        SqlCeCommand cmd = new SqlCeCommand(sql, cn);
                        cmd.ExecuteNonQuery();

                        // JobHistory.PrinterID holds a LocalPrintCount identity value, but no
                        // foreign key links the two.
                        sql = "CREATE TABLE JobHistory (   HistoryID int NOT NULL  IDENTITY (1,1), Pages int NULL, Size int NULL, Date datetime NULL, JobName nvarchar(200) NULL, UserName nvarchar(100) NULL, PrinterID int NULL)";

                        cmd = new SqlCeCommand(sql, cn);
                        cmd.ExecuteNonQuery();
                    }

                }

            }
            catch (Exception e)
            {
                // Any failure is only logged; callers get no exception. A database file created here
                // without its tables is removed, so that the next setup creates it again.
                ErrorLog("SetupDB : " + e.Message);
                if (created)
                    System.IO.File.Delete(Path);
            }
            finally
            {
                // Runs on every path, including when the file already existed and the connection
                // was never opened.
                cn.Close();
            }
        }




        public static void ErrorLog(string Message)
        {
            try
            {
                string Source = "OneStop Local Printer Agent";
                // Any exception while writing is swallowed, so a logging failure never reaches the
                // caller.
                EventLog.WriteEntry(Source, Message, EventLogEntryType.Error, 0);
            }
            catch
            { }

        
        }
        public static void DebugLog(bool debug, string Message)
        {
            try{
            string Source = "OneStopLocalPrinterAgent";
            // Nothing is written unless the caller passes true.
            if (debug)
            {
                EventLog.WriteEntry(Source, Message, EventLogEntryType.Information, 0);
            }
            }catch
            { }
        }
    }
}
