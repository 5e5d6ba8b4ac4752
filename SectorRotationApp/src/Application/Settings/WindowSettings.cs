/*
 * Stores a window's position, size, first-show flag and two layout strings, and turns them to and
 * from a semicolon-separated "Key:value" line. The type converter sends string input to
 * FromString, which is how SettingsProvider<T> loads this type.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace SectorRotationApp.Application.Settings
{
  [TypeConverter(typeof(WindowSettingsTypeConverter))]
  public class WindowSettings
  {
    public double Width { get; set; }
    public double Height { get; set; }
    public double Top { get; set; }
    public double Left { get; set; }
    public bool FirstShow { get; set; }
    public string GridHeights { get; set; }
    public string Visibilities { get; set; }

    /// <summary>
    /// Doubles use the invariant culture so a comma-decimal locale still writes "1007.5"; a null
    /// GridHeights or Visibilities is written as an empty value.
    /// </summary>
    public override string ToString()
    {
      return string.Format("Top:{0};Left:{1};Width:{2};Height:{3};FirstShow:{4};GridHeights:{5};Visibilities:{6}",
                           Top.ToString(CultureInfo.InvariantCulture.NumberFormat),
                           Left.ToString(CultureInfo.InvariantCulture.NumberFormat),
                           Width.ToString(CultureInfo.InvariantCulture.NumberFormat),
                           Height.ToString(CultureInfo.InvariantCulture.NumberFormat),
                           FirstShow.ToString(),
                           GridHeights,Visibilities);
    }

    /// <summary>
    /// Each Substring offset equals its key's length including the colon: "Top:" is 4 and
    /// "Visibilities:" is 13. Missing keys keep 0, false or null. An empty or non-numeric number,
    /// or a flag other than True or False, makes double.Parse or bool.Parse throw. A ';' inside
    /// GridHeights or Visibilities would cut the value short.
    /// </summary>
    public static WindowSettings FromString(string data)
    {
      WindowSettings windowSettings = new WindowSettings();

      string[] results = data.Split(new char[] { ';' });
      foreach (string part in results)
      {
        if (part.StartsWith("Top:"))
          windowSettings.Top = double.Parse(part.Substring(4), CultureInfo.InvariantCulture.NumberFormat);
        if (part.StartsWith("Left:"))
          windowSettings.Left = double.Parse(part.Substring(5), CultureInfo.InvariantCulture.NumberFormat);
        if (part.StartsWith("Width:"))
          windowSettings.Width = double.Parse(part.Substring(6), CultureInfo.InvariantCulture.NumberFormat);
        if (part.StartsWith("Height:"))
          windowSettings.Height = double.Parse(part.Substring(7), CultureInfo.InvariantCulture.NumberFormat);
        if (part.StartsWith("FirstShow:"))
          windowSettings.FirstShow = bool.Parse(part.Substring(10));
        if (part.StartsWith("GridHeights:"))
          windowSettings.GridHeights = part.Substring(12);
        if (part.StartsWith("Visibilities:"))
          windowSettings.Visibilities = part.Substring(13);
      }

      return windowSettings;
    }
  }

  public class WindowSettingsTypeConverter : TypeConverter
  {
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
      return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
      if (value.GetType() == typeof(string))
      {
        return WindowSettings.FromString((string)value);
      }
      return base.ConvertFrom(context, culture, value);
    }
  }
}
