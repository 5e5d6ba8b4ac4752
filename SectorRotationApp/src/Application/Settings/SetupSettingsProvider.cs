/*
 * Stores SetupSettings under the key "SetupSettings"; when no stored copy loads, Get falls back to
 * an instance with null setupData.
 */
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Application.Settings
{
  /// <summary>
  /// Provider for SetupSettings.
  /// </summary>
  class SetupSettingsProvider : SettingsProvider<SetupSettings>
  {

    public override string Key => "SetupSettings";
    protected override SetupSettings GetDefaultSettings()
    {
      return new SetupSettings {setupData = null }; 
    }
  }
}
