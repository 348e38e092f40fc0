/*
 * Sets the process-wide SSL/TLS protocol for outgoing connections from the SecurityProtocol app
 * setting and may also enable Expect100Continue. It then runs one PelneLin service, built from the
 * command-line arguments, under the Windows service host.
 */
using System;
using System.Configuration;
using System.Net;
using System.ServiceProcess;
using System.Timers;

namespace PelneLin
{
    static class Program
    {
        static void Main(string[] args)
        {
            // A missing setting counts as empty, so the string calls below never see null.
            string securityProtocol = ConfigurationManager.AppSettings["SecurityProtocol"];
            if (securityProtocol == null)
                securityProtocol = "";

            // Expect100Continue is turned on only when a protocol is configured. The flag is
            // compared in lower case, so "True" also counts.
            if (securityProtocol != "" && (ConfigurationManager.AppSettings["Expect100Continue"] ?? "").ToLower() == "true")
                System.Net.ServicePointManager.Expect100Continue = true;
            
            // Protocol names match ignoring case. An empty or unrecognised value leaves
            // ServicePointManager at its default.
            if (securityProtocol.Equals("Tls", StringComparison.OrdinalIgnoreCase))
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;
            }
            else if (securityProtocol.Equals("Tls11", StringComparison.OrdinalIgnoreCase))
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11;
            }
            else if (securityProtocol.Equals("Tls12", StringComparison.OrdinalIgnoreCase))
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }
            else if (securityProtocol.Equals("Ssl3", StringComparison.OrdinalIgnoreCase))
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3;
            }
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new PelneLin(args)
            };
            // Run blocks while the service runs, so Main returns only after it stops.
            ServiceBase.Run(ServicesToRun);

        }
    }

}
