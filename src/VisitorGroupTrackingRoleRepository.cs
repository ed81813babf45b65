/*
 * For visitor groups with statistics turned on, role lookups return a Castle class proxy that
 * wraps the base role with a VisitorGroupRoleInterceptor, while other names go straight to the
 * base repository. Proxies are cached by name in a dictionary guarded by a reader-writer lock.
 * RemoveRoleFromLocalCache drops an entry so the next lookup builds a new proxy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Castle.DynamicProxy;
using EPiServer.Personalization.VisitorGroups;

namespace EPiServerVisitorGroupTracker
{
	public class VisitorGroupTrackingRoleRepository : VisitorGroupRoleRepository
	{
		private Dictionary<string, VisitorGroupRole> _proxies = new Dictionary<string, VisitorGroupRole>();
		private ReaderWriterLockSlim _syncLock = new ReaderWriterLockSlim();
		private static ProxyGenerator _generator = new ProxyGenerator();

		public VisitorGroupTrackingRoleRepository(EPiServer.Security.IVirtualRoleReplication replication, ICriterionEvents criterionEvents)
			: base(replication, criterionEvents)
		{
		}

		public override bool TryGetRole(string name, out VisitorGroupRole virtualRoleProvider)
		{
			virtualRoleProvider = null;
			// Loads every stored group and compares names exactly; if two groups share a name, the
			// first listed wins.
			VisitorGroup visitorGroup = new VisitorGroupStore().List().Where(delegate(VisitorGroup vg) { return vg.Name == name; }).FirstOrDefault();

			if (visitorGroup == null || !visitorGroup.EnableStatistics)
				return base.TryGetRole(name, out virtualRoleProvider);

			// Only one thread can hold the upgradeable lock at a time, so the check-then-create
			// steps cannot build two proxies for one name.
			_syncLock.EnterUpgradeableReadLock();
			try
			{
				if (_proxies.TryGetValue(name, out virtualRoleProvider))
					return true;

				if (base.TryGetRole(name, out virtualRoleProvider))
				{
					_syncLock.EnterWriteLock();
					try
					{
						// The proxy forwards each call to the base role as its target, so the
						// interceptor sees every call.
						virtualRoleProvider = (VisitorGroupRole)_generator.CreateClassProxyWithTarget(
							typeof(VisitorGroupRole),
							virtualRoleProvider,
							new VisitorGroupRoleInterceptor(virtualRoleProvider, visitorGroup));

						_proxies[name] = virtualRoleProvider;
					}
					finally
					{
						_syncLock.ExitWriteLock();
					}

					return true;
				}
			}
			finally
			{
				_syncLock.ExitUpgradeableReadLock();
			}

			// Reached only when the base repository has no role of that name.
			return false;
		}

		public void RemoveRoleFromLocalCache(string name)
		{
			_syncLock.EnterWriteLock();
			try
			{
				_proxies.Remove(name);
			}
			finally {
				_syncLock.ExitWriteLock();
			}
		}
	
	}
}
