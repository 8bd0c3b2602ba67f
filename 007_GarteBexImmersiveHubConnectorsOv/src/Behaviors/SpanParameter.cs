/*
 * Parses the text as a duration into a MetronomeBehavior's Span; the cast fails for other behavior
 * types, and positivity is checked later in Initialize.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors
{
	[UrlParameter("Span", false)]
	public sealed class SpanParameter : ParameterBase
	{
		public SpanParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			((MetronomeBehavior) behavior).Span = BehaviorValue.Duration(Value, "Span");
		}
	}
}
