/*
 * Keeps user settings in memory, backed by a JSON config.json under the environment's root path.
 * The file is read once at construction, and Current holds that result. Update writes new settings
 * through Save, swaps Current, then raises SettingsChanged, in that order. Reads fall back to
 * defaults on any failure, while write failures reach the caller as InvalidOperationException.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text.Json;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Providers;
using BRIVENO.SimAtlas.Domain.Events;

namespace BRIVENO.SimAtlas.Infrastructure;

public class UserSettingsService : IUserSettingsService
{
    /// <summary>
    /// Both Save and Load use this one instance, so camelCase names written to the file are the
    /// same names read back.
    /// </summary>
    static public JsonSerializerOptions JsonSerializerOptions { get; } = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    private readonly string _settingsFile;

    private UserSettings _currentSettings;
    private readonly ILogger<UserSettingsService>? _logger;

    public event EventHandler<UserSettingsChangedEventArgs>? SettingsChanged;

    public UserSettings Current => _currentSettings;

    public UserSettingsService(IAppEnvironmentService env, ILogger<UserSettingsService>? logger = null)
    {
        _logger = logger;
        _settingsFile = Path.Combine(env.RootPath, "config.json");
        // Load catches every exception, so a missing, empty or corrupt file gives a default
        // UserSettings and construction still succeeds.
        _currentSettings = Load();
    }

    public void Save(UserSettings settings)
    {
        try
        {
            // Ensure the directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsFile)!);
            // Serialize settings to JSON
            var json = JsonSerializer.Serialize(settings, JsonSerializerOptions);

            // Write to file synchronously
            File.WriteAllText(_settingsFile, json);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger?.LogError(ex, "Permission denied when saving settings to {SettingsFile}", _settingsFile);
            // Every save failure is logged and rethrown as InvalidOperationException with the
            // original as inner exception, so callers can catch one type.
            throw new InvalidOperationException("Unable to save settings due to permission issues.", ex);
        }
        catch (IOException ex)
        {
            _logger?.LogError(ex, "I/O error when saving settings to {SettingsFile}", _settingsFile);
            throw new InvalidOperationException("Unable to save settings due to file access issues.", ex);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error when saving settings to {SettingsFile}", _settingsFile);
            throw new InvalidOperationException("Failed to save settings.", ex);
        }
    }

    public UserSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsFile))
            {
                _logger?.LogInformation("Settings file not found at {SettingsFile}, using defaults", _settingsFile);
                return new UserSettings();
            }

            var json = File.ReadAllText(_settingsFile);
            var result = JsonSerializer.Deserialize<UserSettings>(json, JsonSerializerOptions);

            // Deserialize returns null when the file holds the JSON literal null, which is treated
            // like a missing file.
            if (result == null)
            {
                _logger?.LogWarning("Deserialized settings were null, using defaults");
                return new UserSettings();
            }

            _logger?.LogDebug("Loaded settings from {SettingsFile}", _settingsFile);
            return result;
        }
        catch (JsonException ex)
        {
            _logger?.LogError(ex, "Invalid JSON in settings file {SettingsFile}", _settingsFile);
            return new UserSettings();
        }
        catch (IOException ex)
        {
            _logger?.LogError(ex, "I/O error when reading settings from {SettingsFile}", _settingsFile);
            return new UserSettings();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error when loading settings from {SettingsFile}", _settingsFile);
            return new UserSettings();
        }
    }

    public void Update(UserSettings newSettings)
    {
        try
        {
            // When Equals reports the settings unchanged, nothing is written and no event is
            // raised.
            if (!this._currentSettings.Equals(newSettings))
            {
                // Current only after a successful save: if Save throws, the old values stay.
                Save(newSettings);
                this._currentSettings = newSettings;
                OnSettingsChanged(new UserSettingsChangedEventArgs(newSettings));
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to update settings");
            throw;
        }
    }

    protected virtual void OnSettingsChanged(UserSettingsChangedEventArgs e)
    {
        // Handlers run synchronously after Current has changed; one that throws goes through
        // Update's catch and is rethrown, though the new settings are already saved.
        SettingsChanged?.Invoke(this, e);
    }

    public bool Exists()
    {
        // Only reports whether the file is on disk; Current may still hold defaults from a failed
        // read of an existing file.
        return File.Exists(_settingsFile);
    }
}
