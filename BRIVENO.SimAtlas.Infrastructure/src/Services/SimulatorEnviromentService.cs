/*
 * Finds each simulator version's UserCfg.opt and Community folder, then manages junctions in that
 * Community folder and package activation in content.xml. The Community path comes from a
 * per-version override in user settings if one exists; otherwise it is read from the
 * InstalledPackagesPath line of UserCfg.opt with "Community" appended. Every symlink operation
 * resolves the folder through GetCommunityFolderPath. Junctions are named SymlinkPrefix plus the
 * given name, and that prefix is what ClearAllSymlinks passes to Junctions.RemoveAllSymlinks. The
 * constructor and Dispose both clear the two versions. CanAddSymlink repeats AddSymlink's checks
 * but returns a message instead of throwing.
 */
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Shared;
using System.IO;
using System.Text.RegularExpressions;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

public class SimulatorEnviromentService : ISimulatorEnviromentService, IDisposable
{
	/// <summary>
	/// Supplies the CommunityFolders overrides, which GetCommunityFolderPath checks before it reads
	/// UserCfg.opt.
	/// </summary>
	private IUserSettingsService _userSettings;

	/// <summary>
	/// These four candidate UserCfg.opt locations are computed once, when the type loads. Store
	/// installs live in a package cache under LocalApplicationData, and Steam installs live under
	/// roaming ApplicationData. The "/" separators are accepted by Windows file APIs.
	/// </summary>
	private static string UserCfgPathStore2020 = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/Packages/Microsoft.FlightSimulator_8wekyb3d8bbwe/LocalCache/UserCfg.opt";
	private static string UserCfgPathSteam2020 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Microsoft Flight Simulator/UserCfg.opt";
	private static string UserCfgPathStore2024 = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/Packages/Microsoft.Limitless_8wekyb3d8bbwe/LocalCache/UserCfg.opt";
	private static string UserCfgPathSteam2024 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Microsoft Flight Simulator 2024/UserCfg.opt";

	/// <summary>
	/// Changing this value means junctions created under the old prefix no longer match in
	/// ClearAllSymlinks or RemoveSymlink.
	/// </summary>
	public string SymlinkPrefix => "SimAtlas_";

	/// <summary>
	/// Initializes a new instance of the <see cref="SimulatorEnviromentService"/> class.
	/// </summary>
	public SimulatorEnviromentService(IUserSettingsService userSettings)
	{
		// The field must be set before the cleanup calls below, because ClearAllSymlinks reaches
		// GetCommunityFolderPath, which reads _userSettings.
		_userSettings = userSettings;
		ClearAllSymlinks(SimulatorVersion.MSFS2020);
		ClearAllSymlinks(SimulatorVersion.MSFS2024);
	}

	/// <summary>
	/// A Store or Steam platform checks only that one path and does not fall back to the other.
	/// Null, or any other platform value, tries Store first, so Store wins when both files exist.
	/// An unknown version, or no existing file, ends in DirectoryNotFoundException, which
	/// TryGetCommunityFolderPath and ClearAllSymlinks catch.
	/// </summary>
	public static string FindUserCfgOpt(SimulatorVersion fsVersion, SimulatorPublishPlatfrom? platform = null)
	{
		if (fsVersion == SimulatorVersion.MSFS2020)
		{
			if (platform == SimulatorPublishPlatfrom.MicrosoftStore)
			{
				if (File.Exists(UserCfgPathStore2020))
				{
					return UserCfgPathStore2020;
				}
			}
			else if (platform == SimulatorPublishPlatfrom.Steam)
			{
				if (File.Exists(UserCfgPathSteam2020))
				{
					return UserCfgPathSteam2020;
				}
			}
			else
			{
				if (File.Exists(UserCfgPathStore2020))
				{
					return UserCfgPathStore2020;
				}
				if (File.Exists(UserCfgPathSteam2020))
				{
					return UserCfgPathSteam2020;
				}
			}
		}
		else if (fsVersion == SimulatorVersion.MSFS2024)
		{
			if (platform == SimulatorPublishPlatfrom.MicrosoftStore)
			{
				if (File.Exists(UserCfgPathStore2024))
				{
					return UserCfgPathStore2024;
				}
			}
			else if (platform == SimulatorPublishPlatfrom.Steam)
			{
				if (File.Exists(UserCfgPathSteam2024))
				{
					return UserCfgPathSteam2024;
				}
			}
			else
			{
				if (File.Exists(UserCfgPathStore2024))
				{
					return UserCfgPathStore2024;
				}
				if (File.Exists(UserCfgPathSteam2024))
				{
					return UserCfgPathSteam2024;
				}
			}
		}

		throw new DirectoryNotFoundException("Could not find UserCfg.opt path");
	}

