/*
 * Keeps UI settings in ui-config.json under the environment root path. Settings are loaded once at
 * construction and held in Current. Update saves first, then swaps Current, then raises
 * SettingsChanged. Load never throws and falls back to defaults, while Save wraps every failure in
 * InvalidOperationException.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Infrastructure.Services;



public class UISettingsService : IUISettingsService
{
	private readonly string _settingsFile;
	private UISettings _currentSettings;
	private readonly ILogger<UISettingsService>? _logger;


	public event EventHandler<UISettingsChangedEventArgs>? SettingsChanged;
	public UISettings Current => _currentSettings;
	/// <summary>
	/// Save and Load share these options so camelCase property names round-trip. The options are
	/// static and public, so other code can use the same format.
	/// </summary>
	public static JsonSerializerOptions JsonSerializerOptions { get; } = new JsonSerializerOptions
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = true,
	};

	public UISettingsService(IAppEnvironmentService env, ILogger<UISettingsService>? logger = null)
	{
		_logger = logger;
		_settingsFile = Path.Combine(env.RootPath, "ui-config.json");
		// Load cannot throw, so construction succeeds even when the file is missing or corrupt.
		// Exists tells whether a file was actually present.
		_currentSettings = Load();
	}

	public void Save(UISettings settings)
	{
		try
		{
			// Creates the root folder if it is absent; this does nothing when the folder already
			// exists.
			Directory.CreateDirectory(Path.GetDirectoryName(_settingsFile)!);
			var json = JsonSerializer.Serialize(settings, JsonSerializerOptions);
			File.WriteAllText(_settingsFile, json);
		}
		catch (UnauthorizedAccessException ex)
		{
			_logger?.LogError(ex, "Permission denied when saving UI settings to {SettingsFile}", _settingsFile);
			// Every failure leaves as InvalidOperationException, with the original exception kept
			// as the inner one.
			throw new InvalidOperationException("Unable to save UI settings due to permission issues.", ex);
		}
		catch (IOException ex)
		{
			_logger?.LogError(ex, "I/O error when saving UI settings to {SettingsFile}", _settingsFile);
			throw new InvalidOperationException("Unable to save UI settings due to file access issues.", ex);
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Unexpected error when saving UI settings to {SettingsFile}", _settingsFile);
			throw new InvalidOperationException("Failed to save UI settings.", ex);
		}
	}

	public UISettings Load()
	{
		try
		{
			// A missing file gives defaults without creating one; the first write happens only
			// through Save.
			if (!File.Exists(_settingsFile))
			{
				_logger?.LogInformation("UI settings file not found at {SettingsFile}, using defaults", _settingsFile);
				return new UISettings();
			}

			var json = File.ReadAllText(_settingsFile);
			var settings = JsonSerializer.Deserialize<UISettings>(json, JsonSerializerOptions);
			
			// A file holding the JSON literal null deserializes to null, which is handled here.
			if (settings == null)
			{
				_logger?.LogWarning("Deserialized UI settings were null, using defaults");
				return new UISettings();
			}

			_logger?.LogDebug("Loaded UI settings from {SettingsFile}", _settingsFile);
			return settings;
		}
		catch (JsonException ex)
		{
			_logger?.LogError(ex, "Invalid JSON in UI settings file {SettingsFile}", _settingsFile);
			return new UISettings(); // fallback to defaults
		}
		catch (IOException ex)
		{
			_logger?.LogError(ex, "I/O error when reading UI settings from {SettingsFile}", _settingsFile);
			return new UISettings(); // fallback to defaults
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Unexpected error when loading UI settings from {SettingsFile}", _settingsFile);
			return new UISettings(); // fallback to defaults
		}
	}

	public void Update(UISettings newSettings)
	{
		try
		{
			// UISettings.Equals decides whether anything happens; when it reports equal, nothing
			// is saved and no event is raised.
			if (!_currentSettings.Equals(newSettings))
			{
				// Current only after a successful save: if Save throws, the old settings stay.
				Save(newSettings);
				_currentSettings = newSettings;
				OnSettingsChanged(new UISettingsChangedEventArgs(newSettings));
			}
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Failed to update UI settings");
			throw;
		}
	}

	protected virtual void OnSettingsChanged(UISettingsChangedEventArgs e)
	{
		// Handlers run synchronously on the caller's thread, after Current has already changed.
		SettingsChanged?.Invoke(this, e);
	}

	public bool Exists() => File.Exists(_settingsFile);
}
