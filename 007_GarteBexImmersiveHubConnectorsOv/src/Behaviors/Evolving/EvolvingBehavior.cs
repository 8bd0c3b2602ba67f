using System;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors.Evolving
{
    /// <summary>
    /// A new evolve behavior
    /// </summary>
    public enum EvolvingBehavior
    {
        /// <summary>
        /// When the behavior increments the value.
        /// </summary>
        Increment,

        /// <summary>
        /// When the behavior decrement the value.
        /// </summary>
        Decrement,

        /// <summary>
        /// Generates a new random value.
        /// </summary>
        Random,
    }
}
