/*
 * Carries the result of one visitor-group check. It holds the group, principal and request
 * context, the overall match, and the criteria split by outcome. It also holds the summed points
 * and the page and language read from the request.
 */
using System;
using System.Collections.Generic;
using EPiServer.Personalization.VisitorGroups;
using EPiServer.Core;
using System.Security.Principal;
using System.Web;

namespace EPiServerVisitorGroupTracker
{
	public class VisitorGroupTestedEventArgs : EventArgs
	{
		public VisitorGroupTestedEventArgs() { }

		public VisitorGroup VisitorGroup { get; protected internal set; }
		
		public IPrincipal CurrentPrincipal { get; protected internal set; }

		public HttpContextBase HttpContext { get; protected internal set; }

		public bool Matched { get; protected internal set; }

		public IEnumerable<VisitorGroupCriterion> CriteriaMatched { get; set; }

		public IEnumerable<VisitorGroupCriterion> CriteriaNotMatched { get; set; }

		public IEnumerable<VisitorGroupCriterion> CriteriaNotTested { get; set; }

		/// <summary>
		/// Stays 0 unless the group uses the Points operator.
		/// </summary>
		public int PointsMatched { get; set; }

		/// <summary>
		/// Left as EmptyReference when the request has no id that parses.
		/// </summary>
		public PageReference VisitedPageReference { get; set; }

		public string VisitedPageLanguage { get; set; }
	}
}
