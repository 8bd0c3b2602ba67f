/*
 * Copies the raw parameter text unchanged into the behavior's Context property, which it finds by
 * name through reflection.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
	[UrlParameter("Context", false)]
	public class ContextParameter : ParameterBase
	{
		public ContextParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			behavior.GetType().GetProperty("Context").SetValue(behavior, Value);
		}

	}
}
