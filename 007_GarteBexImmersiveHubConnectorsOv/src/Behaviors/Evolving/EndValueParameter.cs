/*
 * Stores the raw EndValue text on any behavior that exposes that property; conversion to a typed
 * bound is left to the behavior's Initialize.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
	[UrlParameter("EndValue", false)]
	public class EndValueParameter : ParameterBase
	{
		public EndValueParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			if (behavior.GetType().GetProperty("EndValue") is var p && p != null)
			{
				p.SetValue(behavior, Value);
			}
		}

	}
}
