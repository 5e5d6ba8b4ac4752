using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SectorRotationApp.Application.Settings
{
  /// <summary>
  /// Locator for settings providers, maintaining a registry of providers per settings type.
  /// </summary>
  public static class SettingsProviderLocator
  {
    /// <summary>
    /// Holds one provider per settings type. It is thread-safe, and the first registration wins.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, object> _providers = new ConcurrentDictionary<Type, object>();

    /// <summary>
    /// Gets a provider for the specified settings type.
    /// </summary>
    /// <typeparam name="T">The settings class type.</typeparam>
    /// <returns>The provider if registered, null if not.</returns>
    public static SettingsProvider<T> GetProvider<T>() where T : class
    {
      if (_providers.TryGetValue(typeof(T), out object provider))
      {
        return provider as SettingsProvider<T>;
      }
      Trace.WriteLine($"Settings provider for type {typeof(T).Name} was not found.");
      return null;
    }

    /// <summary>
    /// Registers a provider for a specific settings type.
    /// </summary>
    /// <typeparam name="T">The settings class type.</typeparam>
    /// <param name="provider">The provider instance to register.</param>
    public static void RegisterProvider<T>(SettingsProvider<T> provider) where T : class
    {
      // A duplicate registration is ignored and only traced, so the original provider stays in
      // effect.
      if (!_providers.TryAdd(typeof(T), provider))
      {
        Trace.WriteLine($"A provider for type {typeof(T).Name} is already registered.");
      }
    }
  }
}
