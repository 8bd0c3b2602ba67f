/*
 * Splits the parameter text on commas into a list of raw strings for the behavior's Aggregate
 * property. Blank text is refused here, while typed parsing and GISVector pairing happen later in
 * EvolvingBehavior.Initialize.
 */
using System;
using System.Linq;
using GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
	[UrlParameter("Aggregate", false)]
	public class AggregateParameter : ParameterBase
	{
		public AggregateParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			if (string.IsNullOrWhiteSpace(Value))
			{
				throw new FormatException("Aggregate doit contenir au moins une valeur.");
			}

			if(behavior.GetType().GetProperty("Aggregate") is var p && p != null)
			{
				p.SetValue(behavior, Value.Split(',').Cast<Object>().ToList());
			}
		}

	}
}