	/// <summary>
	/// No platform is passed, so the folder lookup prefers the Store path. The first check blocks
	/// on any existing directory whose name starts with communityFolderName, ignoring case. For
	/// example, "abc" is rejected when "ABC-extra" exists. The second check catches an existing
	/// "SimAtlas_abc", which the prefix test would not match.
	/// </summary>
	public void AddSymlink(SimulatorVersion version, string communityFolderName, string targetPath)
	{
		string communityPath = GetCommunityFolderPath(version);

		bool hasExistingCommunityFolder = Directory.GetDirectories(communityPath)
			.Select(Path.GetFileName)
			.Where(name => name != null)
			.Any(name => name!.StartsWith(communityFolderName, StringComparison.OrdinalIgnoreCase));

		if (hasExistingCommunityFolder)
		{
			throw new IOException($"A file or directory starting with the name '{communityFolderName}' already exists in the Community folder.");
		}

		string symlinkPath = Path.Combine(communityPath, SymlinkPrefix + communityFolderName);

		if (Directory.Exists(symlinkPath))
		{
			throw new IOException($"A symlink with the name '{symlinkPath}' already exists in the Community folder.");
		}

		Junctions.CreateJunction(symlinkPath, targetPath);
	}

	/// <summary>
	/// The junction path is built the same way as in AddSymlink, so the name must match the one
	/// used there. A missing junction is ignored.
	/// </summary>
	public void RemoveSymlink(SimulatorVersion version, string communityFolderName)
	{
		string communityPath = GetCommunityFolderPath(version);
		string symlinkPath = Path.Combine(communityPath, SymlinkPrefix + communityFolderName);

		if (Directory.Exists(symlinkPath))
		{
			Junctions.RemoveSymlink(symlinkPath);
		}
	}

	/// <summary>
	/// This method never throws. A missing UserCfg.opt or override-less setup ends silently, and
	/// any other error is only logged, so the constructor and Dispose cannot fail here.
	/// </summary>
	public void ClearAllSymlinks(SimulatorVersion version)
	{
		try
		{
			var communityPath = GetCommunityFolderPath(version);
			Junctions.RemoveAllSymlinks(communityPath, SymlinkPrefix);
		}
		catch (DirectoryNotFoundException)
		{
			// No Community folder found, nothing to clear
		}
		catch (Exception ex)
		{
			// Log error but don't throw - this is a cleanup operation
			Serilog.Log.Error(ex, "Failed to clear all symlinks for version {Version}", version);
		}
	}

	/// <summary>
	/// Errors from FindUserCfgOpt propagate. The null check covers a path with no parent, such as a
	/// root.
	/// </summary>
	public string GetUserCfgDirectory(SimulatorVersion version, SimulatorPublishPlatfrom? platform = null)
	{
		string userCfgPath = FindUserCfgOpt(version, platform);
		string? userCfgDir = Path.GetDirectoryName(userCfgPath);

		if (userCfgDir == null)
		{
			throw new DirectoryNotFoundException($"Could not determine directory for UserCfg.opt at {userCfgPath}");
		}

		return userCfgDir;
	}


