/*
 * Exposes the hub's log messages and handle changes as observable streams.
 */
using System;
using GarteBex.Immersive.Hub.Handles;
using GarteBex.Immersive.Hub.Logs;

namespace GarteBex.Immersive.Hub.Diagnostics;

public interface IHubDiagnostics
{
    IObservable<LogMessage> Logs { get; }
    IObservable<HandleSnapshot> HandleChanges { get; }
}
