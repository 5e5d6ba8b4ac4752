/*
 * Stores WindowSettings under the key "WindowSettings", which names its .dat files; if neither
 * file loads, Get returns a 1007×876 window at top 100, left 200.
 */
namespace SectorRotationApp.Application.Settings
{
  /// <summary>
  /// Provider for WindowSettings.
  /// </summary>
  class WindowSettingsProvider : SettingsProvider<WindowSettings>
  {
    public override string Key => "WindowSettings";
    protected override WindowSettings GetDefaultSettings()
    {
      return new WindowSettings { Top = 100, Left = 200, Width = 1007, Height = 876, FirstShow = true, GridHeights = string.Empty, Visibilities = string.Empty };
    }
  }
}
