/*
 * Copies the raw text into the behavior's Name property and does nothing if there is none; the
 * attribute marks this as the mandatory identifier parameter.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors
{
	[UrlParameter("Name", false, IsMandatoryIdentifier = true)]
	public class NameParameter : ParameterBase
	{
		public NameParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			behavior.GetType().GetProperty("Name")?.SetValue(behavior, Value);
		}
	}
}
