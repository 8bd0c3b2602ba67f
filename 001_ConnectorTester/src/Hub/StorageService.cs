/*
 * The tester hub's storage: plain files under one root folder. An exclusive lease keeps its file
 * open with FileShare.None, so a second holder fails until the first disposes its lease; reads
 * give a copy of the content, or null while the file is empty, and writes replace it.
 */
using System.IO;
using GarteBex.Immersive.Hub.IO;

namespace ConnectorTester;

public sealed class StorageService(string rootFolder) : IStorageService
{
    public string RootFolder { get; } = rootFolder;

    public Task<IStorageFileLease> OpenExclusiveFileAsync(string path)
    {
        var file = Resolve(path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        IStorageFileLease lease = new FileLease(new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        return Task.FromResult(lease);
    }

    public Task<Stream?> DownloadFileAsync(string path)
    {
        var file = Resolve(path);
        return Task.FromResult<Stream?>(File.Exists(file) ? File.OpenRead(file) : null);
    }

    public async Task StoreFileAsync(string path, Stream content)
    {
        var file = Resolve(path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await using var output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);
        await content.CopyToAsync(output);
    }

    private string Resolve(string path) => Path.GetFullPath(Path.Combine(RootFolder, path));

    private sealed class FileLease(FileStream file) : IStorageFileLease
    {
        public CancellationToken Lost => CancellationToken.None;

        public async Task<Stream> ReadAsync(CancellationToken cancellationToken = default)
        {
            if (file.Length == 0) return null!;
            var copy = new MemoryStream();
            file.Position = 0;
            await file.CopyToAsync(copy, cancellationToken);
            copy.Position = 0;
            return copy;
        }

        public async Task WriteAsync(Stream data, CancellationToken cancellationToken = default)
        {
            file.SetLength(0);
            await data.CopyToAsync(file, cancellationToken);
            await file.FlushAsync(cancellationToken);
        }

        public ValueTask DisposeAsync() => file.DisposeAsync();
    }
}
