/*
 * Couples one handle with its driving behaviour and keeps mutable per-handle state that connector
 * code reads and sets.
 */
using System;
using System.Collections.Generic;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;
using GarteBex.Immersive.Hub.Handles;

namespace GarteBex.Immersive.Hub.Connectors.Overmind
{
    public class BehavioredHandle
    {
        public BehaviorBase Behavior { get; private set; }
        public IHandle Handle { get; private set; }
        internal HandleSnapshot? LastSnapshot { get; set; } = null;
        internal string? LastError { get; set; } = null;
        internal MetronomeClock? Clock { get; set; } = null;
        internal long LastClockInterval { get; set; } = 0;

        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so "A" and "a" are separate subscribers.
        /// </summary>
        internal Dictionary<string, IHandle> Subscribers {get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// The private setters mean only this class can reassign Handle and Behavior.
        /// </summary>
        public BehavioredHandle(IHandle handle, BehaviorBase behavior)
        {
            this.Handle = handle;
            this.Behavior = behavior;
        }
    }
}
