/*
 * Web method that greets a caller by name, naming the hosting application domain.
 */
using System;
using System.Web.Services;

namespace HostedService
{
	public class Greeter
	{
		[WebMethod]
		public string Greet(string name)
		{
			// A null name concatenates as empty, giving "Hello  from " plus the domain name.
			return "Hello " + name + " from " + AppDomain.CurrentDomain.FriendlyName;
		}
	}
}
