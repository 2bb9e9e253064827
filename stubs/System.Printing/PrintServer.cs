// Stand-in for the Windows print server (System.Printing), which Mono lacks: only the members that
// OneStopLocalPrinterAgent calls. The logging setting is kept for the process, not written anywhere.
namespace System.Printing
{
    [Flags]
    public enum PrintServerEventLoggingTypes
    {
        LogPrintingErrorEvents = 1,
        LogPrintingWarningEvents = 2,
        LogPrintingSuccessEvents = 4
    }

    public class PrintServer : IDisposable
    {
        private static PrintServerEventLoggingTypes eventLog;

        public PrintServerEventLoggingTypes EventLog
        {
            get { return eventLog; }
            set { eventLog = value; }
        }

        /// <summary>
        /// Holds nothing of the server's; the setting stays for the process.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
