/*
 * Opens a port in the current Windows Firewall profile through the COM firewall manager when
 * constructed, and closes it again on dispose or finalization. The constructor stores the port,
 * protocol and scope, then adds an enabled open-port entry. Succeeded reports whether that add
 * finished without an exception. Removal is by port and protocol, and runs at most once.
 */
using System;

namespace NORRIZO.Firewall {
	public class FirewallHandler : IDisposable {
		public enum PortTypes {
			/// <summary>
			/// These values are cast straight to the firewall protocol enum, so they are the IP
			/// protocol numbers.
			/// </summary>
			Udp = 17,
			Tcp = 6
		}

		public enum Scopes {
			All = 0,
			Subnet = 1
		};

		private int portNumber;
		private PortTypes portType;
		private Scopes scope;
		private bool disposed = false;
		private bool success = false;

		public bool Succeeded {
			get {
				return this.success;
			}
		}

		public FirewallHandler(int portNumber, PortTypes portType, Scopes scope) {
			this.portNumber = portNumber;
			this.portType = portType;
			this.scope = scope;

			/* Various failure modes all produce exceptions. If an exception is 
			 * thrown, we're not actually added to the list, so we need to make 
			 * sure we don't think we are. */

			try {
				NetFwTypeLib.INetFwMgr FWManager = 
					(NetFwTypeLib.INetFwMgr) Activator.CreateInstance(Type.GetTypeFromProgID("hnetcfg.fwmgr"));

				NetFwTypeLib.INetFwOpenPort portMapping = 
					(NetFwTypeLib.INetFwOpenPort) Activator.CreateInstance(Type.GetTypeFromProgID("hnetcfg.fwopenport"));
				portMapping.Enabled = true;
				// Port 8080 gives "FirewallHandler for port 8080".
				portMapping.Name = NameBuilder(portNumber);
				portMapping.Port = portNumber;
				portMapping.Protocol = (NetFwTypeLib.NET_FW_IP_PROTOCOL_) portType;
				portMapping.Scope = (NetFwTypeLib.NET_FW_SCOPE_) scope;

				FWManager.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(portMapping);

				// This is reached only after Add returns, so any exception leaves Succeeded false.
				this.success = true;
			} catch { /* Throw it out. */ }
		} 

		private static string NameBuilder(int port) {
			return "FirewallHandler for port " + port.ToString();
		}

		#region IDisposable Members

		protected void Dispose(bool disposing) {
			lock(this) {
				if(disposed)
					return;

				// This flag is set before removal, so a failed removal is not retried by a later
				// Dispose or the finalizer.
				disposed = true;

				try {
					NetFwTypeLib.INetFwMgr FWManager =
						(NetFwTypeLib.INetFwMgr) Activator.CreateInstance(Type.GetTypeFromProgID("hnetcfg.fwmgr"));

					if(FWManager == null) {
						return;
					}

					FWManager.LocalPolicy.CurrentProfile.GloballyOpenPorts.Remove(portNumber, (NetFwTypeLib.NET_FW_IP_PROTOCOL_) portType);
				}
				catch { } // Throw it out.
				
				// This is true only from Dispose(), where it stops the finalizer from running
				// later.
				if(disposing)
					GC.SuppressFinalize(this);
			}

		} // Dispose

		public virtual void Dispose() {
			Dispose(true);
		}

		~FirewallHandler() {
			Dispose(false);
		}

		#endregion
	}
}
