/*
 * Parses the parameter text as a DateTime value and assigns it through reflection to the
 * behavior's LastModificationDate property.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
	[UrlParameter("LastModificationDate", false)]
	public class LastModificationDateParameter : ParameterBase
	{
		public LastModificationDateParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			behavior.GetType().GetProperty("LastModificationDate").SetValue(behavior, BehaviorValue.Parse(Value, OvermindValueType.DateTime, "LastModificationDate"));
		}

	}
}
