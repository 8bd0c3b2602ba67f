/*
 * The hub's file storage. OpenExclusiveFileAsync gives the one lease on a file (its ReadAsync
 * gives null while the file has no content); DownloadFileAsync gives null when there is no such
 * file; StoreFileAsync writes a file, replacing any earlier content.
 */
namespace GarteBex.Immersive.Hub.IO;

public interface IStorageService
{
    Task<IStorageFileLease> OpenExclusiveFileAsync(string path);

    Task<Stream?> DownloadFileAsync(string path);

    Task StoreFileAsync(string path, Stream content);
}