	/// <summary>
	/// Only DirectoryNotFoundException turns into false. Other failures, such as an exception while
	/// reading or parsing UserCfg.opt, still propagate. The out value is null whenever false is
	/// returned.
	/// </summary>
	public bool TryGetCommunityFolderPath(SimulatorVersion version, out string? communityFolderPath, SimulatorPublishPlatfrom? platform = null)
	{
		communityFolderPath = null;
		try
		{
			communityFolderPath = GetCommunityFolderPath(version, platform);
			return true;
		}
		catch (DirectoryNotFoundException)
		{
			return false;
		}
	}

	/// <summary>
	/// An override is returned as is, with nothing appended and the platform ignored. Without one,
	/// the first line starting with "InstalledPackagesPath " (case-sensitive, trailing space
	/// included) supplies the text between its first and last double quote. For example,
	/// InstalledPackagesPath "D:\Pkgs" gives D:\Pkgs\Community. With fewer than two quotes on that
	/// line, Substring gets a negative length and throws ArgumentOutOfRangeException.
	/// </summary>
	public string GetCommunityFolderPath(SimulatorVersion version, SimulatorPublishPlatfrom? platform = null)
	{
		if( version == SimulatorVersion.MSFS2020 && _userSettings.Current.CommunityFolders.TryGetValue(SimulatorVersion.MSFS2020, out string? customPath))
		{
			return customPath;
		}
		if (version == SimulatorVersion.MSFS2024 && _userSettings.Current.CommunityFolders.TryGetValue(SimulatorVersion.MSFS2024, out string? customPath2))
		{
			return customPath2;
		}

		var lines = File.ReadAllLines(FindUserCfgOpt(version, platform));
		string? installedPackagesPath = null;
		foreach (var line in lines)
		{
			if (line.StartsWith("InstalledPackagesPath "))
			{
				var start = line.IndexOf("\"") + 1;
				var end = line.LastIndexOf("\"");
				installedPackagesPath = line.Substring(start, end - start);
				break;
			}
		}

		if (installedPackagesPath == null)
		{
			throw new DirectoryNotFoundException("Could not find Community folder path in UserCfg.opt");
		}

		return Path.Combine(installedPackagesPath, "Community");
	}


	public void Dispose()
	{
		ClearAllSymlinks(SimulatorVersion.MSFS2020);
		ClearAllSymlinks(SimulatorVersion.MSFS2024);
	}

	/// <summary>
	/// Returns string.Empty when adding is allowed, otherwise a message. Errors from the Community
	/// folder lookup still throw, so the checks here must be kept in step with AddSymlink.
	/// </summary>
	public string CanAddSymlink(SimulatorVersion version, string communityFolderName, string targetPath)
	{
		string communityPath = GetCommunityFolderPath(version);
		bool hasExistingCommunityFolder = Directory.GetDirectories(communityPath)
			.Select(Path.GetFileName)
			.Where(name => name != null)
			.Any(name => name!.StartsWith(communityFolderName, StringComparison.OrdinalIgnoreCase));
		if (hasExistingCommunityFolder)
		{
			return $"Folder \'{communityFolderName}\' already exists in the Community folder.";
		}
		string symlinkPath = Path.Combine(communityPath, SymlinkPrefix + communityFolderName);
		if (Directory.Exists(symlinkPath))
		{
			return $"A symlink with the name '{symlinkPath}' already exists in the Community folder.";
		}
		return string.Empty;
	}

