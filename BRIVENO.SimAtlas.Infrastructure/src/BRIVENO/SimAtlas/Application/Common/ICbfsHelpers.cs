namespace BRIVENO.SimAtlas.Application.Common;

/// <summary>
/// Driver operations the uninstall cleanup needs; the instance form lets tests hand in their own.
/// </summary>
public interface ICbfsHelpers
{
    int UninstallDriver(string driverPath);
}
