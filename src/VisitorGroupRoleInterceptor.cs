/*
 * Watches every call on a proxied role. After IsInVirtualRole returns, it turns its criterion
 * proxies' per-thread flags into event data and raises VisitorGroupTested. The constructor reads
 * the role's private _criteria dictionary through reflection and swaps each enabled criterion for
 * a CriterionProxy, so the role's own evaluation passes through the proxies. The flags are reset
 * before each check and after each read, so a check on the same thread starts clean even when an
 * earlier one threw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Castle.DynamicProxy;
using EPiServer.Core;
using EPiServer.Personalization.VisitorGroups;
using IInterceptor = Castle.DynamicProxy.IInterceptor;

namespace EPiServerVisitorGroupTracker
{
	public class VisitorGroupRoleInterceptor : IInterceptor
	{
		private VisitorGroup _visitorGroup;

		private List<CriterionProxy> _criteriaProxies = new List<CriterionProxy>();

		public VisitorGroupRoleInterceptor(VisitorGroupRole role, VisitorGroup visitorGroup)
		{
			this._visitorGroup = visitorGroup;

			// Get the _criteria field from the VisitorGroupRole object using 
			// reflection
			var criteriaField = role.GetType().GetField(
				"_criteria",
				System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			// Indexing by criterion.Id throws if an enabled criterion has no entry. Disabled
			// criteria stay unwrapped, so they never appear in the event data.
			var criteria = (Dictionary<System.Guid, ICriterion>)criteriaField.GetValue(role);

			foreach (var criterion in visitorGroup.Criteria.Where(c => c.Enabled))
			{
				var proxy = new CriterionProxy(criterion, criteria[criterion.Id]);
				this._criteriaProxies.Add(proxy);
				criteria[criterion.Id] = proxy;
			}
		}

		public void Intercept(IInvocation invocation)
		{
			if (invocation.Method.Name == "IsInVirtualRole")
			{
				foreach (var proxy in this._criteriaProxies)
				{
					proxy.Reset();
				}
			}

			// The target runs first, so ReturnValue and the proxies' flags are set before they are
			// read.
			invocation.Proceed();

			if (invocation.Method.Name == "IsInVirtualRole")
			{
				List<VisitorGroupCriterion> criteriaMatched = new List<VisitorGroupCriterion>();
				List<VisitorGroupCriterion> criteriaNotMatched = new List<VisitorGroupCriterion>();
				List<VisitorGroupCriterion> criteriaNotTested = new List<VisitorGroupCriterion>();
				int points = 0;

				foreach (var proxy in this._criteriaProxies)
				{
					// Not tested covers criteria the role did not evaluate on this thread since
					// the last reset.
					if (!proxy.Tested)
					{
						criteriaNotTested.Add(proxy.Criterion);
					}
					else if (proxy.Matched)
					{
						criteriaMatched.Add(proxy.Criterion);

						// Matched criteria worth 10 and 5 points give 15 here; with any other
						// operator, points stays 0.
						if (this._visitorGroup.CriteriaOperator == CriteriaOperator.Points)
						{
							points += proxy.Criterion.Points;
						}
					}
					else
					{
						criteriaNotMatched.Add(proxy.Criterion);
					}

					proxy.Reset();
				}
			
				VisitorGroupTestedEventArgs arguments = new VisitorGroupTestedEventArgs()
				{
					VisitorGroup = this._visitorGroup,
					CurrentPrincipal = (System.Security.Principal.IPrincipal)invocation.Arguments[0],
					HttpContext = HttpContext.Current != null ? new HttpContextWrapper(HttpContext.Current) : null,
					Matched = (bool)invocation.ReturnValue,
					CriteriaMatched = criteriaMatched,
					CriteriaNotMatched = criteriaNotMatched,
					CriteriaNotTested = criteriaNotTested,
					PointsMatched = points,
					VisitedPageReference = PageReference.EmptyReference
				};

				if (arguments.HttpContext != null && arguments.HttpContext.Request != null)
				{
					// The request indexer searches query string, form, cookies and server
					// variables for the key.
					string pageId = arguments.HttpContext.Request["id"];
					if (!string.IsNullOrEmpty(pageId))
					{
						PageReference pr = PageReference.EmptyReference;
						if (PageReference.TryParse(pageId, out pr))
						{
							arguments.VisitedPageReference = pr;
						}
					}

					string language = arguments.HttpContext.Request["epslanguage"];
					if (!string.IsNullOrEmpty(language))
					{
						arguments.VisitedPageLanguage = language;
					}
				}

				// The sender is the proxy's target, the unwrapped role.
				VisitorGroupEvents.RaiseVisitorGroupTested(invocation.InvocationTarget, arguments);
			}
		}

	}
}
