/*
 * Parses the text as a duration, passing true where Interval passes false, and assigns it to
 * LastModificationTimeSpan; Initialize then requires it to be non-negative and no longer than the
 * time since DateTime.MinValue.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
	[UrlParameter("LastModificationTimeSpan", false)]
	public class LastModificationTimeSpanParameter : ParameterBase
	{
		public LastModificationTimeSpanParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			behavior.GetType().GetProperty("LastModificationTimeSpan").SetValue(behavior, BehaviorValue.Duration(Value, "LastModificationTimeSpan", true));
		}

	}
}
