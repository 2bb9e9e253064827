/*
 * Runs a small SNMP agent that answers Get and GetNext requests with host details, a local page
 * counter and a table of logged print jobs, and records print jobs sent to local ports in a SQL
 * Server Compact database. Setup must run after conn is assigned: it gathers the IPv4 and MAC
 * addresses of active Ethernet interfaces, loads the counted printer with GetPrinterMIB and fills
 * the in-memory job list with RefreshJobList. LogJob writes each local-port job to LocalPrintCount
 * and JobHistory, updates the counter and reloads the job list. ListenerThread loops forever on
 * UDP port 161, mapping each requested OID to a numeric index with GetPartialOIDIndex (Get) or
 * GetNextOIDIndex (GetNext); GetContent turns that index into a value. The job list and counter
 * fields are written by LogJob and read by the listener loop, and job rows go out as one string
 * masked by Encode, which Decode reverses.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Data.SqlServerCe;
using System.Collections;
using SnmpSharpNet;

namespace Worker
{
    /// <summary>
    /// The address lists, counter fields and job list are filled by Setup and LogJob and read by
    /// ListenerThread, so the listener only sees data loaded before or during its run.
    /// </summary>
    public class DoWorker
    {
        /// <summary>
        /// Created and bound inside ListenerThread; it is not set before that method runs.
        /// </summary>
        private Socket listeningSocket;
        /// <summary>
        /// Captured at construction; GetContent index 3 reports the time elapsed since then as the
        /// agent's uptime.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// An empty string means no printer has been chosen for counting yet; it is null until
        /// GetPrinterMIB runs inside Setup.
        /// </summary>
        private string PrinterMIBName;
        /// <summary>
        /// Running page total for PrinterMIBName, seeded from the database and increased in memory
        /// by LogJob.
        /// </summary>
        private int PrinterMIBCount;
        /// <summary>
        /// IPv4 address strings in interface enumeration order; the zero-based position is the k
        /// index used by GetContent index 12, and the last entry marks the end of the address table
        /// in GetNextOIDIndex.
        /// </summary>
        private ArrayList IPAddresses = new ArrayList();
        /// <summary>
        /// One PhysicalAddress per active Ethernet interface; entry n-1 is served at the OID ending
        /// in .n, so OIDs run from 1 to Count.
        /// </summary>
        private ArrayList MacAddresses = new ArrayList();
        // Requests that carry another community are dropped unanswered.
        private string ReadCommunity = "public";
        /// <summary>
        /// Used by GetPrinterMIB and RefreshJobList, so it must be open and assigned before Setup;
        /// LogJob uses the connection passed to it instead.
        /// </summary>
        public SqlCeConnection conn;

        /// <summary>
        /// One joined JobHistory and LocalPrintCount row, as served in the SNMP job table.
        /// </summary>
        private class JobRecord
        {
            public string JobName;
            public string Printer;
            public string UserName;
            public string Port;
            public string Computer;
            public int Pages;
            public int Size;
            public DateTime Date;
        }

        /// <summary>
        /// JobRecord entries ordered by Date; the job at position i-1 is served at the OID ending
        /// in .i, and the whole list is replaced on every refresh.
        /// </summary>
        private ArrayList jobs = new ArrayList();

        public DoWorker()
        {
            // Uptime is counted from here, not from when Setup or ListenerThread starts.
            startTime = DateTime.Now;
        }

        /// <summary>
        /// Interfaces are read once here, so addresses added or changed later are not reported
        /// until Setup is run again.
        /// </summary>
        public void Setup()
        {
            try
            {
                //get ip and mac addresses for SNMP
                NetworkInterface[] Interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface I in Interfaces)
                {
                    // Only Ethernet interfaces that are up qualify; wireless or down adapters
                    // contribute no addresses.
                    if (I.NetworkInterfaceType == NetworkInterfaceType.Ethernet & I.OperationalStatus == OperationalStatus.Up)
                    {
                        IPInterfaceProperties Properties = I.GetIPProperties();
                        foreach (UnicastIPAddressInformation UniIPInfo in Properties.UnicastAddresses)
                        {
                            // IPv6 addresses are skipped because the address table builds OIDs
                            // from dotted IPv4 text.
                            if (UniIPInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                IPAddresses.Add(UniIPInfo.Address.ToString());
                            }
                        }
                        // One MAC is added per qualifying interface even when it has no IPv4
                        // address, so the two lists can differ in length.
                        MacAddresses.Add(I.GetPhysicalAddress());
                    }
                }

                //get printer mib
                GetPrinterMIB();

                //refresh the job list
                RefreshJobList();
            }
            catch (Exception ex)
            {
                // Interface errors share this try, so a failure here also skips both database
                // loads and leaves PrinterMIBName null, which makes later LogJob calls fail into
                // their own catch.
                Utils.ErrorLog("Setup : " + ex.Message);
            }
        }

        /// <summary>
        /// Jobs on any other port are ignored completely: nothing is stored and the job list is not
        /// refreshed.
        /// </summary>
        public void LogJob(string JobName, string UserName, string Printer, string Port, string Computer, int Pages, int size, SqlCeConnection conn)
        {
            try
            {
                // Port names are matched by case-insensitive prefix, so "usb001" and "LPT1:" both
                // count as local.
                if (Port.StartsWith("LPT", StringComparison.InvariantCultureIgnoreCase) | Port.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase) | Port.StartsWith("USB", StringComparison.InvariantCultureIgnoreCase))
                {
                    bool InPrinterMIB = false;
                    // The first local job seen while no printer is chosen claims the counter slot,
                    // and later jobs add pages only when their printer name matches exactly; pages
                    // on other printers leave the counter alone.
                    if (PrinterMIBName.Length == 0)
                    {
                        InPrinterMIB = true;
                        PrinterMIBName = Printer;
                        PrinterMIBCount = Pages;
                    }
                    else if (Printer == PrinterMIBName)
                    {
                        PrinterMIBCount += Pages;
                    }

                    // Zero stands for not found; JobHistory is written only when a positive
                    // PrinterID was found.
                    int printerid = 0;
                    //look for the printer
                    SqlCeCommand cmd = conn.CreateCommand();
                    cmd.CommandType = System.Data.CommandType.Text;
                    // A printer row is keyed by both printer name and computer, so the same
                    // printer name on two computers gets two rows.
                    cmd.CommandText = "SELECT * FROM LocalPrintCount WHERE  Printer = @Printer AND Computer = @Computer";
                    cmd.Parameters.Add("@Printer", System.Data.SqlDbType.NVarChar).Value = Printer;
                    cmd.Parameters.Add("@Computer", System.Data.SqlDbType.NVarChar).Value = Computer;
                    SqlCeDataReader reader = cmd.ExecuteReader(); //it it is there update it
                    if (reader.Read())
                    {
                        // The stored total plus this job's pages, e.g. 120 stored and 5 printed
                        // gives 125 written back.
                        int tmp = (int)reader["PageCount"];
                        tmp = tmp + Pages;
                        printerid = (int)reader["PrinterID"];

                        // The update runs while the reader is still open, using values already
                        // copied out of the current row.
                        SqlCeCommand cmd1 = conn.CreateCommand();
                        cmd1.CommandType = System.Data.CommandType.Text;
                        cmd1.CommandText = "UPDATE LocalPrintCount SET PageCount = @PageCount WHERE  PrinterID = @PrinterID";
                        cmd1.Parameters.Add("@PrinterID", System.Data.SqlDbType.Int).Value = printerid;
                        cmd1.Parameters.Add("@PageCount", System.Data.SqlDbType.Int).Value = tmp;
                        cmd1.ExecuteNonQuery();
                        cmd1.Dispose();
                    }
                    else  // if not insert it
                    {
                        // InPrinterMIB is stored only on insert and is true only when this same
                        // call claimed the counter slot; an existing row keeps its flag.
                        SqlCeCommand cmd1 = conn.CreateCommand();
                        cmd1.CommandType = System.Data.CommandType.Text;
                        cmd1.CommandText = "INSERT INTO LocalPrintCount (Printer, Port, Computer , PageCount, InPrinterMIB) VALUES (@Printer, @Port,@computer, @PageCount, @InPrinterMIB)";
                        cmd1.Parameters.Add("@Printer", System.Data.SqlDbType.NVarChar).Value = Printer;
                        cmd1.Parameters.Add("@Port", System.Data.SqlDbType.NVarChar).Value = Port;
                        cmd1.Parameters.Add("@Computer", System.Data.SqlDbType.NVarChar).Value = Computer;
                        cmd1.Parameters.Add("@PageCount", System.Data.SqlDbType.Int).Value = Pages;
                        cmd1.Parameters.Add("@InPrinterMIB", System.Data.SqlDbType.Bit).Value = InPrinterMIB;
                        cmd1.ExecuteNonQuery();
                        cmd1.Dispose();

                        // The first reader must be closed before the same command is run again to
                        // fetch the PrinterID the database generated for the new row.
                        reader.Close();
                        reader = cmd.ExecuteReader(); //query for the new printer and get the id
                        if (reader.Read())
                        {
                            printerid = (int)reader["PrinterID"];
                        }
                    }
                    reader.Close();
                    cmd.Dispose();

                    // Skips the history row if the re-query after insert found nothing.
                    if (printerid > 0)
                    {
                        //save the job details
                        SqlCeCommand cmd2 = conn.CreateCommand();
                        cmd2.CommandType = System.Data.CommandType.Text;
                        cmd2.CommandText = "INSERT INTO JobHistory (JobName, UserName , PrinterID, Pages, size, Date)   Values  (@JobName, @UserName , @PrinterID, @Pages, @size, @Date)";
                        cmd2.Parameters.Add("@JobName", System.Data.SqlDbType.NVarChar).Value = JobName;
                        cmd2.Parameters.Add("@UserName", System.Data.SqlDbType.NVarChar).Value = UserName;
                        cmd2.Parameters.Add("@PrinterID", System.Data.SqlDbType.Int).Value = printerid;
                        cmd2.Parameters.Add("@Pages", System.Data.SqlDbType.Int).Value = Pages;
                        cmd2.Parameters.Add("@size", System.Data.SqlDbType.Int).Value = size;
                        // The date stored is when LogJob ran, not a time supplied by the caller.
                        cmd2.Parameters.Add("@Date", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                        cmd2.ExecuteNonQuery();
                        cmd2.Dispose();
                    }

                    // Reloads the whole job list so the SNMP job table includes the row just
                    // written.
                    RefreshJobList();
                }
            }
            catch (Exception ex)
            {
                // Any database error is logged and swallowed, so the caller cannot tell whether
                // the job was stored.
                Utils.ErrorLog("LogJob : " + ex.Message);
            }
        }

        /// <summary>
        /// Meant to run on its own thread: it never returns unless creating or binding the socket
        /// throws, which is logged by the outer catch.
        /// </summary>
        public void ListenerThread()
        {
            try
            {
                listeningSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // ReceiveFrom is only called when data is already waiting, so this timeout just
                // bounds a read that would otherwise block.
                listeningSocket.ReceiveTimeout = 2000;
                IPEndPoint ipepServer = new IPEndPoint(IPAddress.Any, 161);
                // Binds every local IPv4 address on the standard SNMP port; if another process
                // holds the port, Bind throws and the thread ends after logging.
                listeningSocket.Bind(ipepServer);

                // The buffer is reused for every datagram; only the first nBytesReceived bytes are
                // decoded.
                byte[] receivebytes = new byte[4096];
                int nBytesReceived = 0;

                while (true)
                {
                    try
                    {
                        // Polling Available with a short sleep keeps the loop from blocking, at
                        // the cost of handling at most one datagram per pass.
                        if (listeningSocket.Available > 0)
                        {
                            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                            nBytesReceived = listeningSocket.ReceiveFrom(receivebytes, ref ep);
                            // The packet is first decoded as version 1 only to read its Version
                            // field; the matching type is then decoded again to get the community.
                            SnmpPacket requestpacket = new SnmpV1Packet();
                            SnmpV1Packet packetv1 = new SnmpV1Packet();
                            SnmpV2Packet packetv2 = new SnmpV2Packet();
                            // Stays empty for any version other than 1 or 2c, so such requests
                            // never match ReadCommunity and get no reply.
                            string community = "";
                            requestpacket.decode(receivebytes, nBytesReceived);
                            if (requestpacket.Version == SnmpVersion.Ver1)
                            {
                                packetv1.decode(receivebytes, nBytesReceived);
                                community = packetv1.Community.ToString();
                            }
                            else if (requestpacket.Version == SnmpVersion.Ver2)
                            {
                                packetv2.decode(receivebytes, nBytesReceived);
                                community = packetv2.Community.ToString();
                            }
                            if (community == ReadCommunity && requestpacket.Pdu != null && requestpacket.Pdu.VbList != null)
                            {
                                // Replies are always built as version 1 packets, echoing the
                                // request id and community even when the request was version 2c.
                                SnmpPacket replypacket = new SnmpV1Packet(community);
                                replypacket.Pdu.Type = PduType.Response;
                                replypacket.Pdu.RequestId = requestpacket.Pdu.RequestId;
                                replypacket.Pdu.ErrorStatus = 0;
                                if (requestpacket.Pdu.Type == PduType.Get)
                                {
                                    // Each requested variable is answered independently: known
                                    // OIDs add a value while unknown ones set the error status, so
                                    // one reply can carry both.
                                    foreach (Vb vb in requestpacket.Pdu.VbList)
                                    {
                                        string oid = vb.Oid.ToString();
                                        Vb item = new Vb();
                                        int k = GetPartialOIDIndex(oid);
                                        int j = 1;
                                        // A MAC OID is only valid if its last part parses to
                                        // 1..MacAddresses.Count; with two MACs, an OID ending in
                                        // .3 or a non-numeric ending becomes -1 and is answered
                                        // with an error.
                                        if (k == 11 && !(int.TryParse(oid.Substring(oid.LastIndexOf('.') + 1), out j) && j >= 1 && j <= MacAddresses.Count))
                                        {
                                            k = -1;
                                        }
                                        // GetPartialOIDIndex returns 1 to 16 or -1, so every known
                                        // OID reaches GetContent here.
                                        if (k >= 0 & k < 18)
                                        {
                                            if (GetContent(k, oid, ref item, 1, 1, j))
                                            {
                                                replypacket.Pdu.VbList.Add(item);
                                            }
                                        }
                                        else if (k == -1)
                                        {
                                            // Error status 2 is noSuchName in SNMPv1; the reply
                                            // still carries any values already added.
                                            replypacket.Pdu.ErrorStatus = 2;
                                        }
                                    }
                                }
                                else if (requestpacket.Pdu.Type == PduType.GetNext)
                                {
                                    // Only the first variable of a GetNext request is answered;
                                    // any others in the same request are ignored.
                                    Vb vb = requestpacket.Pdu.VbList[0];
                                    string NextOid = vb.Oid.ToString();
                                    int i = 0, j = 0, k = 0;
                                    // Updates NextOid to the OID being returned, and sets i, k or
                                    // j to the job, address or MAC position when the next item is
                                    // a table row.
                                    int nextoidIndex = GetNextOIDIndex(ref NextOid, ref i, ref k, ref j);
                                    Vb item = new Vb();
                                    // An index of 0 means no successor was found; GetContent
                                    // returns false for it, nothing is added and no reply is sent.
                                    if (nextoidIndex >= 0 & nextoidIndex < 18)
                                    {
                                        if (GetContent(nextoidIndex, NextOid, ref item, i, k, j))
                                        {
                                            replypacket.Pdu.VbList.Add(item);
                                        }
                                    }
                                    else if (nextoidIndex == -1)
                                    {
                                        replypacket.Pdu.ErrorStatus = 2;
                                    }
                                }
                                // Sends a reply only when there is a value or an error to report,
                                // so a request that matches nothing known gets no answer at all.
                                if (replypacket.Pdu.VbList.Count > 0 | replypacket.Pdu.ErrorStatus > 0)
                                {
                                    byte[] replybytes = replypacket.encode();
                                    listeningSocket.SendTo(replybytes, ep);
                                }
                            }
                        }
                    }
                    catch { }
                    // Also runs after each handled packet; exceptions from a bad packet are
                    // swallowed by the empty catch above, so the loop keeps going.
                    Thread.Sleep(20);
                }
            }
            catch (Exception ex)
            {
                // Reached only when creating the socket or binding it fails.
                Utils.ErrorLog("ListenerThread : " + ex.Message);
            }
        }

        /// <summary>
        /// Sets item.Oid to Key in every case; i is the 1-based job number, k the 0-based address
        /// position and j the 1-based MAC number, and each is used only by its own index.
        /// </summary>
        private bool GetContent(int OIDIndex, string Key, ref Vb item, int i, int k, int j)
        {
            bool res = false;
            item.Oid = new Oid(Key);
            if (OIDIndex == 1)
            {
                item.Value = new OctetString("OneStop Local Printer Agent");
                res = true;
            }
            else if (OIDIndex == 2)
            {
                item.Value = new Oid("1.3.6.1.4.1.27368");
                res = true;
            }
            else if (OIDIndex == 3)
            {
                // Uptime in TimeTicks, which count hundredths of a second; for example, 90 seconds
                // after construction gives 90 * 100 = 9000 ticks.
                TimeSpan span = DateTime.Now - startTime;
                uint t = (uint)span.TotalSeconds;
                item.Value = new TimeTicks(t * 100);
                res = true;
            }
            else if (OIDIndex == 4)
            {
                item.Value = new OctetString("");
                res = true;
            }
            else if (OIDIndex == 5)
            {
                item.Value = new OctetString("");
                res = true;
            }
            else if (OIDIndex == 6)
            {
                item.Value = new OctetString(Environment.MachineName);
                res = true;
            }
            else if (OIDIndex == 7)
            {
                item.Value = new Integer32(0);
                res = true;
            }
            else if (OIDIndex == 8)
            {
                // Reports how many MACs were collected, which is also the number of rows in the
                // MAC table.
                item.Value = new Integer32(MacAddresses.Count);
                res = true;
            }
            else if (OIDIndex == 9)
            {
                // Empty until a printer is claimed.
                item.Value = new OctetString(PrinterMIBName);
                res = true;
            }
            else if (OIDIndex == 10)
            {
                item.Value = new Counter32(PrinterMIBCount.ToString());
                res = true;
            }
            else if (OIDIndex == 11)
            {
                // j is 1-based, so j = 1 reads the first collected address; the callers check the
                // range first.
                PhysicalAddress phy = (PhysicalAddress)MacAddresses[j - 1];
                byte[] bytes = phy.GetAddressBytes();
                item.Value = new OctetString(bytes);
                res = true;
            }
            else if (OIDIndex == 12)
            {
                // k is a zero-based position, unlike i and j.
                item.Value = new IpAddress(IPAddresses[k].ToString());
                res = true;
            }
            else if (OIDIndex == 13)
            {
                string message;
                // A new generator on each call supplies the four-character random fields mixed
                // into the record.
                Random random = new Random();
                // Fields are joined with "||||" in a fixed order: random, computer, random,
                // printer, random, user, job name, date, time of day, pages, port, random, size; a
                // reader that splits on the separator depends on this order.
                message = RNDString(random, 4) + "||||" + ((JobRecord)jobs[i - 1]).Computer + "||||" +
                    RNDString(random, 4) + "||||" + ((JobRecord)jobs[i - 1]).Printer + "||||" +
                    RNDString(random, 4) + "||||" + ((JobRecord)jobs[i - 1]).UserName + "||||" +
                    ((JobRecord)jobs[i - 1]).JobName + "||||" + ((JobRecord)jobs[i - 1]).Date.Date.ToString() + "||||" +
                    ((JobRecord)jobs[i - 1]).Date.TimeOfDay.ToString() + "||||" + ((JobRecord)jobs[i - 1]).Pages.ToString() + "||||" +
                    ((JobRecord)jobs[i - 1]).Port + "||||" + RNDString(random, 4) + "||||" + ((JobRecord)jobs[i - 1]).Size.ToString();

                // The whole record is masked with Encode; Decode with the same mask and table
                // reverses it.
                message = Worker.DoWorker.Encode(message);

                item.Value = new OctetString(message);
                res = true;
            }
            else if (OIDIndex == 14)
            {
                item.Value = new OctetString(((JobRecord)jobs[i - 1]).JobName);
                res = true;
            }
            else if (OIDIndex == 15)
            {
                item.Value = new OctetString("");
                res = true;
            }
            else if (OIDIndex == 16)
            {
                item.Value = new OctetString("");
                res = true;
            }
            // False for index 0 and any value not handled above, which the listener treats as
            // nothing to add.
            return res;

        }

        /// <summary>
        /// Walk order: the values from index 1 to 8, then the MAC rows, the IPv4 address rows, the
        /// printer name, the page counter and the job rows, ending with noSuchName after the last
        /// job. Returns 0 when the OID has no known successor.
        /// </summary>
        private int GetNextOIDIndex(ref string NextOid, ref int i, ref int k, ref int j)
        {
            int index = 0;
            // A walk starting from "0.0" begins at the first object of the walk.
            if (NextOid == "0.0")
            {
                index = 1;
                NextOid = "1.3.6.1.2.1.1.1.0";
            }
            else if (NextOid == "1.3.6.1.2.1.1.1.0" || NextOid == Left("1.3.6.1.2.1.1.2", 0, NextOid.Length))
            {
                // Left(x, 0, n) returns the first n characters of x, or all of x when it is no
                // longer than n, so each test matches either the previous instance or any prefix
                // of the next column. For example, "1.3.6.1.2.1.1.2" matches and returns
                // "1.3.6.1.2.1.1.2.0".
                index = 2;
                NextOid = "1.3.6.1.2.1.1.2.0";
            }
            else if (NextOid == "1.3.6.1.2.1.1.2.0" || NextOid == Left("1.3.6.1.2.1.1.3", 0, NextOid.Length))
            {
                index = 3;
                NextOid = "1.3.6.1.2.1.1.3.0";
            }
            else if (NextOid == "1.3.6.1.2.1.1.3.0" || NextOid == Left("1.3.6.1.2.1.1.4", 0, NextOid.Length))
            {
                index = 4;
                NextOid = "1.3.6.1.2.1.1.4.0";
            }
            else if (NextOid == "1.3.6.1.2.1.1.4.0" || NextOid == Left("1.3.6.1.2.1.1.5", 0, NextOid.Length))
            {
                index = 5;
                NextOid = "1.3.6.1.2.1.1.5.0";
            }
            else if (NextOid == "1.3.6.1.2.1.1.5.0" || NextOid == Left("1.3.6.1.2.1.1.6", 0, NextOid.Length))
            {
                index = 6;
                NextOid = "1.3.6.1.2.1.1.6.0";
            }
            else if (NextOid == "1.3.6.1.2.1.1.6.0" || NextOid == Left("1.3.6.1.2.1.1.7", 0, NextOid.Length))
            {
                index = 7;
                NextOid = "1.3.6.1.2.1.1.7.0";
            }
            else if (NextOid == "1.3.6.1.2.1.1.7.0" || NextOid == Left("1.3.6.1.2.1.2.1", 0, NextOid.Length))
            {
                // After index 7 the walk jumps to the interface count, index 8.
                index = 8;
                NextOid = "1.3.6.1.2.1.2.1.0";
            }
            else if (NextOid == "1.3.6.1.2.1.4.20.1.1." + IPAddresses[IPAddresses.Count - 1].ToString() || NextOid == Left("1.3.6.1.2.1.25.3.2.1.3", 0, NextOid.Length))
            {
                // Reached after the last IPv4 address; this indexing throws when no IPv4 addresses
                // were collected, and the listener's empty catch then drops the request.
                index = 9;
                NextOid = "1.3.6.1.2.1.25.3.2.1.3.1";
            }
            else if (NextOid == "1.3.6.1.2.1.25.3.2.1.3.1" || NextOid == Left("1.3.6.1.2.1.43.10.2.1.4", 0, NextOid.Length))
            {
                // After the printer name comes the page counter.
                NextOid = "1.3.6.1.2.1.43.10.2.1.4.1";
                index = 10;
            }
            else if (NextOid == "1.3.6.1.2.1.2.1.0" || NextOid == Left("1.3.6.1.2.1.2.2.1.6", 0, NextOid.Length) || (NextOid.StartsWith("1.3.6.1.2.1.2.2.1.6") & NextOid != "1.3.6.1.2.1.2.2.1.6." + MacAddresses.Count.ToString()))
            {
                // Handles the interface count, the MAC column prefix and every MAC row but the
                // last. With two MACs, ".1" gives j = 2 and the row ".2"; the last row falls to
                // the next branch instead.
                j = 1;
                if (NextOid.StartsWith("1.3.6.1.2.1.2.2.1.6."))
                {
                    string test = NextOid.Substring(NextOid.LastIndexOf('.') + 1);
                    if (test.Length > 0)
                    {
                        // A non-numeric tail makes int.Parse throw, which drops the request in the
                        // listener.
                        j = int.Parse(test) + 1;
                    }
                }

                // If j passes the count, e.g. with no MACs at all, index stays 0 and no reply is
                // sent.
                if (j <= MacAddresses.Count)
                {
                    index = 11;
                    NextOid = "1.3.6.1.2.1.2.2.1.6." + j.ToString();
                }
            }
            else if (NextOid == "1.3.6.1.2.1.2.2.1.6." + MacAddresses.Count.ToString() || NextOid == Left("1.3.6.1.2.1.4.20.1", 0, NextOid.Length) || NextOid.StartsWith("1.3.6.1.2.1.4.20.1"))
            {
                // Handles the last MAC row and the address column. k is where the next address
                // sits: 0 when starting the column, otherwise the position just after the address
                // named in the OID.
                k = 0;
                if (NextOid.StartsWith("1.3.6.1.2.1.4.20.1.1"))
                {
                    try
                    {
                        // Removes the 21-character prefix "1.3.6.1.2.1.4.20.1.1." to leave the
                        // address text; an OID shorter than that throws here and k stays 0.
                        string Check = NextOid.Remove(0, 21);
                        // IndexOf gives -1 for an unknown address, so k becomes 0 and the walk
                        // restarts at the first address; for the address at position p, k = p + 1
                        // selects the one after it.
                        k = IPAddresses.IndexOf(Check) + 1;
                    }
                    catch { }
                }

                if (k < IPAddresses.Count)
                {
                    index = 12;
                    NextOid = "1.3.6.1.2.1.4.20.1.1." + IPAddresses[k].ToString();
                }
            }
            else if (NextOid == "1.3.6.1.2.1.43.10.2.1.4.1" || NextOid == Left("1.3.6.1.4.1.27368.3.1", 0, NextOid.Length) || (NextOid.StartsWith("1.3.6.1.4.1.27368.3.1") & NextOid != "1.3.6.1.4.1.27368.3.1." + jobs.Count.ToString()))
            {
                // After the page counter the walk enters the job table; with no jobs it ends with
                // noSuchName.
                if (jobs.Count > 0)
                {
                    i = 1;
                    if (NextOid.StartsWith("1.3.6.1.4.1.27368.3.1."))
                    {
                        string test = NextOid.Substring(NextOid.LastIndexOf('.') + 1);
                        if (test.Length > 0)
                        {
                            // Rows are numbered from 1, so an OID ending in .2 gives i = 3; a
                            // non-numeric tail throws here.
                            i = int.Parse(test) + 1;
                        }
                    }

                    if (i <= jobs.Count)
                    {
                        index = 13;
                        NextOid = "1.3.6.1.4.1.27368.3.1." + i.ToString();
                    }
                }
                else
                {
                    index = -1;
                }
            }
            else if (NextOid == "1.3.6.1.4.1.27368.3.1." + jobs.Count.ToString())
            {
                // The OID of the last job ends the walk with noSuchName.
                index = -1;
            }
            else
            {
                // Any other OID has no successor, and the listener sends no reply.
                index = 0;
            }
            return index;
        }

        /// <summary>
        /// Used for Get. Most values need the exact instance OID, while the printer name, page
        /// counter and MAC columns match by prefix; 13 and 14 are never returned.
        /// </summary>
        private int GetPartialOIDIndex(string oid)
        {
            int idx;
            if (oid == "1.3.6.1.2.1.1.1.0")
            {
                idx = 1;
            }
            else if (oid == "1.3.6.1.2.1.1.2.0")
            {
                idx = 2;
            }
            else if (oid == "1.3.6.1.2.1.1.3.0")
            {
                idx = 3;
            }
            else if (oid == "1.3.6.1.2.1.1.4.0")
            {
                idx = 4;
            }
            else if (oid == "1.3.6.1.2.1.1.5.0")
            {
                idx = 5;
            }
            else if (oid == "1.3.6.1.2.1.1.6.0")
            {
                idx = 6;
            }
            else if (oid == "1.3.6.1.2.1.1.7.0")
            {
                idx = 7;
            }
            else if (oid == "1.3.6.1.2.1.2.1.0")
            {
                idx = 8;
            }
            else if (oid.StartsWith("1.3.6.1.2.1.25.3.2.1.3.1"))
            {
                oid = "1.3.6.1.2.1.25.3.2.1.3.1";
                // Any OID beginning with this prefix, even with extra parts, returns the printer
                // name.
                idx = 9;
            }
            else if (oid.StartsWith("1.3.6.1.2.1.43.10.2.1.4.1"))
            {
                oid = "1.3.6.1.2.1.43.10.2.1.4.1.1";
                idx = 10;
            }
            else if (oid.StartsWith("1.3.6.1.2.1.2.2.1.6."))
            {
                // The MAC number is checked by the caller, not here.
                idx = 11;
            }
            else if (oid == "1.3.6.1.2.1.4.20.1.1")
            {
                // Only the bare column OID matches, not an OID with an address appended.
                idx = 12;
            }
            else if (oid == "1.3.6.1.2.1.43.5.1.1.17.1")
            {
                idx = 15;
            }
            else if (oid == "1.3.6.1.2.1.43.16.5.1.2.1.1")
            {
                idx = 16;
            }
            else
            {
                // -1 makes the caller answer with noSuchName.
                idx = -1;
            }
            return idx;
        }

        /// <summary>
        /// Returns test unchanged when len is at least its length, so the prefix tests in
        /// GetNextOIDIndex fall back to exact comparison for longer OIDs.
        /// </summary>
        private string Left(string test, int start, int len)
        {
            string res = test;
            if (test.Length > len)
            {
                res = test.Substring(start, len);
            }
            return res;
        }

        /// <summary>
        /// Needs conn; only the row flagged InPrinterMIB is read.
        /// </summary>
        private void GetPrinterMIB()
        {
            // Reset first so a failed or empty query still leaves the empty-string "not chosen"
            // state that LogJob checks.
            PrinterMIBName = "";
            PrinterMIBCount = 0;

            try
            {
                SqlCeCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.CommandText = "SELECT Printer, PageCount FROM LocalPrintCount WHERE InPrinterMIB = 1";
                SqlCeDataReader reader = cmd.ExecuteReader();
                // If several rows are flagged, only the first one returned is used.
                if (reader.Read())
                {
                    PrinterMIBName = reader["Printer"].ToString();
                    PrinterMIBCount = int.Parse(reader["PageCount"].ToString());
                }
            }
            catch (Exception ex)
            {
                Utils.ErrorLog("GetPrinterMIB : " + ex.Message);
            }
        }

        /// <summary>
        /// Needs conn; rebuilds the list from the join so each job carries its printer's name, port
        /// and computer.
        /// </summary>
        private void RefreshJobList()
        {
            try
            {
                // The list is cleared before reading, so a failure partway through leaves only the
                // rows read so far.
                jobs.Clear();
                SqlCeCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                // Sorted by Date so job numbers in the SNMP table follow logging order.
                cmd.CommandText = "Select * From JobHistory INNER JOIN LocalPrintCount ON JobHistory.PrinterID = LocalPrintCount.PrinterID ORDER BY Date";
                SqlCeDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    JobRecord job = new JobRecord();
                    job.Computer = reader["Computer"].ToString();
                    job.JobName = reader["JobName"].ToString();
                    job.Printer = reader["Printer"].ToString();
                    job.UserName = reader["UserName"].ToString();
                    job.Port = reader["Port"].ToString();
                    job.Pages = int.Parse(reader["Pages"].ToString());
                    job.Size = int.Parse(reader["Size"].ToString());
                    // The stored date is read back through its text form with DateTime.Parse,
                    // which uses the current culture.
                    job.Date = DateTime.Parse(reader["Date"].ToString());

                    jobs.Add(job);
                }
                reader.Close();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                Utils.ErrorLog("RefreshJobList : " + ex.Message);
            }
        }

        #region Encode/Decode

        /// <summary>
        /// Cycled character by character over the input; Encode and Decode must share it, so
        /// changing it makes earlier output undecodable.
        /// </summary>
        private static string sMASK = "gt8uioSW3rrsfs2wed";//mask to encrypt
        /// <summary>
        /// Each 4-bit value n at rotation position p (0 to 3) is written as the character at n * 4
        /// + p, so the table needs at least 64 entries.
        /// </summary>
        private static string sCONV = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijk.mnopqrstuvwxyz-123456789+/=";//follow a base64 transform

        /// <summary>
        /// Output is two characters per input character: each character is XORed with the next mask
        /// character, offset by the mask length, written as 8 bits and split into two 4-bit halves.
        /// A character whose masked value reaches 256 makes GetBinaryForm throw.
        /// </summary>
        public static string Encode(string data)
        {
            int count = 0;
            string binAux = "";
            //Use the mask to change the data with an xor
            foreach (char c in data)
            {
                int val = (c ^ sMASK[count]) + sMASK.Length;
                // The mask position wraps back to 0 after its last character.
                if (++count >= sMASK.Length) count = 0;
                binAux += GetBinaryForm(val, 8);
            }
            //The xor alterate a char between 0 and 255
            //so we need to base64 encode this 8 bits
            int index = 0;
            string result = "";
            for (int i = 0; i < binAux.Length; i += 4)
            {
                int sub = GetInteger(binAux.Substring(i, 4));
                // For example, a 4-bit value of 5 at rotation position 2 becomes table entry 5 * 4
                // + 2 = 22; the largest entry used is 15 * 4 + 3 = 63.
                result += Get8Bit(sub * 4 + index);
                if (++index > 3) index = 0;
            }
            return result;
        }

        /// <summary>
        /// Reverses Encode: each character gives back 4 bits, each pair of 4-bit groups gives one
        /// byte, and the mask offset and XOR are undone.
        /// </summary>
        public static string Decode(string data)
        {
            int count = 0;
            string binAux = "";
            //First we need base64 decode the input string
            foreach (char c in data)
            {
                // Subtracting the rotation position and dividing by 4 inverts Encode, e.g. (22 -
                // 2) / 4 = 5; characters missing from the table give -1, which ends up as 0000.
                int val = (GetIndex(c) - count) / 4;
                binAux += GetBinaryForm(val, 4);
                if (++count > 3) count = 0;
            }
            //then use the mask and xor to get back the original data
            int index = 0;
            string result = "";
            for (int i = 0; i < binAux.Length; i += 8)
            {
                // A leftover group shorter than 8 bits, from an odd number of input characters, is
                // dropped.
                if (i + 8 > binAux.Length) break;
                int sub = GetInteger(binAux.Substring(i, 8));
                // Undoes Encode's steps in reverse: subtract the mask length first, then XOR with
                // the same mask character.
                int val = (sub - sMASK.Length) ^ sMASK[index];
                if (++index >= sMASK.Length) index = 0;
                result += new string((char)val, 1);
            }
            return result;
        }

        /// <summary>
        /// Returns -1 for a character not in the table.
        /// </summary>
        private static int GetIndex(char c)
        {
            return sCONV.IndexOf(c);
        }

        private static string Get8Bit(int c)
        {
            if (c > sCONV.Length) return "=";
            return new String(sCONV[c], 1);
        }

        /// <summary>
        /// Builds the binary digits lowest bit first, reverses them, then pads with zeros to the
        /// given width; for example, 37 at 8 bits gives "00100101" and 0 gives "00000000".
        /// </summary>
        private static string GetBinaryForm(int value, int bits)
        {
            string result = "";

            for (; value > 0; value /= 2)
            {
                result += (value % 2);
            }
            string aux = "";
            foreach (char c in result)
            {
                aux = new string(c, 1) + aux;
            }
            result = aux;
            // A value needing more bits than requested gives a negative pad count, which makes the
            // string constructor throw.
            result = new string('0', bits - result.Length) + result;
            return result;
        }

        /// <summary>
        /// Reads a string of 0s and 1s as a base-2 number, e.g. "0101" gives 5.
        /// </summary>
        private static int GetInteger(string binary)
        {
            return Convert.ToInt32(binary, 2);
        }
        #endregion

        #region RandomString functions
        /// <summary>
        /// The length is from 8 to 11, since Random.Next excludes its upper bound.
        /// </summary>
        private static string RNDString(Random random)
        {
            var chars = new char[random.Next(8, 12)];
            string combinedchars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

            for (var i = 0; i < chars.Length; i++)
            {
                int randomIndex = random.Next(0, combinedchars.Length);
                chars[i] = combinedchars[randomIndex];
            }
            return new string(chars);
        }

        /// <summary>
        /// Draws length characters uniformly from the 62 letters and digits, using the caller's
        /// generator so several calls can share one seed.
        /// </summary>
        private static string RNDString(Random random, int length)
        {
            var chars = new char[length];
            string combinedchars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

            for (var i = 0; i < chars.Length; i++)
            {
                int randomIndex = random.Next(0, combinedchars.Length);
                chars[i] = combinedchars[randomIndex];
            }
            return new string(chars);
        }
        #endregion
    }
}
