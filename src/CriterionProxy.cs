/*
 * Wraps a criterion implementation and forwards every ICriterion call to it. It also records
 * whether IsMatch ran on the current thread and what it returned. The flags live in thread-local
 * unnamed data slots that belong to this instance, so requests on different threads keep separate
 * results. The interceptor calls Reset before a role check, and after it reads Tested and Matched.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Web;
using EPiServer.Personalization.VisitorGroups;

namespace EPiServerVisitorGroupTracker
{
	public class CriterionProxy : ICriterion
	{
		private ICriterion _implementation;
		private LocalDataStoreSlot _testedValueDataSlot;
		private LocalDataStoreSlot _matchedValueDataSlot;

		public CriterionProxy(VisitorGroupCriterion criterion, ICriterion implementation)
		{
			Criterion = criterion;
			_implementation = implementation;

			// Unnamed slots cannot collide between instances and are freed once this proxy is
			// collected.
			_testedValueDataSlot = Thread.AllocateDataSlot();
			_matchedValueDataSlot = Thread.AllocateDataSlot();
			
		}

		public bool Tested
		{
			get
			{
				var val = Thread.GetData(this._testedValueDataSlot);
				// A slot never set on this thread returns null, which reads as false.
				return val is bool && (bool)val;
			}
			set
			{
				Thread.SetData(this._testedValueDataSlot, value);
			}
		}

		public bool Matched
		{
			get
			{
				var val = Thread.GetData(this._matchedValueDataSlot);
				return val is bool && (bool)val;
			}
			set
			{
				Thread.SetData(this._matchedValueDataSlot, value);
			}
		}

		public void Reset()
		{
			this.Tested = false;
			this.Matched = false;
		}

		#region ICriterion Members

		public VisitorGroupCriterion Criterion
		{
			get;
			protected set;
		}

		public void Initialize(VisitorGroupCriterion visitorGroupCriterion)
		{
			_implementation.Initialize(visitorGroupCriterion);
		}

		public bool IsMatch(System.Security.Principal.IPrincipal principal, System.Web.HttpContextBase httpContext)
		{
			// Set before the call, so if the implementation throws, Tested stays true and Matched
			// keeps its earlier value.
			Tested = true;
			bool res = _implementation.IsMatch(principal, httpContext);
			Matched = res;
			return res;
		}

		public void Subscribe(EPiServer.Personalization.VisitorGroups.ICriterionEvents criterionEvents)
		{
			_implementation.Subscribe(criterionEvents);
		}

		public void Unsubscribe(EPiServer.Personalization.VisitorGroups.ICriterionEvents criterionEvents)
		{
			_implementation.Unsubscribe(criterionEvents);
		}
		#endregion
	}

}
