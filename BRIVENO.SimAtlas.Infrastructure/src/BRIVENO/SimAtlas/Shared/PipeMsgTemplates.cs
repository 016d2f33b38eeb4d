namespace BRIVENO.SimAtlas.Shared;

public static class PipeMsgTemplates
{
    public static string LauncherPathTemplate(string launcherPath) => $"LauncherPath:{launcherPath}";
}
