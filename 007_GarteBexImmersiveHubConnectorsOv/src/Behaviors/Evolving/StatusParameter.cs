/*
 * Sets the behavior's Status property through reflection, when the behavior has one, from a
 * case-insensitive HandleStatus name; unknown names and numbers outside the enum's defined values
 * fall back to Unhandled.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;
using GarteBex.Immersive.Hub.Handles;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
	[UrlParameter("Status", false)]
	public class StatusParameter : ParameterBase
	{
		public StatusParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			if (behavior.GetType().GetProperty("Status") is var p && p != null)
			{
				if (!Enum.TryParse(Value, true, out HandleStatus res) || !Enum.IsDefined(res))
				{
					res = HandleStatus.Unhandled;
				}
				p.SetValue(behavior, res);
			}
		}

	}
}
