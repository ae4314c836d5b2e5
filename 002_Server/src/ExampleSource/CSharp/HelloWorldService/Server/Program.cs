/*
 * Hosts one Service instance under the name "MyService" on port 4445, prints its service.asmx
 * address built from the local host name, and waits for ENTER.
 */
using NORRIZO.WebServer;
using System;
using System.Net;

namespace Server
{
    class Program
    {
		static void Main(string[] args)
		{

			Service helloWorldService = new Service();

			WebServer.Port = 4445;
			WebServer.AddWebService("MyService", helloWorldService);

			Console.WriteLine("The HelloWorld Web Service is now running and ready to be discovered (also WSDL)as http://" + Dns.GetHostName()+":"+WebServer.Port+"/MyService/service.asmx");
			Console.WriteLine("Press ENTER to close application.");
			// Blocking here keeps Main from returning while the service is running.
			Console.ReadLine();

		}
    
    }
}
