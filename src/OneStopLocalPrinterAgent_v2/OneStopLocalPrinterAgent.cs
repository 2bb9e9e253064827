/*
 * Runs as a Windows service that records print jobs on this machine into a SQL Server Compact
 * database. At start it prepares the database file beside the running assembly, opens one
 * connection, and gives it to a worker. It then subscribes to the print service's operational
 * event log and starts the worker's listener on a background thread. Each matching event record is
 * parsed and passed to the worker's LogJob, together with the shared connection. On stop it
 * disables the watcher, restores the print server's logging setting saved at start, and closes the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.ServiceProcess;
using System.Timers;
using System.Data.SqlServerCe;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Configuration.Install;
using System.Printing;
using System.Diagnostics.Eventing;
using System.Diagnostics.Eventing.Reader;
namespace OneStopLocalPrinterAgent_v2
{
    public class OneStopLocalPrinterAgent : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        private void InitializeComponent()
        {
            this.ServiceName = "OneStopLocalPrinterAgent";
        }
        public OneStopLocalPrinterAgent()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }
        EventLogWatcher eventLogWatcher = null;
        Worker.DoWorker worker = null;
        SqlCeConnection connection = null;
        /// <summary>
        /// Saved at start so that OnStop can put the print server's logging mode back as it found
        /// it.
        /// </summary>
        PrintServerEventLoggingTypes originalEventLogging;
        PrintServer printServer = null;
        protected override void OnStart(string[] args)
        {
            try
            {
                // The database sits in the assembly's own folder, so its location does not depend
                // on the process's working directory.
                string databasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                databasePath += @"\OneStopLocalPrinterAgent.sdf";
                // Runs before the connection is opened, because the connection string points at
                // this same file.
                Worker.Utils.SetupDB(databasePath);
                string connectionString = string.Format("DataSource=\"{0}\"", databasePath);
                connection = new System.Data.SqlServerCe.SqlCeConnection(connectionString);
                connection.Open();
                worker = new Worker.DoWorker();
                // The connection is assigned before Setup runs, and this single open connection is
                // later passed to every LogJob call.
                worker.conn = connection;
                worker.Setup();



                printServer = new PrintServer();
                originalEventLogging = printServer.EventLog;

                // Only these two exact values are replaced. Any other setting is left untouched,
                // and OnStop writes back whatever value was read here.
                if (originalEventLogging == PrintServerEventLoggingTypes.LogPrintingErrorEvents ||
                                originalEventLogging == PrintServerEventLoggingTypes.LogPrintingWarningEvents)
                {
                    printServer.EventLog =
                        PrintServerEventLoggingTypes.LogPrintingSuccessEvents;
                }

                EventLogQuery query = new EventLogQuery("Microsoft-Windows-PrintService/Operational", PathType.LogName);
                
                eventLogWatcher = new EventLogWatcher(query);
                // The handler is attached before the watcher is enabled, so the first records
                // delivered already reach it.
                eventLogWatcher.EventRecordWritten += new EventHandler<EventRecordWrittenEventArgs>(OnPrintEventWritten);
                eventLogWatcher.Enabled = true;
                

                // The thread is a background thread, so it does not keep the process alive once
                // the service ends. Its below-normal priority makes it yield to other work.
                Thread thrd = new Thread(worker.ListenerThread);
                thrd.IsBackground = true;
                thrd.Priority = ThreadPriority.BelowNormal;
                thrd.Start();
            }
            catch (Exception ex)
            {
                // Logged, then thrown on, so the service reports that it failed to start.
                Worker.Utils.ErrorLog("OnStart : " + ex.Message);
                throw;
            }
        }
        protected override void OnStop()
        {
            try
            {
                // Fields that a failed start left null are skipped; the connection is closed
                // last, once the watcher no longer hands it jobs.
                if (eventLogWatcher != null)
                    eventLogWatcher.Enabled = false;
                if (printServer != null)
                {
                    // Written back even when OnStart made no change, because the value saved there
                    // is restored as it is.
                    printServer.EventLog = originalEventLogging;
                    printServer.Dispose();
                }
                if (eventLogWatcher != null)
                    eventLogWatcher.Dispose();
                if (connection != null)
                    connection.Close();
                

            }
            catch (Exception ex)
            {
                Worker.Utils.ErrorLog("OnStop : " + ex.Message);
            }
        }
        void OnPrintEventWritten(object sender, EventRecordWrittenEventArgs e)
        {
            try
            {
                // Records with any other id are ignored, and a null record is skipped rather than
                // read.
                if ((e.EventRecord != null) && (e.EventRecord.Id == 307))
                {
                    string PrinterName;
                    string DocumentOwner;
                    string DocumentName;
                    // The port is read first because it decides whether the remaining properties
                    // are parsed at all.
                    string PortName = e.EventRecord.Properties[5].Value.ToString();
                    // A port starting with two backslashes is a printer shared from another
                    // machine, so only jobs on other ports are recorded.
                    if (!PortName.StartsWith(@"\\"))
                    {                       
                        DocumentName = e.EventRecord.Properties[1].Value.ToString();
                        DocumentOwner = e.EventRecord.Properties[2].Value.ToString();
                        string MachineName = e.EventRecord.Properties[3].Value.ToString();
                        PrinterName = e.EventRecord.Properties[4].Value.ToString();
                        // int.Parse throws on text that is not a whole number or is outside int
                        // range, such as 3000000000. The catch below then logs the error and the
                        // job is not recorded.
                        int TotalJobBytes = int.Parse(e.EventRecord.Properties[6].Value.ToString());
                        int TotalJobPages = int.Parse(e.EventRecord.Properties[7].Value.ToString());
                        // Runs on the event watcher's callback thread and uses the connection
                        // opened in OnStart.
                        worker.LogJob(DocumentName, DocumentOwner, PrinterName, PortName, MachineName, TotalJobPages, TotalJobBytes, connection);
                    }
                 
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here, so the handler never throws back into the
                // watcher.
                Worker.Utils.ErrorLog("EventLogEventRead : " + ex.Message);
            }
        }
    }

    /// <summary>
    /// RunInstaller(true) lets the install tooling find this class and apply its process and
    /// service installers.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.ServiceName = "OneStopLocalPrinterAgent";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});

        }
        public ProjectInstaller()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
