/*
 * Converts the parameter text into an EvolvingBehavior enum value and assigns it through
 * reflection, which goes through the property setter and so marks the direction as explicitly
 * chosen.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
	[UrlParameter("Behavior", false)]
	public class EvolvingBehaviorParameter : ParameterBase
	{
		public EvolvingBehaviorParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			behavior.GetType().GetProperty("Behavior").SetValue(behavior, BehaviorValue.EnumValue<EvolvingBehavior>(Value, "Behavior"));
		}

	}
}
