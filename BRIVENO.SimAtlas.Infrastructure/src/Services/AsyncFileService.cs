using BRIVENO.SimAtlas.Application.Services;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// Infrastructure implementation of async file operations for cross-platform compatibility
/// Provides standard async file operations using System.IO
/// </summary>
public class AsyncFileService : IAsyncFileService
{
    /// <summary>
    /// Checks if a file exists at the specified path
    /// </summary>
    /// <param name="path">Path to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if file exists, false otherwise</returns>
    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        // Cancellation is only checked once on entry; the work is synchronous and completes before
        // the returned task.
        cancellationToken.ThrowIfCancellationRequested();
        
        return Task.FromResult(File.Exists(path));
    }

    /// <summary>
    /// Deletes a file at the specified path
    /// </summary>
    /// <param name="path">Path to file to delete</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the async operation</returns>
    public Task DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        
        // A missing file is not an error; the call then does nothing.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves a file from one location to another
    /// </summary>
    /// <param name="sourcePath">Source file path</param>
    /// <param name="destinationPath">Destination file path</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the async operation</returns>
    public Task MoveAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        
        // A missing source is ignored silently rather than raising FileNotFoundException, so
        // callers cannot tell a move from a no-op.
        if (File.Exists(sourcePath))
        {
            // Ensure destination directory exists
            var destinationDir = Path.GetDirectoryName(destinationPath);
            // A bare file name has an empty directory part, meaning the current directory, so
            // nothing is created for it.
            if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
            {
                Directory.CreateDirectory(destinationDir);
            }
            
            // Remove destination file if it exists
            if (File.Exists(destinationPath))
            {
                // Deleting first gives overwrite behavior, since File.Move with two arguments
                // throws when the destination exists; the two steps are not atomic, so a failed
                // move leaves no destination file.
                File.Delete(destinationPath);
            }
            
            // Move the file
            File.Move(sourcePath, destinationPath);
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates a directory at the specified path
    /// </summary>
    /// <param name="path">Path to create directory at</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the async operation</returns>
    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        
        // An empty or null path is skipped here instead of letting Directory.CreateDirectory
        // throw.
        if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks if a directory exists at the specified path
    /// </summary>
    /// <param name="path">Path to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if directory exists, false otherwise</returns>
    public Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        
        return Task.FromResult(Directory.Exists(path));
    }

    /// <summary>
    /// Gets the size of a file in bytes
    /// </summary>
    /// <param name="path">Path to file</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>File size in bytes, or -1 if file doesn't exist</returns>
    public Task<long> GetFileSizeAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        
        if (File.Exists(path))
        {
            var fileInfo = new FileInfo(path);
            // For a 0-byte file this returns 0, which stays distinct from the -1 returned when the
            // file is missing.
            return Task.FromResult(fileInfo.Length);
        }
        
        // Directories also give -1, since File.Exists is false for a directory path.
        return Task.FromResult(-1L);
    }
}
