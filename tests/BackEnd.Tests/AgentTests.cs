using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Printing;
using System.Threading;
using OneStopLocalPrinterAgent_v2;
using SnmpSharpNet;
using Worker;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Makes the protected OnStart and OnStop callable, so the tests can start and stop the service
    /// in this process.
    /// </summary>
    public class Agent : OneStopLocalPrinterAgent
    {
        public void CallOnStart()
        {
            OnStart(new string[0]);
        }

        public void CallOnStop()
        {
            OnStop();
        }
    }

    /// <summary>
    /// The service that the tests share, started once. Before it, another is started and stopped
    /// with a print server that logs only errors; that one's SNMP listener is bound first, so the
    /// shared one's, bound later, is the one that UDP 161 reaches.
    /// </summary>
    public class RunningAgent : IDisposable
    {
        /// <summary>
        /// Both the database file and the event log files sit beside the service assembly, so the
        /// tests read and write there.
        /// </summary>
        public static readonly string Folder = Path.GetDirectoryName(typeof(OneStopLocalPrinterAgent).Assembly.Location);
        public static readonly string Database = Path.Combine(Folder, "OneStopLocalPrinterAgent.sdf");
        public const PrintServerEventLoggingTypes ErrorsAndWarnings = PrintServerEventLoggingTypes.LogPrintingErrorEvents | PrintServerEventLoggingTypes.LogPrintingWarningEvents;
        /// <summary>
        /// These hold the process-wide print server logging setting as read at three moments while
        /// the constructor runs.
        /// </summary>
        public readonly PrintServerEventLoggingTypes ErrorsOnlyWhileRunning, ErrorsOnlyAfterStop, ErrorsAndWarningsWhileRunning;
        private readonly Agent agent = new Agent();

        public RunningAgent()
        {
            // Deleting first makes the start below create the database afresh. Deleting a missing
            // file does not throw.
            File.Delete(Database);
            new PrintServer().EventLog = PrintServerEventLoggingTypes.LogPrintingErrorEvents;
            Agent first = new Agent();
            first.CallOnStart();
            // This returns only once the first service answers on UDP 161. Otherwise it gives up
            // with a SocketException after 21 sends, about 10.5 seconds.
            AgentTests.Request(PduType.Get, "1.3.6.1.2.1.1.1.0");
            ErrorsOnlyWhileRunning = new PrintServer().EventLog;
            first.CallOnStop();
            ErrorsOnlyAfterStop = new PrintServer().EventLog;

            // The shared service starts from errors and warnings, which
            // StartLeavesAnyOtherPrintServerSettingAsItIs expects to find unchanged.
            new PrintServer().EventLog = ErrorsAndWarnings;
            agent.CallOnStart();
            ErrorsAndWarningsWhileRunning = new PrintServer().EventLog;
        }

        public void Dispose()
        {
            agent.CallOnStop();
        }
    }

    public class AgentTests : IClassFixture<RunningAgent>
    {
        private const string LogFile = "Microsoft-Windows-PrintService-Operational.log";
        /// <summary>
        /// The INNER JOIN yields a job only when its printer also has a count row. Where both
        /// tables share a column name, the reader keeps the JobHistory value, since it keeps the
        /// first of any duplicate.
        /// </summary>
        private const string Jobs = "SELECT * FROM JobHistory INNER JOIN LocalPrintCount ON JobHistory.PrinterID = LocalPrintCount.PrinterID WHERE Printer = @Printer";
        private readonly RunningAgent agent;

        public AgentTests(RunningAgent agent)
        {
            this.agent = agent;
        }

        private static void Print(string id, string printer, string port, string pages)
        {
            // The first field becomes the event id and the rest become properties in order: "5",
            // document, user, computer, printer, port, size, then pages. For example,
            // "Report.docx" is property 1 and the page count is property 7.
            string line = string.Join("\t", id, "5", "Report.docx", "alice", @"\\PC1", printer, port, "20480", pages);
            // The trailing newline matters, because the watcher only hands on complete lines.
            File.AppendAllText(Path.Combine(RunningAgent.Folder, LogFile), line + "\n");
        }

        private static List<string> Rows(string sql, string printer, params string[] columns)
        {
            List<string> rows = new List<string>();
            using (SqlCeConnection connection = new SqlCeConnection(string.Format("DataSource=\"{0}\"", RunningAgent.Database)))
            {
                connection.Open();
                SqlCeCommand command = new SqlCeCommand(sql, connection);
                command.Parameters.Add("@Printer", SqlDbType.NVarChar).Value = printer;
                SqlCeDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Each row becomes the chosen columns joined by '|'. For example, JobName,
                    // UserName, Pages and Size give "Report.docx|alice|3|20480".
                    rows.Add(string.Join("|", columns.Select(column => reader[column].ToString())));
                }
            }
            return rows;
        }

        private static List<string> WaitForJobs(string printer, int count)
        {
            List<string> jobs = null;
            // The loop tries up to 100 times at 100 ms each, about 10 seconds. It always runs at
            // least once, so it never returns null. If fewer than count rows appear, the last read
            // is returned, and the assert shows the shortfall.
            for (int tries = 0; tries < 100 && (jobs == null || jobs.Count < count); tries++)
            {
                Thread.Sleep(100);
                jobs = Rows(Jobs, printer, "JobName", "UserName", "Pages", "Size");
            }
            return jobs;
        }

        /// <summary>
        /// Sends a v1 request with request id 42 and one binding whose value is Null. Each attempt
        /// encodes the packet again.
        /// </summary>
        public static Pdu Request(PduType type, string oid, string community = "public")
        {
            SnmpV1Packet request = new SnmpV1Packet(community);
            request.Pdu.Type = type;
            request.Pdu.RequestId = 42;
            request.Pdu.VbList.Add(new Vb { Oid = new Oid(oid) });
            using (UdpClient client = new UdpClient())
            {
                // A receive that waits past 500 ms throws SocketException. The filter below
                // swallows the first 20 of these, and the 21st escapes to the caller.
                client.Client.ReceiveTimeout = 500;
                for (int tries = 0; ; tries++)
                {
                    byte[] bytes = request.encode();
                    client.Send(bytes, bytes.Length, "127.0.0.1", 161);
                    try
                    {
                        IPEndPoint from = null;
                        byte[] reply = client.Receive(ref from);
                        SnmpV1Packet response = new SnmpV1Packet();
                        response.decode(reply, reply.Length);
                        return response.Pdu;
                    }
                    catch (SocketException) when (tries < 20)
                    {
                    }
                }
            }
        }

        [Fact]
        public void StartCreatesTheDatabaseAndSwitchesAnErrorsOnlyPrintServerToSuccessEventsUntilStop()
        {
            Assert.Empty(Rows("SELECT * FROM LocalPrintCount WHERE Printer = @Printer", "none"));
            Assert.Empty(Rows("SELECT * FROM JobHistory WHERE JobName = @Printer", "none"));
            // While running, an errors-only server was switched to success events, and the stop
            // put errors-only back.
            Assert.Equal(PrintServerEventLoggingTypes.LogPrintingSuccessEvents, agent.ErrorsOnlyWhileRunning);
            Assert.Equal(PrintServerEventLoggingTypes.LogPrintingErrorEvents, agent.ErrorsOnlyAfterStop);
        }

        [Fact]
        public void StartLeavesAnyOtherPrintServerSettingAsItIs()
        {
            Assert.Equal(RunningAgent.ErrorsAndWarnings, agent.ErrorsAndWarningsWhileRunning);
        }

        [Fact]
        public void PrintEventOnAUsbPortIsRecorded()
        {
            Print("307", "Record Printer", "USB001", "3");
            Assert.Equal(new[] { "Report.docx|alice|3|20480" }, WaitForJobs("Record Printer", 1));
            Assert.Equal(new[] { @"USB001|\\PC1|3" }, Rows("SELECT * FROM LocalPrintCount WHERE Printer = @Printer", "Record Printer", "Port", "Computer", "PageCount"));
        }

        [Fact]
        public void SecondJobOnTheSamePrinterAndComputerAddsItsPages()
        {
            Print("307", "Busy Printer", "COM1", "3");
            Print("307", "Busy Printer", "COM1", "4");
            // Both jobs are awaited first, so the page count has taken both: 3 + 4 gives 7.
            Assert.Equal(2, WaitForJobs("Busy Printer", 2).Count);
            Assert.Equal(new[] { "7" }, Rows("SELECT * FROM LocalPrintCount WHERE Printer = @Printer", "Busy Printer", "PageCount"));
        }

        [Fact]
        public void EventsThatAreNotLocalJobsOrHaveNoPageCountAreSkippedAndLaterJobsAreStored()
        {
            // Ports starting with \\ or IP_, event id 308 and a non-numeric page count must not be
            // stored. Lines are handled in order on one thread, so once Later Printer appears, the
            // four before it have been seen.
            Print("307", "Remote Printer", @"\\server\queue", "1");
            Print("307", "Network Printer", "IP_10.0.0.5", "1");
            Print("308", "Other Event Printer", "USB001", "1");
            Print("307", "Bad Count Printer", "USB001", "many");
            Print("307", "Later Printer", "LPT1", "1");
            Assert.Single(WaitForJobs("Later Printer", 1));
            foreach (string printer in new[] { "Remote Printer", "Network Printer", "Other Event Printer", "Bad Count Printer" })
            {
                Assert.Empty(Rows("SELECT * FROM LocalPrintCount WHERE Printer = @Printer", printer, "Printer"));
            }
        }

        [Fact]
        public void GetAnswersSysDescr()
        {
            Pdu reply = Request(PduType.Get, "1.3.6.1.2.1.1.1.0");
            Assert.Equal(PduType.Response, reply.Type);
            Assert.Equal(42, reply.RequestId);
            Assert.Equal("OneStop Local Printer Agent", reply.VbList[0].Value.ToString());
            // A wrong community gets no reply at all, so Request throws after its retries, about
            // 10.5 seconds.
            Assert.Throws<SocketException>(() => Request(PduType.Get, "1.3.6.1.2.1.1.1.0", "private"));
        }

        [Fact]
        public void GetOfAnOidThatIsNotServedAnswersNoSuchName()
        {
            Pdu reply = Request(PduType.Get, "1.3.6.1.2.1.99.0");
            // An error status of 2 is SNMP noSuchName, and the reply carries no bindings.
            Assert.Equal(2, reply.ErrorStatus);
            Assert.Empty(reply.VbList);
        }

        [Fact]
        public void GetNextWalksFromThePageCountThroughTheJobEntriesToNoSuchName()
        {
            Print("307", "Walk Printer", "USB002", "9");
            List<string[]> entries = new List<string[]>();
            // Each pass restarts the walk from the page count OID and clears the entries. Passes
            // repeat until the new job shows up, about 10 seconds at most.
            for (int tries = 0; tries < 100 && !entries.Any(entry => entry[3] == "Walk Printer"); tries++)
            {
                Thread.Sleep(100);
                entries.Clear();
                Pdu reply = Request(PduType.GetNext, "1.3.6.1.2.1.43.10.2.1.4.1");
                while (reply.ErrorStatus == 0)
                {
                    string oid = reply.VbList[0].Oid.ToString();
                    // Job entries must come in one unbroken sequence numbered from 1. GetNext on
                    // entry N must lead to entry N + 1 until the walk ends with noSuchName.
                    Assert.Equal("1.3.6.1.4.1.27368.3.1." + (entries.Count + 1), oid);
                    // Each entry's value is decoded with DoWorker.Decode and then split on "||||".
                    // The printer's name sits at index 3.
                    entries.Add(DoWorker.Decode(reply.VbList[0].Value.ToString()).Split(new[] { "||||" }, StringSplitOptions.None));
                    reply = Request(PduType.GetNext, oid);
                }
                Assert.Equal(2, reply.ErrorStatus);
            }
            string[] job = entries.Single(entry => entry[3] == "Walk Printer");
            // The indexes pick computer (1), user (5), document (6), pages (9), port (10) and size
            // (12) out of the decoded entry.
            Assert.Equal(new[] { @"\\PC1", "alice", "Report.docx", "9", "USB002", "20480" },
                new[] { job[1], job[5], job[6], job[9], job[10], job[12] });
        }

        [Fact]
        public void DecodeGivesBackWhatEncodeWrote()
        {
            // The record contains spaces, backslashes, slashes and colons, so the round trip
            // covers these characters.
            string record = @"aB3d||||\\PC1||||Office Printer||||alice||||Report 1.docx||||12/13/2026 00:00:00||||3||||USB001||||20480";
            Assert.Equal(record, DoWorker.Decode(DoWorker.Encode(record)));
        }
    }
}
