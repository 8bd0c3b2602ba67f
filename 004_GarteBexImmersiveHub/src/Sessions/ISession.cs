/*
 * Contract for a disposable client session bound to a hub context and a manager. It is initialised
 * asynchronously, receives handle changes singly or in batches, and exposes its creation and last
 * access times.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarteBex.Immersive.Hub.Handles;

namespace GarteBex.Immersive.Hub.Sessions;

public interface ISession : IDisposable
{
    IHubContext Context { get; set; }

    string Identifier { get; }

    string Name { get; }

    DateTime CreationDate { get; }

    string OwnerName { get; set; }

    string Address { get; set; }

    DateTime LastAccess { get; }

    ISessionsManager Manager { get; set; }

    Task Initialize();

    void EnqueueHandleChange(HandleSnapshot handleToEnqueue);

    void HandleChanges(IEnumerable<RegisteredHandleChange> changes);

    void KeepAlive();
}
