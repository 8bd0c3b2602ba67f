/*
 * Trims the text and stores it as the name of the metronome an EvolvingBehavior follows. Blank
 * text is refused, so independent evolution means leaving the parameter out. The cast fails for
 * any other behavior type.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
	[UrlParameter("Metronome", false)]
	public class MetronomeParameter : ParameterBase
	{
		public MetronomeParameter(String value) : base(value)
		{
		}

		public override void ApplyToBehavior(BehaviorBase behavior)
		{
			if (string.IsNullOrWhiteSpace(Value))
			{
				throw new FormatException("Metronome doit désigner un métronome nommé. Omettre le paramètre pour une évolution indépendante.");
			}

			((Behaviors.EvolvingBehavior) behavior).Metronome = Value.Trim();
		}
	}
}
