using System.Diagnostics;

namespace SimAtlas.utils;

/// <summary>
/// Folder links into the Community folder: an NTFS junction on Windows, a directory symbolic link
/// elsewhere.
/// </summary>
public static class Junctions
{
    public static void CreateJunction(string junctionPath, string targetPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateSymbolicLink(junctionPath, targetPath);
            return;
        }

        using var process = Process.Start(new ProcessStartInfo("cmd.exe", $"/c mklink /J \"{junctionPath}\" \"{targetPath}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new IOException($"Could not create junction '{junctionPath}': {error}");
        }
    }

    /// <summary>
    /// Removes the link itself; the folder it points at is left as it is.
    /// </summary>
    public static void RemoveSymlink(string junctionPath)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.Delete(junctionPath, recursive: false);
        }
        else
        {
            File.Delete(junctionPath);
        }
    }

    /// <summary>
    /// Also finds links whose target is gone, which are not listed as folders off Windows.
    /// </summary>
    public static void RemoveAllSymlinks(string directory, string prefix)
    {
        foreach (var path in Directory.GetFileSystemEntries(directory, prefix + "*"))
        {
            if (new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                RemoveSymlink(path);
            }
        }
    }
}
