/*
 * Parses the text as a duration for the Interval property; EvolvingBehavior.Initialize later
 * rejects zero or negative intervals.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
	[UrlParameter("Interval", false)]
	public class IntervalParameter : ParameterBase
	{
		public IntervalParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			behavior.GetType().GetProperty("Interval").SetValue(behavior, BehaviorValue.Duration(Value, "Interval", false));
		}

	}
}
