/*
 * Instance wrapper that forwards driver uninstall requests to the static cbfs helper, so callers
 * can depend on the interface.
 */
using BRIVENO.SimAtlas.Infrastructure.cbfs;

namespace BRIVENO.SimAtlas.Infrastructure.Services;


public class CbfsHelpers : ICbfsHelpers
{
	public int UninstallDriver(string driverPath)
	{
		return global::BRIVENO.SimAtlas.Infrastructure.cbfs.CbfsHelpers.UninstallDriver(driverPath);
	}
}
