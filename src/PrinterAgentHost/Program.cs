/*
 * Process entry point that runs the printer agent as the only service in this host, with XML-doc
 * warnings suppressed.
 */
#pragma warning disable 1591

namespace PrinterAgentHost {
    
    
    internal static class Program {

private static void Main() {
 System.ServiceProcess.ServiceBase[] ServicesToRun;
         ServicesToRun = new System.ServiceProcess.ServiceBase[] { 
                new OneStopLocalPrinterAgent_v2.OneStopLocalPrinterAgent()};
         System.ServiceProcess.ServiceBase.Run(ServicesToRun);
}
}
}


#pragma warning restore 1591
