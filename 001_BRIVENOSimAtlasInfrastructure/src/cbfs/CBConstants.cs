namespace BRIVENO.SimAtlas.Infrastructure.cbfs;

internal static class CBConstants
{
    /// <summary>
    /// Returned on every read rather than cached.
    /// </summary>
    public static String RuntimeLicense
    {
        get => "<CBFS_RUNTIME_LICENSE>";
    }

    public static String Guid = "{713CC6CE-B3E2-4fd9-838D-E28F558F6866}";
}
