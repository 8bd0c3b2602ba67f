/*
 * Copies the raw InitialValue text to any behavior that exposes that property; typing and range
 * checks happen in the behavior's Initialize.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors
{
	[UrlParameter("InitialValue", false)]
	public class InitialValueParameter : ParameterBase
	{
		public InitialValueParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			var p = behavior.GetType().GetProperty("InitialValue");
			if (p != null)
			{
				p.SetValue(behavior, Value);
			}
		}

	}
}
