/*
 * Keeps the app's display and behaviour preferences as raw strings and turns them to and from one
 * semicolon-separated "Key:value" line. ToString writes every key. FromString splits the line and
 * fills properties by key prefix. When neither DefaultTradeStyle nor IsShowMtfRow is present, it
 * moves six flag values one property along. The type converter sends string input to FromString,
 * which is how SettingsProvider<T> loads this type. A trace line records the related flags after
 * serializing and after each parse stage.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace SectorRotationApp.Application.Settings
{
  /// <summary>
  /// The attribute lets TypeDescriptor.GetConverter find the converter below, so text read from
  /// disk becomes an instance through FromString.
  /// </summary>
  [TypeConverter(typeof(SectorRotationAppSettingsTypeConverter))]
  public class SectorRotationAppSettings
  {
    /// <summary>
    /// Every value, numbers and flags included, is kept as text exactly as read; nothing in this
    /// class parses or checks it.
    /// </summary>
    public string UserId { get; set; }
    public string DefaultPortfolioId { get; set; }
    public string DefaultPeriod { get; set; }
    public string DefaultSort { get; set; }
    public string DefaultLabels { get; set; }
    public string DefaultNumbers { get; set; }
    public string DefaultCurrency { get; set; }
    public string DefaultCharts { get; set; }
    public string DefaultLiquidity { get; set; }
    public string DefaultMode { get; set; }
    public string DefaultShowLevels { get; set; }
    public string DefaultSortTopCount { get; set; }
    public string MomentumFontSize { get; set; }
    public string DefaultTradeStyle { get; set; }
    public string IsShowMomentum { get; set; }
    public string IsShowCurrentPriceLine { get; set; }
    public string IsLowTfOneMin { get; set; }
    public string IsShowMtfRow { get; set; }
    public string IsIndividualInstrumentCalculation { get; set; }
    public string ShowRestorePortfolioButton { get; set; }
    public string IsDiagnosticLoggingEnabled { get; set; }
    /// <summary>
    /// Every property but DefaultCurrency must be non-null here, since each is dereferenced with
    /// ToString; a null or empty DefaultCurrency is written as an empty value. No value may contain
    /// ';', which FromString splits on.
    /// </summary>
    public override string ToString()
    {
      // Keys are written in a different order from the declarations; FromString matches by prefix,
      // so the order has no effect on a round trip.
      string serialized = string.Format("UserId:{0};DefaultPortfolioId:{1};DefaultPeriod:{2};DefaultSort:{3};DefaultLabels:{4};DefaultCurrency:{5};DefaultCharts:{6};DefaultLiquidity:{7};DefaultNumbers:{8};DefaultMode:{9};DefaultShowLevels:{10};DefaultSortTopCount:{11};MomentumFontSize:{12};DefaultTradeStyle:{13};IsShowMtfRow:{14};IsShowMomentum:{15};IsShowCurrentPriceLine:{16};IsLowTfOneMin:{17};IsIndividualInstrumentCalculation:{18};ShowRestorePortfolioButton:{19};IsDiagnosticLoggingEnabled:{20}",
        UserId.ToString(CultureInfo.InvariantCulture.NumberFormat),
        DefaultPortfolioId.ToString(CultureInfo.InvariantCulture.NumberFormat),
        DefaultPeriod.ToString(CultureInfo.InvariantCulture.NumberFormat),
        DefaultSort.ToString(CultureInfo.InvariantCulture.NumberFormat),
        DefaultLabels.ToString(CultureInfo.InvariantCulture.NumberFormat),
        string.IsNullOrEmpty(DefaultCurrency) ? "" : DefaultCurrency,
        DefaultCharts.ToString(),
        DefaultLiquidity.ToString(CultureInfo.InvariantCulture.NumberFormat),
        DefaultNumbers.ToString(),
        DefaultMode.ToString(),
        DefaultShowLevels.ToString(),
        DefaultSortTopCount.ToString(),
        MomentumFontSize.ToString(),
        DefaultTradeStyle.ToString(),
        IsShowMtfRow.ToString(),
        IsShowMomentum.ToString(),
        IsShowCurrentPriceLine.ToString(),
        IsLowTfOneMin.ToString(),
        IsIndividualInstrumentCalculation.ToString(),
        ShowRestorePortfolioButton.ToString(),
        IsDiagnosticLoggingEnabled.ToString());
      TraceMtfRowSettings("Serialize", serialized, this);
      return serialized;
    }

    /// <summary>
    /// Returns the text after the first colon, so later colons stay in the value: "DefaultMode:a:b"
    /// gives "a:b". An empty part, a part with no colon, or "DefaultMode:" gives an empty string
    /// rather than null.
    /// </summary>
    private static string ReadSettingPartValue(string part)
    {
      if (string.IsNullOrEmpty(part))
      {
        return string.Empty;
      }

      int separatorIndex = part.IndexOf(':');
      if (separatorIndex < 0 || separatorIndex >= part.Length - 1)
      {
        return string.Empty;
      }

      return part.Substring(separatorIndex + 1);
    }

    /// <summary>
    /// Writes one INFO trace line with the raw text length (0 for null), whether the raw text holds
    /// the IsShowMtfRow and DefaultTradeStyle keys, and the current values of three properties,
    /// showing "&lt;null&gt;" for unset ones.
    /// </summary>
    private static void TraceMtfRowSettings(string phase, string serialized, SectorRotationAppSettings settings)
    {
      bool hasIsShowMtfRow = !string.IsNullOrEmpty(serialized) && serialized.IndexOf("IsShowMtfRow:", StringComparison.Ordinal) >= 0;
      bool hasDefaultTradeStyle = !string.IsNullOrEmpty(serialized) && serialized.IndexOf("DefaultTradeStyle:", StringComparison.Ordinal) >= 0;
      Trace.WriteLine(string.Format("SETTINGS_MTF {0} rawLen={1} rawHasIsShowMtfRow={2} rawHasDefaultTradeStyle={3} parsedIsShowMtfRow='{4}' parsedIsShowMomentum='{5}' parsedDefaultTradeStyle='{6}'",
      phase,
      serialized?.Length ?? 0,
      hasIsShowMtfRow,
      hasDefaultTradeStyle,
      settings?.IsShowMtfRow ?? "<null>",
      settings?.IsShowMomentum ?? "<null>",
      settings?.DefaultTradeStyle ?? "<null>"), "INFO");
    }

    /// <summary>
    /// data must be non-null, as Split is called on it. Keys absent from the text leave their
    /// property null; if a key repeats, the last occurrence wins.
    /// </summary>
    public static SectorRotationAppSettings FromString(string data)
    {
      SectorRotationAppSettings settings = new SectorRotationAppSettings();
      string[] parts = data.Split(';');
      foreach (string part in parts)
      {
        // Each prefix ends in a colon, which keeps "DefaultSort:" from matching
        // "DefaultSortTopCount:5"; the checks are separate ifs, so every part is tested against
        // every key.
        if (part.StartsWith("UserId:"))
          settings.UserId = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultPortfolioId:"))
          settings.DefaultPortfolioId = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultPeriod:"))
          settings.DefaultPeriod = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultSort:"))
          settings.DefaultSort = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultLabels:"))
          settings.DefaultLabels = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultCurrency:"))
          settings.DefaultCurrency = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultCharts:"))
          settings.DefaultCharts = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultLiquidity:"))
          settings.DefaultLiquidity = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultNumbers:"))
          settings.DefaultNumbers = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultMode:"))
          settings.DefaultMode = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultShowLevels:"))
          settings.DefaultShowLevels = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultSortTopCount:"))
          settings.DefaultSortTopCount = ReadSettingPartValue(part);
        if (part.StartsWith("MomentumFontSize:"))
          settings.MomentumFontSize = ReadSettingPartValue(part);
        if (part.StartsWith("DefaultTradeStyle:"))
          settings.DefaultTradeStyle = ReadSettingPartValue(part);
        if (part.StartsWith("IsShowMomentum:"))
          settings.IsShowMomentum = ReadSettingPartValue(part);
        if (part.StartsWith("IsShowCurrentPriceLine:"))
          settings.IsShowCurrentPriceLine = ReadSettingPartValue(part);
        if (part.StartsWith("IsLowTfOneMin:"))
          settings.IsLowTfOneMin = ReadSettingPartValue(part);
        if (part.StartsWith("IsShowMtfRow:"))
          settings.IsShowMtfRow = ReadSettingPartValue(part);
        if (part.StartsWith("IsIndividualInstrumentCalculation:"))
          settings.IsIndividualInstrumentCalculation = ReadSettingPartValue(part);
        if (part.StartsWith("ShowRestorePortfolioButton:"))
          settings.ShowRestorePortfolioButton = ReadSettingPartValue(part);
        if (part.StartsWith("IsDiagnosticLoggingEnabled:"))
          settings.IsDiagnosticLoggingEnabled = ReadSettingPartValue(part);
      }

      TraceMtfRowSettings("Deserialize-AfterParse", data, settings);

      // The shift runs only when no part starts with either key; text holding either key is kept
      // as parsed.
      bool hasNewDefaultTradeStyleKey = parts.Any(p => p.StartsWith("DefaultTradeStyle:", StringComparison.Ordinal));
      bool hasNewIsShowMtfRowKey = parts.Any(p => p.StartsWith("IsShowMtfRow:", StringComparison.Ordinal));
      if (!hasNewDefaultTradeStyleKey && !hasNewIsShowMtfRowKey)
      {
        // All six source values are copied to locals before any assignment; assigning in place
        // would let each step read the value just moved into it.
        string legacyMomentum = settings.IsShowMomentum;
        string legacyCurrentPriceLine = settings.IsShowCurrentPriceLine;
        string legacyLowTfOneMin = settings.IsLowTfOneMin;
        string legacyIndividualCalc = settings.IsIndividualInstrumentCalculation;
        string legacyShowRestore = settings.ShowRestorePortfolioButton;
        string legacyDiagnosticLogging = settings.IsDiagnosticLoggingEnabled;

        // Each target is overwritten only when its source is non-empty. Example:
        // "IsShowMomentum:True;IsShowCurrentPriceLine:False" gives IsShowMtfRow "True" and
        // IsShowMomentum "False". IsShowCurrentPriceLine stays "False" because IsLowTfOneMin was
        // unset.
        if (!string.IsNullOrEmpty(legacyMomentum))
        {
          settings.IsShowMtfRow = legacyMomentum;
        }

        if (!string.IsNullOrEmpty(legacyCurrentPriceLine))
        {
          settings.IsShowMomentum = legacyCurrentPriceLine;
        }

        if (!string.IsNullOrEmpty(legacyLowTfOneMin))
        {
          settings.IsShowCurrentPriceLine = legacyLowTfOneMin;
        }

        if (!string.IsNullOrEmpty(legacyIndividualCalc))
        {
          settings.IsLowTfOneMin = legacyIndividualCalc;
        }

        if (!string.IsNullOrEmpty(legacyShowRestore))
        {
          settings.IsIndividualInstrumentCalculation = legacyShowRestore;
        }

        if (!string.IsNullOrEmpty(legacyDiagnosticLogging))
        {
          settings.ShowRestorePortfolioButton = legacyDiagnosticLogging;
        }

        // The shift does not clear IsDiagnosticLoggingEnabled, so a value it held stays and is
        // also copied into ShowRestorePortfolioButton; only an empty one becomes "False".
        if (string.IsNullOrEmpty(settings.IsDiagnosticLoggingEnabled))
        {
          settings.IsDiagnosticLoggingEnabled = "False";
        }

        TraceMtfRowSettings("Deserialize-AfterLegacyShift", data, settings);
      }

      return settings;
    }
  }

  public class SectorRotationAppSettingsTypeConverter : TypeConverter
  {
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
      return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
    }

    /// <summary>
    /// Strings go to FromString; anything else goes to the base class. Conversion to string is not
    /// overridden, so the base converter's ToString output is what gets saved.
    /// </summary>
    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
      if (value.GetType() == typeof(string))
      {
        return SectorRotationAppSettings.FromString((string)value);
      }
      return base.ConvertFrom(context, culture, value);
    }
  }
}
