/*
 * Splits the text on hyphens into a HandleStatus list, parsing each name case-insensitively. An
 * unrecognized or undefined entry becomes Unhandled instead of failing, so each hyphen-separated entry
 * always yields one status, whatever its text.
 */
using System;
using System.Collections.Generic;
using GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;
using GarteBex.Immersive.Hub.Handles;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
	[UrlParameter("Statuses", false)]
	public class StatusesParameter : ParameterBase
	{
		public StatusesParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			List<HandleStatus> list = new();
			foreach (String element in Value.Split('-'))
			{
				list.Add(Enum.TryParse(element, true, out HandleStatus s) && Enum.IsDefined(s) ? s : HandleStatus.Unhandled);
			}

			behavior.GetType().GetProperty("Statuses").SetValue(behavior, list);
		}

	}
}
