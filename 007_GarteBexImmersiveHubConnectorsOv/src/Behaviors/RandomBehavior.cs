/*
 * Adds no members to BehaviorBase, so it stays abstract; it only registers the Random URL domain.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors
{
	[UrlDomainMatch("Random")]
	public abstract class RandomBehavior : BehaviorBase
	{
	}
}
