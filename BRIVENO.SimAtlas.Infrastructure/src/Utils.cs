namespace BRIVENO.SimAtlas.Infrastructure;

public static class Utils
{
    public static class FileProcessor
    {
        /// <summary>
        /// Splits a drive path into its first folder and the rest: "\A\B\C" gives ("A", "B\C"), and
        /// the drive's root gives two empty strings.
        /// </summary>
        public static (string TopFolder, string SubFolder) SeperateTopLevelFolder(string path)
        {
            var parts = path.Trim('\\').Split('\\', 2);
            return (parts[0], parts.Length > 1 ? parts[1] : string.Empty);
        }
    }
}
