/*
 * At startup, after framework initialisation, builds a VisitorGroupTrackingRoleRepository with the
 * configured replication type. It writes the repository into VisitorGroupRole's private static
 * _defaultInstance so role lookups go through it. It subscribes to group unregistration to evict
 * cached proxies and unsubscribes on shutdown.
 */
using System;
using System.Reflection;
using EPiServer.Framework;
using EPiServer.Framework.Configuration;
using EPiServer.Framework.Initialization;
using EPiServer.Personalization.VisitorGroups;
using EPiServer.Security;

namespace EPiServerVisitorGroupTracker
{

	[InitializableModule]
	[ModuleDependency(typeof(FrameworkInitialization))]
	public class VisitorGroupTrackingInitialization : IInitializableModule
	{
		public void Initialize(InitializationEngine context)
		{

			FieldInfo fi = typeof(VisitorGroupRole).GetField("_defaultInstance", BindingFlags.Static | BindingFlags.NonPublic);

			// With throwOnError set to true, a configured type that cannot be loaded makes
			// initialisation fail.
			Type replType = Type.GetType(EPiServerFrameworkSection.Instance.VirtualRoles.ReplicationType, true);
			// The replication type needs a constructor that takes a single string.
			IVirtualRoleReplication replication = (IVirtualRoleReplication)Activator.CreateInstance(replType, "VisitorGroups");

			VisitorGroupTrackingRoleRepository instance = new VisitorGroupTrackingRoleRepository(replication, CriterionEvents.Instance);

			fi.SetValue(null, instance);

			instance.VisitorGroupUnregistered += new EventHandler<VirtualRoleReplicationEventArgs>(VisitorGroupUnregistered);

		}

		public void Preload(string[] parameters) { }

		public void Uninitialize(InitializationEngine context)
		{
			VisitorGroupRole.GetRepository().VisitorGroupUnregistered -= VisitorGroupUnregistered;
		}

		private void VisitorGroupUnregistered(object sender, VirtualRoleReplicationEventArgs e)
		{
			// The cast holds because this handler is attached only to a
			// VisitorGroupTrackingRoleRepository.
			VisitorGroupTrackingRoleRepository repo = (VisitorGroupTrackingRoleRepository)sender;
			repo.RemoveRoleFromLocalCache(e.Name);
		}

	}
}
