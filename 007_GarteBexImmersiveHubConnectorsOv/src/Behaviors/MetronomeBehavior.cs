/*
 * Holds a shared timing period. SetSpan requires a strictly positive duration, publishes it as
 * invariant constant-format text such as 00:00:30 and stamps the change time. Breath always
 * returns false, so the period never evolves on its own.
 */
using System;
using System.Globalization;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;
using GarteBex.Immersive.Hub.Handles;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors
{
	[UrlDomainMatch("Metronome")]
	public sealed class MetronomeBehavior : BehaviorBase
	{
		public TimeSpan Span
		{
			get;
			set;
		}

		public override bool Initialize()
		{
			SetSpan(Span, DateTime.UtcNow);
			return true;
		}

		internal void SetSpan(TimeSpan span, DateTime changed)
		{
			if (span <= TimeSpan.Zero)
			{
				throw new FormatException("Span doit être une durée strictement positive.");
			}

			Span = span;
			Value = span.ToString("c", CultureInfo.InvariantCulture);
			LastModification = changed;
		}

		public override bool Breath(object value = null)
		{
			return false;
		}
	}
}
