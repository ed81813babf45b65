/*
 * xUnit tests that drive the tracking module against the stub host. Each test's constructor turns
 * on synchronous delivery, starts the module and records every VisitorGroupTested event in
 * _events, and Dispose undoes both. The helpers save a group into the shared static store, look up
 * its role through the default repository, and check a visitor with a request that exists only for
 * that check. The assertions cover which repository start-up installs, when a lookup gives a
 * cached proxy, what a raised event holds, which thread delivers it, and how a save or delete
 * evicts a cached proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Castle.DynamicProxy;
using EPiServer.Framework.Configuration;
using EPiServer.Framework.Initialization;
using EPiServer.Personalization.VisitorGroups;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

// The tests share the host's static state: the default repository, the store and the events.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EPiServerVisitorGroupTracker.Tests
{
	public class VisitorGroupTrackerTests : IDisposable
	{
		private readonly VisitorGroupTrackingInitialization _module = new VisitorGroupTrackingInitialization();
		private readonly InitializationEngine _engine = new InitializationEngine();
		/// <summary>
		/// xUnit builds a new instance for each test, so this list holds only the current test's
		/// events, and with synchronous delivery they are here before Check returns.
		/// </summary>
		private readonly List<VisitorGroupTestedEventArgs> _events = new List<VisitorGroupTestedEventArgs>();

		public VisitorGroupTrackerTests()
		{
			// AsynchronousEventRunsOnThreadPool turns this off and does not restore it, so the
			// next test relies on this line to set it back.
			VisitorGroupEvents.RaiseEventsSynchronously = true;
			_module.Initialize(_engine);
			VisitorGroupEvents.VisitorGroupTested += Record;
		}

		public void Dispose()
		{
			// The handler is removed before the module stops so the static event keeps no
			// reference to this finished test instance.
			VisitorGroupEvents.VisitorGroupTested -= Record;
			_module.Uninitialize(_engine);
		}

		private void Record(object sender, VisitorGroupTestedEventArgs e)
		{
			_events.Add(e);
		}

		/// <summary>
		/// TryGetRole creates T from this assembly-qualified name with Activator, so T needs a
		/// parameterless constructor.
		/// </summary>
		private static VisitorGroupCriterion Criterion<T>(int points, bool enabled = true)
		{
			return new VisitorGroupCriterion { Enabled = enabled, Points = points, TypeName = typeof(T).AssemblyQualifiedName };
		}

		/// <summary>
		/// The store is static and replaces a group saved earlier under the same name, so each test
		/// uses its own names; the eviction test relies on that replacement.
		/// </summary>
		private static VisitorGroup Save(string name, CriteriaOperator op, bool statistics, params VisitorGroupCriterion[] criteria)
		{
			var group = new VisitorGroup { Name = name, CriteriaOperator = op, PointsThreshold = 10, EnableStatistics = statistics, Criteria = criteria.ToList() };
			new VisitorGroupStore().Save(group);
			return group;
		}

		private static VisitorGroupRole Role(string name)
		{
			VisitorGroupRole role;
			Assert.True(VisitorGroupRole.GetRepository().TryGetRole(name, out role));
			return role;
		}

		private static IPrincipal User(string name)
		{
			return new GenericPrincipal(new GenericIdentity(name), new string[0]);
		}

		// Under Mono a current request outside a web host breaks configuration reads, so the
		// request is set for the check alone.
		private static bool Check(VisitorGroupRole role, IPrincipal principal, string query = "id=42&epslanguage=sv")
		{
			HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", query), new HttpResponse(TextWriter.Null));
			try
			{
				return role.IsInVirtualRole(principal, new HttpContextWrapper(HttpContext.Current));
			}
			finally
			{
				// Clearing the request in finally also runs when a criterion throws, as it does in
				// the faulty-criterion check.
				HttpContext.Current = null;
			}
		}

		[Fact]
		public void StartUpInstallsTrackingRepositoryAndFailsOnUnloadableType()
		{
			Assert.IsType<VisitorGroupTrackingRoleRepository>(VisitorGroupRole.GetRepository());
			var roles = EPiServerFrameworkSection.Instance.VirtualRoles;
			string configured = roles.ReplicationType;
			// The framework section is read once and shared, and its setting is writable. Setting
			// an unloadable type makes a fresh module's Initialize throw TypeLoadException, and
			// finally restores the setting for later tests.
			roles.ReplicationType = "No.Such.Replication, EPiServer";
			try
			{
				Assert.Throws<TypeLoadException>(() => new VisitorGroupTrackingInitialization().Initialize(_engine));
			}
			finally
			{
				roles.ReplicationType = configured;
			}
		}

		[Fact]
		public void LookupGivesCachedProxyOnlyForGroupsWithStatistics()
		{
			Save("Lookup tracked", CriteriaOperator.And, true, Criterion<AuthenticatedCriterion>(0));
			Save("Lookup plain", CriteriaOperator.And, false, Criterion<AuthenticatedCriterion>(0));
			var tracked = Role("Lookup tracked");
			// Only the group with EnableStatistics gets a Castle proxy, and a second lookup
			// returns the same cached object.
			Assert.True(ProxyUtil.IsProxy(tracked));
			Assert.Same(tracked, Role("Lookup tracked"));
			Assert.Equal(typeof(VisitorGroupRole), Role("Lookup plain").GetType());
			VisitorGroupRole none;
			Assert.False(VisitorGroupRole.GetRepository().TryGetRole("Lookup nobody", out none));
		}

		[Fact]
		public void CheckRaisesEventWithCriteriaPointsPageAndLanguage()
		{
			var authenticated = Criterion<AuthenticatedCriterion>(10);
			var campaign = Criterion<CampaignCriterion>(5);
			// With threshold 10, alice matches the 10-point criterion and misses the campaign
			// because the default query has none. The total is 10, and 10 >= 10 matches. The
			// disabled 100-point criterion shows up in none of the three lists.
			var group = Save("Tracking", CriteriaOperator.Points, true, authenticated, campaign, Criterion<AuthenticatedCriterion>(100, false));
			var alice = User("alice");
			Assert.True(Check(Role("Tracking"), alice));
			var e = _events.Single();
			Assert.Same(group, e.VisitorGroup);
			Assert.Same(alice, e.CurrentPrincipal);
			Assert.True(e.Matched);
			Assert.Equal(new[] { authenticated }, e.CriteriaMatched);
			Assert.Equal(new[] { campaign }, e.CriteriaNotMatched);
			Assert.Empty(e.CriteriaNotTested);
			Assert.Equal(10, e.PointsMatched);
			Assert.Equal(42, e.VisitedPageReference.ID);
			Assert.Equal("sv", e.VisitedPageLanguage);
		}

		[Fact]
		public void EarlyStopLeavesCriteriaNotTestedAndNextCheckStartsClean()
		{
			var campaign = Criterion<CampaignCriterion>(5);
			var authenticated = Criterion<AuthenticatedCriterion>(10);
			Save("Members only", CriteriaOperator.And, true, campaign, authenticated);
			var role = Role("Members only");
			Assert.True(Check(role, User("alice"), "campaign=winter"));
			// An empty user name makes GenericIdentity unauthenticated. The query has no campaign,
			// so the And group stops at its first criterion and the authenticated criterion lands
			// in CriteriaNotTested.
			Assert.False(Check(role, User("")));
			Assert.Equal(new[] { campaign, authenticated }, _events[0].CriteriaMatched);
			// The And group reports 0 points even though both of its matched criteria carry
			// points.
			Assert.Equal(0, _events[0].PointsMatched);
			Assert.Empty(_events[1].CriteriaMatched);
			Assert.Equal(new[] { campaign }, _events[1].CriteriaNotMatched);
			Assert.Equal(new[] { authenticated }, _events[1].CriteriaNotTested);
			// The query "campaign=winter" has no id, so the page reference has ID 0.
			Assert.Equal(0, _events[0].VisitedPageReference.ID);

			var recording = Criterion<RecordingCriterion>(0);
			var faulty = Role(Save("Faulty", CriteriaOperator.And, true, Criterion<CampaignCriterion>(0), recording).Name);
			// The campaign matches, so the recording criterion runs and throws for "fault", and
			// the exception reaches the caller.
			Assert.Throws<InvalidOperationException>(() => Check(faulty, User("fault"), "campaign=winter"));
			Assert.False(Check(faulty, User("alice")));
			// Index 2 belongs to the later check, so the throwing check raised no event. The
			// recording criterion is reported as not tested, which shows that nothing from the
			// failed check carried over.
			Assert.Equal(new[] { recording }, _events[2].CriteriaNotTested);
		}

		[Fact]
		public void SynchronousEventRunsOnCallerAndThrowingHandlerIsLogged()
		{
			var log = new MemoryAppender();
			// The appender is attached to the tracker assembly's log4net repository, where the
			// module logs handler exceptions.
			BasicConfigurator.Configure(LogManager.GetRepository(typeof(VisitorGroupEvents).Assembly), log);
			int thread = -1;
			EventHandler<VisitorGroupTestedEventArgs> handler = (s, e) =>
			{
				thread = Thread.CurrentThread.ManagedThreadId;
				throw new InvalidOperationException("handler fault");
			};
			Save("Sync", CriteriaOperator.Or, true, Criterion<AuthenticatedCriterion>(0));
			var role = Role("Sync");
			VisitorGroupEvents.VisitorGroupTested += handler;
			try
			{
				// The handler's exception does not escape Check; the test only finds it in the
				// log.
				Check(role, User("alice"));
			}
			finally
			{
				VisitorGroupEvents.VisitorGroupTested -= handler;
			}
			Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);
			Assert.Contains(log.GetEvents(), l => l.ExceptionObject is InvalidOperationException);
		}

		[Fact]
		public void AsynchronousEventRunsOnThreadPool()
		{
			VisitorGroupEvents.RaiseEventsSynchronously = false;
			var raised = new ManualResetEventSlim();
			bool pooled = false;
			EventHandler<VisitorGroupTestedEventArgs> handler = (s, e) =>
			{
				pooled = Thread.CurrentThread.IsThreadPoolThread;
				raised.Set();
			};
			Save("Async", CriteriaOperator.Or, true, Criterion<AuthenticatedCriterion>(0));
			var role = Role("Async");
			VisitorGroupEvents.VisitorGroupTested += handler;
			try
			{
				Check(role, User("alice"));
				// The wait is bounded so that a missing event fails the test instead of hanging
				// it.
				Assert.True(raised.Wait(TimeSpan.FromSeconds(10)));
			}
			finally
			{
				VisitorGroupEvents.VisitorGroupTested -= handler;
			}
			Assert.True(pooled);
		}

		[Fact]
		public void SavingOrDeletingGroupEvictsProxyUntilUninitialized()
		{
			Save("Evicted", CriteriaOperator.Or, true, Criterion<AuthenticatedCriterion>(0));
			var first = Role("Evicted");
			var campaign = Criterion<CampaignCriterion>(0);
			Save("Evicted", CriteriaOperator.Or, true, campaign);
			var second = Role("Evicted");
			Assert.NotSame(first, second);
			// Resaving evicts the cached proxy, so the next lookup builds a new proxy of the same
			// generated type that checks the new criteria.
			Assert.Same(first.GetType(), second.GetType());
			Check(second, User("alice"));
			Assert.Equal(new[] { campaign }, _events.Single().CriteriaNotMatched);

			_module.Uninitialize(_engine);
			// After Uninitialize a save no longer evicts, so the lookup still returns the proxy
			// cached earlier.
			Save("Evicted", CriteriaOperator.Or, true, campaign);
			Assert.Same(second, Role("Evicted"));
			// The module is started again so the delete below is tracked and Dispose's
			// Uninitialize has a start to pair with.
			_module.Initialize(_engine);
			new VisitorGroupStore().Delete("Evicted");
			VisitorGroupRole none;
			Assert.False(VisitorGroupRole.GetRepository().TryGetRole("Evicted", out none));
		}

		/// <summary>
		/// Records each call's argument in order, and throws from IsMatch for an identity named
		/// "fault".
		/// </summary>
		private class RecordingCriterion : ICriterion
		{
			public List<object> Calls = new List<object>();

			public void Initialize(VisitorGroupCriterion criterion) { Calls.Add(criterion); }

			public bool IsMatch(IPrincipal principal, HttpContextBase httpContext)
			{
				Calls.Add(principal);
				if (principal.Identity.Name == "fault")
				{
					throw new InvalidOperationException();
				}
				return true;
			}

			public void Subscribe(ICriterionEvents criterionEvents) { Calls.Add("subscribe"); }

			public void Unsubscribe(ICriterionEvents criterionEvents) { Calls.Add("unsubscribe"); }
		}

		[Fact]
		public void CriterionProxyForwardsCallsAndKeepsFlagsPerThread()
		{
			var inner = new RecordingCriterion();
			var criterion = Criterion<RecordingCriterion>(0);
			var proxy = new CriterionProxy(criterion, inner);
			var alice = User("alice");
			proxy.Initialize(criterion);
			proxy.Subscribe(CriterionEvents.Instance);
			Assert.True(proxy.IsMatch(alice, null));
			proxy.Unsubscribe(CriterionEvents.Instance);
			// The proxy forwards each call, in order, to the wrapped criterion.
			Assert.Equal(new object[] { criterion, "subscribe", alice, "unsubscribe" }, inner.Calls);
			Assert.True(proxy.Tested && proxy.Matched);
			bool seenElsewhere = true;
			var other = new Thread(() => seenElsewhere = proxy.Tested || proxy.Matched);
			other.Start();
			other.Join();
			// The thread that ran IsMatch sees Tested and Matched as true while another thread
			// sees both as false, so the flags are kept per thread.
			Assert.False(seenElsewhere);
		}
	}
}
