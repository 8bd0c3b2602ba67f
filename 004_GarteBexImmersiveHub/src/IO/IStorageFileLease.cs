/*
 * Reads and writes one stored file under a lease that asynchronous disposal releases. Callers can
 * link the Lost token to their own work so it stops when the lease goes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GarteBex.Immersive.Hub.IO;

/// <summary>
/// Lease on one stored file. Lost is signaled when the lease is lost.
/// </summary>
public interface IStorageFileLease : IAsyncDisposable
{
    Task<Stream> ReadAsync(CancellationToken cancellationToken = default);

    Task WriteAsync(Stream data, CancellationToken cancellationToken = default);

    CancellationToken Lost { get; }
}
