/*
 * Wraps blocking System.IO calls for creating directories, copying, moving, deleting, listing and
 * checking files in tasks, and reports outcomes as values instead of exceptions. Each public
 * method picks its route the same way: when a path starts with two backslashes and the credential
 * settings report credentials, the work goes to
 * WindowsImpersonationHelper.ExecuteWithImpersonationAsync with two delegates that perform the
 * same operation; otherwise it runs directly. Mutating operations return a success flag with a
 * message, while the existence checks and the file listing return false or an empty array on
 * error. Create, copy and move retry once in the current context after an
 * UnauthorizedAccessException when the settings allow it.
 */
using AnhangExporter.Core.Configuration;
using AnhangExporter.Core.Security;
using Microsoft.Extensions.Logging;

namespace AnhangExporter.Core.Services;

/// <summary>
/// Provides file operations optimized for network paths with Windows Authentication support
/// </summary>
public class NetworkFileOperations
{
    /// <summary>
    /// Optional logger; every log call goes through ?., so constructing without one only drops log
    /// output.
    /// </summary>
    private readonly ILogger<NetworkFileOperations>? _logger;

    public NetworkFileOperations(ILogger<NetworkFileOperations>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Check if a path is a UNC (Universal Naming Convention) path
    /// </summary>
    public static bool IsUncPath(string path)
    {
        // Only a leading double backslash counts: @"\\server\share\a.txt" is UNC, while
        // @"C:\a.txt", a forward-slash "//server/share", null and whitespace all yield false, so
        // those paths always take the direct branch.
        return !string.IsNullOrWhiteSpace(path) && path.StartsWith(@"\\");
    }

    /// <summary>
    /// Create directory with proper error handling for network paths
    /// </summary>
    public async Task<(bool Success, string Message)> CreateDirectoryAsync(
        string path,
        NetworkCredentialSettings? credentials = null)
    {
        try
        {
            // credentials?.HasCredentials == true is false for null settings, so a local path, or
            // a UNC path without credentials, goes straight to the direct branch.
            if (IsUncPath(path) && credentials?.HasCredentials == true)
            {
                _logger?.LogDebug("Creating network directory with credentials: {Path}", path);
                // The helper receives two delegates that both create the directory; only their
                // messages differ, so the returned message shows which delegate produced the
                // result.
                return await WindowsImpersonationHelper.ExecuteWithImpersonationAsync(
                    credentials,
                    async () =>
                    {
                        // Task.Run moves the blocking call off the calling thread; CreateDirectory
                        // also succeeds when the directory already exists, so repeated calls
                        // return true.
                        await Task.Run(() => Directory.CreateDirectory(path));
                        return (true, "Directory created successfully with credentials");
                    },
                    async () =>
                    {
                        // Fallback to direct access if impersonation fails
                        await Task.Run(() => Directory.CreateDirectory(path));
                        return (true, "Directory created successfully with fallback");
                    });
            }
            else
            {
                // Direct access for local paths or when no credentials
                await Task.Run(() => Directory.CreateDirectory(path));
                return (true, "Directory created successfully");
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Also catches an UnauthorizedAccessException that escapes from the helper call above;
            // when FallbackToDirectAccess is set, the operation is tried once more directly in the
            // current context, and a failure there is reported with its own message instead of the
            // first one.
            _logger?.LogError(ex, "Unauthorized access when creating directory: {Path}", path);

            // Try fallback to current user context if specified
            if (credentials?.FallbackToDirectAccess == true)
            {
                try
                {
                    await Task.Run(() => Directory.CreateDirectory(path));
                    return (true, "Directory created with direct access fallback");
                }
                catch (Exception fallbackEx)
                {
                    return (false, $"Failed even with fallback: {fallbackEx.Message}");
                }
            }

            return (false, $"Unauthorized access: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error creating directory: {Path}", path);
            // Any other failure, such as an invalid path or an IO error, becomes a false result
            // carrying the exception message; nothing is rethrown.
            return (false, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Copy file with progress reporting and error handling optimized for network paths
    /// </summary>
    public async Task<(bool success, string error)> CopyFileAsync(
        string sourcePath,
        string destinationPath,
        bool overwrite = false,
        NetworkCredentialSettings? credentials = null,
        IProgress<long>? progress = null)
    {
        // Impersonation is chosen when either end is a UNC path, so a local-to-share or
        // share-to-local copy also goes through the helper when credentials exist.
        try
        {
            // For UNC paths with credentials, use impersonation
            if ((IsUncPath(sourcePath) || IsUncPath(destinationPath)) &&
                credentials?.HasCredentials == true)
            {
                _logger?.LogDebug("Copying file with credentials: {Source} -> {Destination}",
                    sourcePath, destinationPath);

                // Both delegates run the same streamed copy with the same arguments, including the
                // progress reporter.
                return await WindowsImpersonationHelper.ExecuteWithImpersonationAsync(
                    credentials,
                    async () => await CopyFileInternalAsync(sourcePath, destinationPath, overwrite, progress),
                    async () => await CopyFileInternalAsync(sourcePath, destinationPath, overwrite, progress));
            }
            else
            {
                return await CopyFileInternalAsync(sourcePath, destinationPath, overwrite, progress);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger?.LogError(ex, "Unauthorized access when copying file: {Source} -> {Destination}",
                sourcePath, destinationPath);

            // Try fallback if specified
            if (credentials?.FallbackToDirectAccess == true)
            {
                try
                {
                    return await CopyFileInternalAsync(sourcePath, destinationPath, overwrite, progress);
                }
                catch (Exception fallbackEx)
                {
                    return (false, $"Failed even with fallback: {fallbackEx.Message}");
                }
            }

            return (false, $"Unauthorized access: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error copying file: {Source} -> {Destination}",
                sourcePath, destinationPath);
            // A destination that already exists while overwrite is false surfaces here as an
            // IOException from FileMode.CreateNew and becomes (false, "Error: ...").
            return (false, $"Error: {ex.Message}");
        }
    }

    private async Task<(bool Success, string Message)> CopyFileInternalAsync(
        string sourcePath,
        string destinationPath,
        bool overwrite,
        IProgress<long>? progress)
    {
        // 81920 bytes is one chunk per read; the same size is passed as each FileStream's internal
        // buffer.
        const int bufferSize = 81920; // 80KB buffer
        var buffer = new byte[bufferSize];
        long totalBytesRead = 0;

        // The final argument true opens the stream for asynchronous IO; FileShare.Read lets other
        // handles read the source during the copy.
        using var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, true);
        // overwrite picks FileMode.Create, which truncates an existing destination, or CreateNew,
        // which throws if it exists; FileShare.None keeps other handles off the destination until
        // both streams are disposed at method exit.
        using var destinationStream = new FileStream(destinationPath, overwrite ? FileMode.Create : FileMode.CreateNew,
            FileAccess.Write, FileShare.None, bufferSize, true);

        int bytesRead;
        // ReadAsync returns 0 only at end of stream, which ends the loop; an empty source
        // therefore yields an empty destination and never reports progress.
        while ((bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            // Only bytesRead bytes are written, since the last read usually fills the buffer only
            // partly.
            await destinationStream.WriteAsync(buffer, 0, bytesRead);
            totalBytesRead += bytesRead;
            // Progress is cumulative, not per chunk: a 200,000-byte file reports 81920, 163840 and
            // then 200000.
            progress?.Report(totalBytesRead);
        }

        return (true, "File copied successfully");
    }

    /// <summary>
    /// Check if file exists with network path and credential support
    /// </summary>
    public async Task<bool> FileExistsAsync(string path, NetworkCredentialSettings? credentials = null)
    {
        try
        {
            if (IsUncPath(path) && credentials?.HasCredentials == true)
            {
                return await WindowsImpersonationHelper.ExecuteWithImpersonationAsync(
                    credentials,
                    async () => await Task.Run(() => File.Exists(path)),
                    async () => await Task.Run(() => File.Exists(path)));
            }

            // File.Exists returns false rather than throwing for missing files, malformed paths or
            // denied access, so false can mean absent or merely inaccessible.
            return await Task.Run(() => File.Exists(path));
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error checking file existence: {Path}", path);
            return false;
        }
    }

    /// <summary>
    /// Check if directory exists with network path and credential support
    /// </summary>
    public async Task<bool> DirectoryExistsAsync(string path, NetworkCredentialSettings? credentials = null)
    {
        try
        {
            if (IsUncPath(path) && credentials?.HasCredentials == true)
            {
                return await WindowsImpersonationHelper.ExecuteWithImpersonationAsync(
                    credentials,
                    async () => await Task.Run(() => Directory.Exists(path)),
                    async () => await Task.Run(() => Directory.Exists(path)));
            }

            // Same pattern as FileExistsAsync; a path that names a file rather than a directory
            // yields false.
            return await Task.Run(() => Directory.Exists(path));
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error checking directory existence: {Path}", path);
            return false;
        }
    }

    /// <summary>
    /// Move file with network path and credential support
    /// </summary>
    public async Task<(bool Success, string Message)> MoveFileAsync(
        string sourcePath,
        string destinationPath,
        bool overwrite = false,
        NetworkCredentialSettings? credentials = null)
    {
        try
        {
            if ((IsUncPath(sourcePath) || IsUncPath(destinationPath)) &&
                credentials?.HasCredentials == true)
            {
                _logger?.LogDebug("Moving file with credentials: {Source} -> {Destination}",
                    sourcePath, destinationPath);

                // Each delegate repeats the same delete-then-move body; only the success message
                // differs.
                return await WindowsImpersonationHelper.ExecuteWithImpersonationAsync(
                    credentials,
                    async () =>
                    {
                        await Task.Run(() =>
                        {
                            // File.Move with two arguments throws when the destination exists, so
                            // overwrite is done by deleting it first; these are separate steps, so
                            // a move that then fails leaves the old destination already deleted.
                            if (overwrite && File.Exists(destinationPath))
                                File.Delete(destinationPath);
                            File.Move(sourcePath, destinationPath);
                        });
                        return (true, "File moved successfully with credentials");
                    },
                    async () =>
                    {
                        await Task.Run(() =>
                        {
                            if (overwrite && File.Exists(destinationPath))
                                File.Delete(destinationPath);
                            File.Move(sourcePath, destinationPath);
                        });
                        return (true, "File moved successfully with fallback");
                    });
            }
            else
            {
                await Task.Run(() =>
                {
                    if (overwrite && File.Exists(destinationPath))
                        File.Delete(destinationPath);
                    File.Move(sourcePath, destinationPath);
                });
                return (true, "File moved successfully");
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger?.LogError(ex, "Unauthorized access when moving file: {Source} -> {Destination}",
                sourcePath, destinationPath);

            // The direct retry repeats the delete-then-move sequence in the current context.
            if (credentials?.FallbackToDirectAccess == true)
            {
                try
                {
                    await Task.Run(() =>
                    {
                        if (overwrite && File.Exists(destinationPath))
                            File.Delete(destinationPath);
                        File.Move(sourcePath, destinationPath);
                    });
                    return (true, "File moved with direct access fallback");
                }
                catch (Exception fallbackEx)
                {
                    return (false, $"Failed even with fallback: {fallbackEx.Message}");
                }
            }

            return (false, $"Unauthorized access: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error moving file: {Source} -> {Destination}",
                sourcePath, destinationPath);
            return (false, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Delete file with network path and credential support
    /// </summary>
    public async Task<(bool Success, string Message)> DeleteFileAsync(
        string path,
        NetworkCredentialSettings? credentials = null)
    {
        try
        {
            // Unlike create, copy and move, deletion has no UnauthorizedAccessException branch, so
            // FallbackToDirectAccess is never consulted and every failure lands in the general
            // catch.
            if (IsUncPath(path) && credentials?.HasCredentials == true)
            {
                _logger?.LogDebug("Deleting file with credentials: {Path}", path);
                return await WindowsImpersonationHelper.ExecuteWithImpersonationAsync(
                    credentials,
                    async () =>
                    {
                        await Task.Run(() => File.Delete(path));
                        return (true, "File deleted successfully with credentials");
                    },
                    async () =>
                    {
                        await Task.Run(() => File.Delete(path));
                        return (true, "File deleted successfully with fallback");
                    });
            }
            else
            {
                // File.Delete does not throw when the file is missing, so a nonexistent path still
                // reports success.
                await Task.Run(() => File.Delete(path));
                return (true, "File deleted successfully");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error deleting file: {Path}", path);
            return (false, $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Get files in directory with pattern and credential support
    /// </summary>
    public async Task<string[]> GetFilesAsync(
        string path,
        string searchPattern = "*",
        SearchOption searchOption = SearchOption.TopDirectoryOnly,
        NetworkCredentialSettings? credentials = null)
    {
        try
        {
            if (IsUncPath(path) && credentials?.HasCredentials == true)
            {
                return await WindowsImpersonationHelper.ExecuteWithImpersonationAsync(
                    credentials,
                    async () => await Task.Run(() => Directory.GetFiles(path, searchPattern, searchOption)),
                    async () => await Task.Run(() => Directory.GetFiles(path, searchPattern, searchOption)));
            }

            // Directory.GetFiles returns paths that begin with the given path, e.g.
            // @"\\srv\share\a.pdf" for path @"\\srv\share" and pattern "*.pdf"; with
            // SearchOption.AllDirectories the whole subtree is searched.
            return await Task.Run(() => Directory.GetFiles(path, searchPattern, searchOption));
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error getting files from: {Path}", path);
            // An empty array stands for both an empty directory and any failure, such as a missing
            // directory or denied access; only the log entry tells them apart.
            return Array.Empty<string>();
        }
    }
}
