using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SectorRotationApp.Application.Settings
{
  /// <summary>
  /// Base class for settings providers.
  /// Settings are cached in memory and stored in files under the user's application data folder.
  /// </summary>
  /// <typeparam name="T">The settings class type.</typeparam>
  public abstract class SettingsProvider<T> where T : class
  {
    /// <summary>
    /// Settings are cached per provider instance. The "remote" store is the Settings folder and the
    /// "local" one is the Cache folder, both under the same root.
    /// </summary>
    private static readonly Random _random = new Random();
    private const int MaxRemotePayloadBytes = 8 * 1024 * 1024;
    private readonly object _cacheLockLocal = new object();
    private readonly object _cacheLockRemote = new object();
    private T _cachedData;

    /// <summary>
    /// Gets the settings key (e.g., "UserSettings").
    /// </summary>
    public abstract string Key { get; }

    /// <summary>
    /// Returns the default instance if no settings are found.
    /// </summary>
    protected abstract T GetDefaultSettings();

    private static string SettingsRoot
    {
      get
      {
        // Every provider shares this root and is told apart only by Key, so two providers with the
        // same Key would overwrite each other's files.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorriZa");
      }
    }

    private static string RemoteSettingsPath(string objectId)
    {
      return Path.Combine(SettingsRoot, "Settings", objectId + ".dat");
    }

    private static string LocalCachePath(string objectId)
    {
      return Path.Combine(SettingsRoot, "Cache", objectId + ".dat");
    }

    /// <summary>
    /// Retrieves settings for a portfolio strategy.
    /// Fetches either from the settings folder or from the local cache, with an in-memory cache.
    /// </summary>
    /// <returns>The settings object.</returns>
    public T Get(TimeSpan timeout)
    {
      // The Settings folder is tried first, and the Cache folder is consulted only when that
      // fails.
      lock (_cacheLockRemote)
      {
        if (_cachedData != null)
        {
          return _cachedData;
        }

        if (TryGetRemotely(Key, timeout, out _cachedData))
        {
          return _cachedData;
        }
      }

      lock (_cacheLockLocal)
      {
        if (TryGetLocally(Key, out _cachedData))
        {
          return _cachedData;
        }
      }

      // The default is cached as well, so later calls will not look at the files again until Set
      // is called.
      Trace.WriteLine($"DEFAULT Settings returned locally for key {Key}.");
      _cachedData = GetDefaultSettings();
      return _cachedData;
    }

    /// <summary>
    /// Attempts to retrieve settings from the local cache.
    /// </summary>
    /// <param name="objectId">The settings key.</param>
    /// <param name="data">The retrieved settings object.</param>
    /// <returns>True if successful, otherwise false.</returns>
    protected static bool TryGetFromLocalCache(string objectId, out T data)
    {
      return TryGetLocally(objectId, out data);
    }

    /// <summary>
    /// Attempts to retrieve settings from the settings store.
    /// </summary>
    /// <param name="objectId">The settings key.</param>
    /// <param name="timeout">The timeout for the call.</param>
    /// <param name="data">The retrieved settings object.</param>
    /// <returns>True if successful, otherwise false.</returns>
    protected static bool TryGetFromSettingsStore(string objectId, TimeSpan timeout, out T data)
    {
      return TryGetRemotely(objectId, timeout, out data);
    }

    /// <summary>
    /// Attempts to retrieve settings from the local file system.
    /// </summary>
    private static bool TryGetLocally(string objectId, out T data)
    {
      data = null;
      try
      {
        string filePath = LocalCachePath(objectId);
        if (!File.Exists(filePath)) return false;

        string serialized = File.ReadAllText(filePath, Encoding.UTF8);
        return TryDeserialize(serialized, out data);
      }
      catch (Exception ex)
      {
        Trace.WriteLine($"TryGetLocally failed: {ex.Message}", "ERROR");
        return false;
      }
    }

    /// <summary>
    /// Attempts to retrieve settings from the settings folder.
    /// </summary>
    private static bool TryGetRemotely(string objectId, TimeSpan timeout, out T data)
    {
      data = null;
      try
      {
        string filePath = RemoteSettingsPath(objectId);

        if (!File.Exists(filePath))
        {
          Trace.WriteLine($"Data for key {objectId} not found remotely.", "INFO");
          return false;
        }

        string serialized = File.ReadAllText(filePath, Encoding.UTF8);

        if (!TryDeserialize(serialized, out data))
        {
          return false;
        }

        return data != null;
      }
      catch (Exception ex)
      {
        Trace.WriteLine($"Error retrieving data for key {objectId} remotely: {ex.Message}", "ERROR");
        return false;
      }
    }

    /// <summary>
    /// Saves settings for a portfolio strategy.
    /// Updates the in-memory cache and persists to both the settings folder and the local cache.
    /// </summary>
    /// <param name="settings">The settings object to save.</param>
    public void Set(T settings)
    {
      if (settings == null)
      {
        throw new ArgumentNullException(nameof(settings));
      }

      // The in-memory value is replaced before either write, so Get returns it even if both file
      // writes fail.
      _cachedData = settings;

      // Write failures are logged and swallowed. Set never throws for I/O errors.
      lock (_cacheLockRemote)
      {
        try
        {
          SaveRemotely(Key, settings, TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
          Trace.WriteLine($"Failed to save settings for key {Key} remotely: {ex.Message}", "ERROR");
        }
      }

      lock (_cacheLockLocal)
      {
        try
        {
          SaveLocally(Key, settings);
        }
        catch (Exception ex)
        {
          Trace.WriteLine($"Failed to save settings for key {Key} locally: {ex.Message}", "ERROR");
        }
      }
    }

    /// <summary>
    /// Returns int.MaxValue when ToString throws, so that SaveRemotely skips the write instead of
    /// failing.
    /// </summary>
    private static int EstimatePayloadSizeBytes(T data)
    {
      if (data == null)
      {
        return 0;
      }

      try
      {
        string serialized = data.ToString() ?? string.Empty;
        return Encoding.UTF8.GetByteCount(serialized);
      }
      catch
      {
        return int.MaxValue;
      }
    }

    /// <summary>
    /// Saves settings to the settings folder.
    /// </summary>
    private void SaveRemotely(string objectId, T data, TimeSpan timeout)
    {
      int estimatedPayloadBytes = EstimatePayloadSizeBytes(data);
      // Anything above 8 MiB (8,388,608 bytes of UTF-8) is skipped for the Settings folder but
      // still written to the Cache folder by Set.
      if (estimatedPayloadBytes > MaxRemotePayloadBytes)
      {
        Trace.WriteLine(string.Format("Skipping remote save for key {0}. Estimated payload {1} bytes exceeds max {2} bytes.", objectId, estimatedPayloadBytes, MaxRemotePayloadBytes), "WARN");
        return;
      }

      try
      {
        string serialized = Serialize(data);
        string filePath = RemoteSettingsPath(objectId);

        string dir = Path.GetDirectoryName(filePath);
        Directory.CreateDirectory(dir);

        File.WriteAllText(filePath, serialized, Encoding.UTF8);

        Trace.WriteLine($"Successfully saved settings for key {objectId} remotely. Estimated payload bytes: {estimatedPayloadBytes}.", "INFO");
      }
      catch (Exception ex)
      {
        Trace.WriteLine($"Failed to save settings for key {objectId} remotely. Estimated payload bytes: {estimatedPayloadBytes}. Error: {ex}", "ERROR");
      }
    }

    /// <summary>
    /// Saves settings locally.
    /// </summary>
    private void SaveLocally(string objectId, T data)
    {
      try
      {
        string serialized = Serialize(data);
        string filePath = LocalCachePath(objectId);

        string dir = Path.GetDirectoryName(filePath);
        Directory.CreateDirectory(dir);

        File.WriteAllText(filePath, serialized, Encoding.UTF8);

        Trace.WriteLine($"Successfully saved settings for key {objectId} locally.", "INFO");
      }
      catch (Exception ex)
      {
        Trace.WriteLine($"Failed to save settings for key {objectId} locally: {ex.Message}", "ERROR");
      }
    }

    /// <summary>
    /// The settings converters do not override CanConvertTo, so the base TypeConverter converts to
    /// string through ToString.
    /// </summary>
    private static string Serialize(T data)
    {
      TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
      if (converter != null && converter.CanConvertTo(typeof(string)))
      {
        return converter.ConvertToString(null, CultureInfo.InvariantCulture, data);
      }

      return data.ToString();
    }

    /// <summary>
    /// Empty file content counts as "not found", which lets Get fall through to the next source.
    /// </summary>
    private static bool TryDeserialize(string serialized, out T data)
    {
      data = null;
      if (string.IsNullOrEmpty(serialized))
      {
        return false;
      }

      TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
      if (converter != null && converter.CanConvertFrom(typeof(string)))
      {
        data = (T)converter.ConvertFromString(null, CultureInfo.InvariantCulture, serialized);
        return data != null;
      }

      return false;
    }
  }
}
