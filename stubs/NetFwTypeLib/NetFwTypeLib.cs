// Stand-in for Windows Firewall's COM interop assembly (NetFwTypeLib, from hnetcfg.dll).
// Windows Firewall is a host these machines lack: only the interfaces and enums that
// FirewallHandler calls are declared here, so the code builds. The COM lookup of
// "hnetcfg.fwmgr" fails off Windows and FirewallHandler.Succeeded stays false.

namespace NetFwTypeLib
{
	public enum NET_FW_IP_PROTOCOL_
	{
		NET_FW_IP_PROTOCOL_TCP = 6,
		NET_FW_IP_PROTOCOL_UDP = 17
	}

	public enum NET_FW_SCOPE_
	{
		NET_FW_SCOPE_ALL = 0,
		NET_FW_SCOPE_LOCAL_SUBNET = 1
	}

	public interface INetFwOpenPort
	{
		bool Enabled { get; set; }
		string Name { get; set; }
		int Port { get; set; }
		NET_FW_IP_PROTOCOL_ Protocol { get; set; }
		NET_FW_SCOPE_ Scope { get; set; }
	}

	public interface INetFwOpenPorts
	{
		void Add(INetFwOpenPort port);
		void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);
	}

	public interface INetFwProfile
	{
		INetFwOpenPorts GloballyOpenPorts { get; }
	}

	public interface INetFwPolicy
	{
		INetFwProfile CurrentProfile { get; }
	}

	public interface INetFwMgr
	{
		INetFwPolicy LocalPolicy { get; }
	}
}
