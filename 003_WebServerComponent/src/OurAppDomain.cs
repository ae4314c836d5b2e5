/*
 * Wraps a separate AppDomain that Clone creates with the current domain's evidence, application
 * base, private bin path and application name. Objects are then created inside it through
 * CreateInstanceFromAndUnwrap, and Unload tears it down. Only instances returned by Clone hold a
 * domain, so the other members need Clone to run first.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Policy;

namespace NORRIZO.WebServer
{
	public class OurAppDomain
	{
		public static bool CanUse
		{
			get { return true; }
		}

		private AppDomain appDomain;

		public OurAppDomain()
		{}

		public static OurAppDomain Clone(string domainName)
		{
			OurAppDomain	ourAppDomain = new OurAppDomain();

			// Copying the current evidence gives the new domain the same security evidence as the
			// host.
			Evidence baseEvidence = new Evidence(AppDomain.CurrentDomain.Evidence);

			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
			setup.PrivateBinPath = AppDomain.CurrentDomain.SetupInformation.PrivateBinPath;
			setup.ApplicationName = AppDomain.CurrentDomain.SetupInformation.ApplicationName;
            //create our app domain
			ourAppDomain.appDomain = AppDomain.CreateDomain(domainName, baseEvidence, setup);

			return ourAppDomain;
		}
		
		public object CreateInstanceFromAndUnwrap(string assemblyName, string typeName)
		{
			// assemblyName is an assembly file path, not a display name.
			return appDomain.CreateInstanceFromAndUnwrap(assemblyName, typeName);
		}

		public string FriendlyName
		{
			get { return appDomain.FriendlyName; }
		}

		public static void Unload(OurAppDomain appDomain)
		{
			AppDomain.Unload(appDomain.appDomain);
		}
	}
}
