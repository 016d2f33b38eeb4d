using System.Text.Json;

namespace BRIVENO.SimAtlas.Infrastructure.supabase;

/// <summary>
/// The auth file holds one entry per store (the session and the stored login), so each store
/// replaces only its own data.
/// </summary>
internal static class AuthFileEntries
{
    private static readonly object FileLock = new();

    public static byte[]? Read(string path, string entry)
    {
        lock (FileLock)
        {
            if (!File.Exists(path)) return null;
            var entries = JsonSerializer.Deserialize<Dictionary<string, byte[]>>(File.ReadAllBytes(path));
            return entries != null && entries.TryGetValue(entry, out var data) ? data : null;
        }
    }

    public static void Write(string path, string entry, byte[] data)
    {
        lock (FileLock)
        {
            var entries = Load(path);
            entries[entry] = data;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(entries));
        }
    }

    /// <summary>
    /// Drops the entry; true when nothing is left, so the caller wipes and deletes the file.
    /// </summary>
    public static bool Remove(string path, string entry)
    {
        lock (FileLock)
        {
            var entries = Load(path);
            entries.Remove(entry);
            if (entries.Count == 0) return true;
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(entries));
            return false;
        }
    }

    private static Dictionary<string, byte[]> Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, byte[]>>(File.ReadAllBytes(path)) ?? [] : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
