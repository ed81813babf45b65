/*
 * Stand-in for the CMS host: virtual-role replication. A single process has no other servers to
 * tell, so an unregistered role is reported to this one alone.
 */
using System;

namespace EPiServer.Security
{
	public class VirtualRoleReplicationEventArgs : EventArgs
	{
		public VirtualRoleReplicationEventArgs(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public interface IVirtualRoleReplication
	{
		event EventHandler<VirtualRoleReplicationEventArgs> RoleUnregistered;

		void UnregisterRole(string name);
	}

	public class VirtualRoleReplication : IVirtualRoleReplication
	{
		// The name is the role provider whose roles are replicated.
		public VirtualRoleReplication(string providerName)
		{
		}

		public event EventHandler<VirtualRoleReplicationEventArgs> RoleUnregistered;

		public void UnregisterRole(string name)
		{
			var handler = RoleUnregistered;
			if (handler != null)
				handler(this, new VirtualRoleReplicationEventArgs(name));
		}
	}
}
