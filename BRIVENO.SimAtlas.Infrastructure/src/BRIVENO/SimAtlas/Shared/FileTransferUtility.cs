namespace BRIVENO.SimAtlas.Shared;

public static class FileTransferUtility
{
    /// <summary>
    /// Cache files are named by their content's MD5: 32 hex digits and no extension.
    /// </summary>
    public static bool IsValidCacheFile(string path)
    {
        var name = Path.GetFileName(path);
        return name.Length == 32 && name.All(Uri.IsHexDigit);
    }
}
