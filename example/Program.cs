/*
 * Does the CMS host's part: saves two visitor groups, starts the module, sets a request and checks
 * a visitor against the named group.
 * Arguments: group name, user name ("" for an anonymous visitor), query string.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using EPiServer.Framework.Initialization;
using EPiServer.Personalization.VisitorGroups;
using EPiServerVisitorGroupTracker;

namespace VisitorGroupTrackingExample
{
	class Program
	{
		static void Main(string[] args)
		{
			var store = new VisitorGroupStore();
			var campaignVisitors = new VisitorGroup { Name = "Campaign visitors", EnableStatistics = true, CriteriaOperator = CriteriaOperator.Points, PointsThreshold = 10 };
			campaignVisitors.Criteria.Add(new VisitorGroupCriterion { Enabled = true, Points = 10, TypeName = typeof(AuthenticatedCriterion).AssemblyQualifiedName });
			campaignVisitors.Criteria.Add(new VisitorGroupCriterion { Enabled = true, Points = 5, TypeName = typeof(CampaignCriterion).AssemblyQualifiedName });
			campaignVisitors.Criteria.Add(new VisitorGroupCriterion { Enabled = false, Points = 100, TypeName = typeof(CampaignCriterion).AssemblyQualifiedName });
			store.Save(campaignVisitors);
			var members = new VisitorGroup { Name = "Members", CriteriaOperator = CriteriaOperator.And };
			members.Criteria.Add(new VisitorGroupCriterion { Enabled = true, TypeName = typeof(AuthenticatedCriterion).AssemblyQualifiedName });
			members.Criteria.Add(new VisitorGroupCriterion { Enabled = true, TypeName = typeof(CampaignCriterion).AssemblyQualifiedName });
			store.Save(members);

			VisitorGroupEvents.RaiseEventsSynchronously = true;
			VisitorGroupEvents.VisitorGroupTested += (sender, e) =>
			{
				Console.WriteLine("Tested {0}: matched {1}, points {2}, page {3}, language {4}", e.VisitorGroup.Name, e.Matched, e.PointsMatched, e.VisitedPageReference.ID, e.VisitedPageLanguage);
				Console.WriteLine("  matched: {0}", Names(e.CriteriaMatched));
				Console.WriteLine("  not matched: {0}", Names(e.CriteriaNotMatched));
				Console.WriteLine("  not tested: {0}", Names(e.CriteriaNotTested));
			};

			var module = new VisitorGroupTrackingInitialization();
			var engine = new InitializationEngine();
			module.Initialize(engine);
			var principal = new GenericPrincipal(new GenericIdentity(args[1]), new string[0]);

			// The role is looked up before the request is set: under Mono, a current request outside
			// a web host breaks the configuration reads that building a proxy makes.
			VisitorGroupRole role;
			if (VisitorGroupRole.GetRepository().TryGetRole(args[0], out role))
			{
				HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", args[2]), new HttpResponse(TextWriter.Null));
				Console.WriteLine("{0}: {1}", args[0], role.IsInVirtualRole(principal, new HttpContextWrapper(HttpContext.Current)));
			}
			else
				Console.WriteLine("There is no visitor group named {0}.", args[0]);
			module.Uninitialize(engine);
		}

		static string Names(System.Collections.Generic.IEnumerable<VisitorGroupCriterion> criteria)
		{
			return string.Join(", ", criteria.Select(c => Type.GetType(c.TypeName).Name));
		}
	}
}
