/*
 * Stand-in for the CMS host: visitor groups, their criteria, the role that checks a visitor against
 * a group and the repository that builds those roles. Groups are kept in one in-memory list in
 * place of the CMS's database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using EPiServer.Security;

namespace EPiServer.Personalization.VisitorGroups
{
	public enum CriteriaOperator
	{
		And,
		Or,
		Points
	}

	public class VisitorGroupCriterion
	{
		public Guid Id { get; set; } = Guid.NewGuid();

		public bool Enabled { get; set; }

		public int Points { get; set; }

		// The assembly-qualified name of the ICriterion that evaluates this criterion.
		public string TypeName { get; set; }
	}

	public class VisitorGroup
	{
		public string Name { get; set; }

		public IList<VisitorGroupCriterion> Criteria { get; set; } = new List<VisitorGroupCriterion>();

		public CriteriaOperator CriteriaOperator { get; set; }

		public int PointsThreshold { get; set; }

		public bool EnableStatistics { get; set; }
	}

	public interface ICriterionEvents
	{
	}

	public class CriterionEvents : ICriterionEvents
	{
		public static readonly CriterionEvents Instance = new CriterionEvents();
	}

	public interface ICriterion
	{
		void Initialize(VisitorGroupCriterion criterion);

		bool IsMatch(IPrincipal principal, HttpContextBase httpContext);

		void Subscribe(ICriterionEvents criterionEvents);

		void Unsubscribe(ICriterionEvents criterionEvents);
	}

	public class VisitorGroupStore
	{
		private static readonly List<VisitorGroup> _groups = new List<VisitorGroup>();

		public IList<VisitorGroup> List()
		{
			lock (_groups)
				return _groups.ToList();
		}

		public void Save(VisitorGroup group)
		{
			lock (_groups)
			{
				int index = _groups.FindIndex(g => g.Name == group.Name);
				if (index < 0)
					_groups.Add(group);
				else
					_groups[index] = group;
			}
			VisitorGroupRole.GetRepository().UnregisterRole(group.Name);
		}

		public void Delete(string name)
		{
			lock (_groups)
				_groups.RemoveAll(g => g.Name == name);
			VisitorGroupRole.GetRepository().UnregisterRole(name);
		}
	}

	public class VisitorGroupRole
	{
		private static VisitorGroupRoleRepository _defaultInstance;
		private Dictionary<Guid, ICriterion> _criteria = new Dictionary<Guid, ICriterion>();
		private VisitorGroup _visitorGroup;

		public VisitorGroupRole()
		{
		}

		internal VisitorGroupRole(VisitorGroup visitorGroup, Dictionary<Guid, ICriterion> criteria)
		{
			_visitorGroup = visitorGroup;
			_criteria = criteria;
		}

		public static VisitorGroupRoleRepository GetRepository()
		{
			if (_defaultInstance == null)
				_defaultInstance = new VisitorGroupRoleRepository(new VirtualRoleReplication("VisitorGroups"), CriterionEvents.Instance);
			return _defaultInstance;
		}

		public virtual bool IsInVirtualRole(IPrincipal principal, object context)
		{
			var httpContext = context as HttpContextBase;
			int points = 0;
			foreach (var criterion in _visitorGroup.Criteria.Where(c => c.Enabled))
			{
				bool match = _criteria[criterion.Id].IsMatch(principal, httpContext);
				if (_visitorGroup.CriteriaOperator == CriteriaOperator.And && !match)
					return false;
				if (_visitorGroup.CriteriaOperator == CriteriaOperator.Or && match)
					return true;
				if (match)
					points += criterion.Points;
			}
			if (_visitorGroup.CriteriaOperator == CriteriaOperator.Points)
				return points >= _visitorGroup.PointsThreshold;
			return _visitorGroup.CriteriaOperator == CriteriaOperator.And;
		}
	}

	public class VisitorGroupRoleRepository
	{
		private IVirtualRoleReplication _replication;
		private ICriterionEvents _criterionEvents;

		public VisitorGroupRoleRepository(IVirtualRoleReplication replication, ICriterionEvents criterionEvents)
		{
			_replication = replication;
			_criterionEvents = criterionEvents;
			_replication.RoleUnregistered += (sender, e) =>
			{
				var handler = VisitorGroupUnregistered;
				if (handler != null)
					handler(this, e);
			};
		}

		public event EventHandler<VirtualRoleReplicationEventArgs> VisitorGroupUnregistered;

		public virtual bool TryGetRole(string name, out VisitorGroupRole role)
		{
			role = null;
			VisitorGroup group = new VisitorGroupStore().List().FirstOrDefault(g => g.Name == name);
			if (group == null)
				return false;
			var criteria = new Dictionary<Guid, ICriterion>();
			foreach (var criterion in group.Criteria.Where(c => c.Enabled))
			{
				var implementation = (ICriterion)Activator.CreateInstance(Type.GetType(criterion.TypeName, true));
				implementation.Initialize(criterion);
				implementation.Subscribe(_criterionEvents);
				criteria[criterion.Id] = implementation;
			}
			role = new VisitorGroupRole(group, criteria);
			return true;
		}

		public void UnregisterRole(string name)
		{
			_replication.UnregisterRole(name);
		}
	}

	// Matches a visitor who is signed in.
	public class AuthenticatedCriterion : ICriterion
	{
		public void Initialize(VisitorGroupCriterion criterion) { }

		public bool IsMatch(IPrincipal principal, HttpContextBase httpContext)
		{
			return principal != null && principal.Identity != null && principal.Identity.IsAuthenticated;
		}

		public void Subscribe(ICriterionEvents criterionEvents) { }

		public void Unsubscribe(ICriterionEvents criterionEvents) { }
	}

	// Matches a request that carries a campaign value.
	public class CampaignCriterion : ICriterion
	{
		public void Initialize(VisitorGroupCriterion criterion) { }

		public bool IsMatch(IPrincipal principal, HttpContextBase httpContext)
		{
			return httpContext != null && !string.IsNullOrEmpty(httpContext.Request["campaign"]);
		}

		public void Subscribe(ICriterionEvents criterionEvents) { }

		public void Unsubscribe(ICriterionEvents criterionEvents) { }
	}
}