	/// <summary>
	/// Finds the content.xml file path based on the UserCfg.opt directory
	/// For MSFS2020, this is typically in the same directory as UserCfg.opt
	/// For MSFS2024, this is in a subdirectory
	/// </summary>
	private static string? FindContentXmlPath(SimulatorVersion version)
	{
		// This method always returns null instead of throwing. No platform is passed, so the Store
		// UserCfg.opt is used when both installs exist.
		try
		{
			if (version == SimulatorVersion.MSFS2020)
			{
				var userCfgPath = FindUserCfgOpt(version);
				var userCfgDir = Path.GetDirectoryName(userCfgPath);
				var contentXmlPath = Path.Combine(userCfgDir!, "content.xml");

				if (File.Exists(contentXmlPath))
				{
					Serilog.Log.Debug("Found content.xml for MSFS2020 at {Path}", contentXmlPath);
					return contentXmlPath;
				}
			}
			else if (version == SimulatorVersion.MSFS2024)
			{
				var userCfgPath = FindUserCfgOpt(version);
				var userCfgDir = Path.GetDirectoryName(userCfgPath);
				// The first subdirectory holding content.xml wins. Directory.GetDirectories does
				// not guarantee any order, so with several profiles the choice may vary.
				foreach ( var subdir in Directory.GetDirectories(userCfgDir!) )
				{
					var contentXmlPath = Path.Combine(subdir, "content.xml");
					if (File.Exists(contentXmlPath))
					{
						Serilog.Log.Debug("Found content.xml for MSFS2024 at {Path}", contentXmlPath);
						return contentXmlPath;
					}
				}
			}

			Serilog.Log.Information("content.xml not found for {Version}", version);
			return null;
		}
		catch (DirectoryNotFoundException ex)
		{
			Serilog.Log.Information(ex, "Could not locate directory for content.xml for {Version}", version);
			return null;
		}
		catch (Exception ex)
		{
			Serilog.Log.Error(ex, "Error searching for content.xml for {Version}", version);
			return null;
		}
	}


	/// <summary>
	/// Disables packages in content.xml by setting their active attribute to "SystemDisabled"
	/// </summary>
	/// <param name="disablePackages">List of package names to disable</param>
	/// <param name="version">Simulator version (MSFS2020 or MSFS2024)</param>
	public void DisablePackagesInContentXml(List<string> disablePackages, SimulatorVersion version)
	{
		// MSFS2020 returns here without touching any file.
		if (version == SimulatorVersion.MSFS2020)
		{
			return;
		}
		if (disablePackages == null || disablePackages.Count == 0)
		{
			Serilog.Log.Debug("No packages to disable in content.xml");
			return;
		}

		var contentXmlPath = FindContentXmlPath(version);
		if (contentXmlPath == null)
		{
			Serilog.Log.Information("content.xml not found for {Version}, skipping package disable operation", version);
			return;
		}

		try
		{
			var content = File.ReadAllText(contentXmlPath);
			var disabledCount = 0;

			foreach (var packageName in disablePackages)
			{
				// Pattern to match: <Package name="packageName" active="Activated" />
				// Replace active="Activated" with active="SystemDisabled"
				var searchPattern = $"<Package\\s+name=\"{Regex.Escape(packageName)}\"\\s+active=\"Activated\"\\s*/>";
				var replacePattern = $"<Package name=\"{packageName}\" active=\"SystemDisabled\"/>";
				
				var regex = new Regex(searchPattern, RegexOptions.IgnoreCase);
				if (regex.IsMatch(content))
				{
					content = regex.Replace(content, replacePattern);
					// This counts packages, not matches; Replace rewrites every occurrence of a
					// given name.
					disabledCount++;
					Serilog.Log.Debug("Disabled package '{PackageName}' in content.xml", packageName);
				}
			}

			// The file is written once, and only if at least one package changed.
			if (disabledCount > 0)
			{
				File.WriteAllText(contentXmlPath, content);
				Serilog.Log.Information("Successfully disabled {Count} package(s) in content.xml for {Version}",
					disabledCount,
					version);
			}
			else
			{
				Serilog.Log.Debug("No matching packages found to disable in content.xml for {Version}", version);
			}
		}
		catch (IOException ex)
		{
			Serilog.Log.Error(ex, "Failed to read or write content.xml at {Path}", contentXmlPath);
			// Unlike the lookup step, read and write failures are logged and then rethrown to the
			// caller.
			throw;
		}
		catch (Exception ex)
		{
			Serilog.Log.Error(ex, "Unexpected error while disabling packages in content.xml for {Version}", version);
			throw;
		}
	}
}
