namespace BRIVENO.SimAtlas.Shared;

public static class AppConstants
{
    public const string ApplicationName = "SimAtlas";
    public const string LauncherName = "SimAtlas Launcher";
    public const string LauncherExecutableName = "BRIVENO.SimAtlas.Launcher.exe";
    public const string CoreAppExecutableName = "BRIVENO.SimAtlas.WpfDesktop.exe";
    public const string CoreAppMutex = "BRIVENO.SimAtlas.WpfDesktop.SingleInstance";
    public const string LauncherMutex = "BRIVENO.SimAtlas.Launcher.SingleInstance";
    public const string LauncherPipeName = "BRIVENO.SimAtlas.Launcher.Pipe";
    public const string CorePipeName = "BRIVENO.SimAtlas.WpfDesktop.Pipe";

    /// <summary>
    /// The one auth file under the app folder; the session store and the login store keep their
    /// own entries in it.
    /// </summary>
    public const string AuthFileName = "auth.dat";

    public static readonly byte[] AuthPersistenceEntropy = "SimAtlas.AuthPersistence.v1"u8.ToArray();
    public static readonly byte[] LoginDataStoreEntropy = "SimAtlas.LoginDataStore.v1"u8.ToArray();

    /// <summary>
    /// The auth file under the default app folder, the one AppEnvironmentService uses without a
    /// custom root.
    /// </summary>
    public static string GetAuthFilePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ApplicationName, AuthFileName);
}
