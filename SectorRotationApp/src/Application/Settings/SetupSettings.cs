/*
 * Holds one text payload as a settings object and converts lists of HeatMapTestElement to and from
 * a compact text form. ToString adds a "SetupData:" prefix and FromString strips it. The type
 * converter sends string input to FromString, which lets SettingsProvider load this type from its
 * files. SerializeTestStage and DeSerializeTestStage are a matched pair: the writer emits each
 * element as '#' followed by '^'-separated "Name~value" fields, and the reader splits on the same
 * two characters and picks fields by name prefix. Neither method keeps any state between calls.
 */
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace SectorRotationApp.Application.Settings
{
  [TypeConverter(typeof(SetupSettingsTypeConverter))]
  public class SetupSettings
  {
    /// <summary>
    /// Holds the stored text with its "SetupData:" prefix already removed by FromString.
    /// </summary>
    public string setupData { get; set; }

    public override string ToString()
    {
      // The stored text gets a "SetupData:" prefix, which FromString removes again when present.
      return string.Format("SetupData:{0}" , setupData);
    }

    public static SetupSettings FromString(string data)
    {
      // A null input stays null and becomes a null setupData, and text without the prefix is kept
      // unchanged.
      if (data != null && data.StartsWith("SetupData:"))
      {
        // "SetupData:" is 10 characters, so "SetupData:abc" gives "abc".
        data = data.Substring(10);
      }
      return new SetupSettings { setupData = data };
    }

    /// <summary>
    /// Elements are separated by '#' and fields by '^', with each field written as "Name~value".
    /// Returns null for empty input, and an empty list when no element is longer than 10
    /// characters.
    /// </summary>
    public static List<HeatMapTestElement> DeSerializeTestStage(string data)
    {
      if (!string.IsNullOrEmpty(data))
      {
        List<HeatMapTestElement> heatMapTestElements = new List<HeatMapTestElement>();
        // The leading '#' written by SerializeTestStage yields an empty first element, which the
        // length check below skips.
        string[] elements = data.Split(new Char[] { '#' });
        foreach (string element in elements)
        {
          // Any element of 10 characters or fewer is skipped, so it never produces an entry in the
          // list.
          if (!string.IsNullOrEmpty(element) && element.Length > 10)
          {
            HeatMapTestElement heatMapTestElement = new HeatMapTestElement();
            // A SetupName that contains '^' or '#' would be cut apart by these splits, so names
            // must avoid both characters.
            string[] items = element.Split(new Char[] { '^' });
            foreach (string item in items)
            {
              // Each Substring offset equals its prefix length, so for example "SetupName~" is 10
              // characters. "NumCandles~" cannot match "NumCandles2~" or "MinNumCandles~", because
              // the '~' or the leading text differs.
              if (item.StartsWith("SetupName~"))
              {
                heatMapTestElement.SetupName = item.Substring(10);
              }
              if (item.StartsWith("SetupStage~"))
              {
                // The stage text must be a whole number, so "3" becomes 3.0 and "3.5" makes
                // int.Parse throw FormatException.
                heatMapTestElement.SetupStage = (double)int.Parse(item.Substring(11), CultureInfo.InvariantCulture.NumberFormat);
              }
              // Nullable flags are serialized as an empty value when null, for example "IsGain~"
              // with a length of 7, and are read back as null.
              if (item.StartsWith("IsGain~"))
              {
                if (item.Length == 7)
                {
                  heatMapTestElement.IsGain = null;
                }
                else
                {
                  // bool.Parse accepts "True" or "False" in any letter case, and any other text
                  // throws, which aborts the whole list.
                  heatMapTestElement.IsGain = bool.Parse(item.Substring(7));
                }
              }
              if (item.StartsWith("IsGrey~"))
              {
                if( item.Length == 7)
                {
                  heatMapTestElement.IsGrey = null;
                }
                else
                {
                  heatMapTestElement.IsGrey = bool.Parse(item.Substring(7));
                }
              }
              if (item.StartsWith("MaxPivotScore~"))
              {
                heatMapTestElement.MaxPivotScore = int.Parse(item.Substring(14), CultureInfo.InvariantCulture.NumberFormat);
              }
              if (item.StartsWith("MinPivotScore~"))
              {
                heatMapTestElement.MinPivotScore = int.Parse(item.Substring(14), CultureInfo.InvariantCulture.NumberFormat);
              }
              if (item.StartsWith("MinNumCandles~"))
              {
                heatMapTestElement.MinNumCandles = int.Parse(item.Substring(14), CultureInfo.InvariantCulture.NumberFormat);
              }
              if (item.StartsWith("MaxNumCandles~"))
              {
                heatMapTestElement.MaxNumCandles = int.Parse(item.Substring(14), CultureInfo.InvariantCulture.NumberFormat);
              }
              if (item.StartsWith("MinTrendPowerVelocity~"))
              {
                // The invariant culture matches the writer, so "MinTrendPowerVelocity~0.25" reads
                // back as 0.25 under every locale.
                heatMapTestElement.MinTrendPowerVelocity = double.Parse(item.Substring(22), CultureInfo.InvariantCulture.NumberFormat);
              }
              if (item.StartsWith("MaxTrendPowerVelocity~"))
              {
                heatMapTestElement.MaxTrendPowerVelocity = double.Parse(item.Substring(22), CultureInfo.InvariantCulture.NumberFormat);
              }
              if (item.StartsWith("NumCandles~"))
              {
                heatMapTestElement.NumCandles = int.Parse(item.Substring(11), CultureInfo.InvariantCulture.NumberFormat);
              }
              if (item.StartsWith("NumCandles2~"))
              {
                heatMapTestElement.NumCandles2 = int.Parse(item.Substring(12), CultureInfo.InvariantCulture.NumberFormat);
              }
              if (item.StartsWith("CreatesLongPosition~"))
              {
                if (item.Length == 20)
                {
                  heatMapTestElement.CreatesLongPosition = null;
                }
                else
                {
                  heatMapTestElement.CreatesLongPosition = bool.Parse(item.Substring(20));
                }
              }
              if (item.StartsWith("IsNextTfBlue~"))
              {
                if (item.Length == 13)
                {
                  heatMapTestElement.IsNextTfBlue = null;
                }
                else
                {
                  heatMapTestElement.IsNextTfBlue = bool.Parse(item.Substring(13));
                }
              }
              if (item.StartsWith("IsPreviousTfBlue~"))
              {
                if (item.Length == 17)
                {
                  heatMapTestElement.IsPreviousTfBlue = null;
                }
                else
                {
                  heatMapTestElement.IsPreviousTfBlue = bool.Parse(item.Substring(17));
                }
              }
              // Unlike the flags above, an empty value here becomes false, not null.
              if (item.StartsWith("TrueTillTrendChange~"))
              {
                if (item.Length == 20)
                {
                  heatMapTestElement.TrueTillTrendChange = false;
                }
                else
                {
                  heatMapTestElement.TrueTillTrendChange = bool.Parse(item.Substring(20));
                }
              }
              if (item.StartsWith("MaxDistanceToReversal~"))
              {
                heatMapTestElement.MaxDistanceToReversal = double.Parse(item.Substring(22), CultureInfo.InvariantCulture.NumberFormat);
              }
            }
            // The element is added even when none of its fields matched, and any field not found
            // keeps the value the new instance started with.
            heatMapTestElements.Add(heatMapTestElement);
          }
        }
        // When the text holds only skipped elements, for example "#", this is an empty list rather
        // than null.
        return heatMapTestElements;
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Writes every field of every element in a fixed order, each element prefixed with '#'. A null
    /// list throws.
    /// </summary>
    public static string SerializeTestStage(List<HeatMapTestElement> SetupData)
    {
      StringBuilder str = new StringBuilder();

      // Elements are written with no separator of their own apart from the leading '#'. The last
      // field of each element has no trailing '^'.
      foreach (HeatMapTestElement item in SetupData)
      {
        str.Append("#");
        str.Append("SetupName~");
        str.Append(item.SetupName);
        str.Append("^");
        str.Append("SetupStage~");
        str.Append(item.SetupStage);
        // A whole-valued stage such as 2.0 is written as "2", and that is the form the int.Parse
        // in DeSerializeTestStage can read back.
        str.Append("^");
        str.Append("IsGain~");
        // A null flag appends nothing here, which produces the bare "IsGain~" that the reader
        // turns back into null.
        str.Append(item.IsGain.ToString());
        str.Append("^");
        str.Append("IsGrey~");
        str.Append(item.IsGrey);
        str.Append("^");
        str.Append("MaxPivotScore~");
        str.Append(item.MaxPivotScore);
        str.Append("^");
        str.Append("MinPivotScore~");
        str.Append(item.MinPivotScore);
        str.Append("^");
        str.Append("MinNumCandles~");
        str.Append(item.MinNumCandles);
        str.Append("^");
        str.Append("MaxNumCandles~");
        str.Append(item.MaxNumCandles);
        str.Append("^");
        str.Append("MinTrendPowerVelocity~");
        // Doubles are written with the invariant culture so that the reader's invariant
        // double.Parse sees a '.' decimal point. For example, 0.25 is written as "0.25" even where
        // the local separator is ','.
        str.Append(Convert.ToString(item.MinTrendPowerVelocity, CultureInfo.InvariantCulture));
        str.Append("^");
        str.Append("MaxTrendPowerVelocity~");
        str.Append(Convert.ToString(item.MaxTrendPowerVelocity, CultureInfo.InvariantCulture));
        str.Append("^");
        str.Append("NumCandles~");
        str.Append(item.NumCandles);
        str.Append("^");
        str.Append("NumCandles2~");
        str.Append(item.NumCandles2);
        str.Append("^");
        str.Append("CreatesLongPosition~");
        str.Append(item.CreatesLongPosition);
        str.Append("^");
        str.Append("IsNextTfBlue~");
        str.Append(item.IsNextTfBlue);
        str.Append("^");
        str.Append("IsPreviousTfBlue~");
        str.Append(item.IsPreviousTfBlue);
        str.Append("^");
        str.Append("TrueTillTrendChange~");
        str.Append(item.TrueTillTrendChange);
        str.Append("^");
        str.Append("MaxDistanceToReversal~");
        // A full element therefore looks like
        // "#SetupName~A^SetupStage~1^...^MaxDistanceToReversal~0.5".
        str.Append(Convert.ToString(item.MaxDistanceToReversal, CultureInfo.InvariantCulture));
      }

      // An empty list gives an empty string, and DeSerializeTestStage returns null for an empty
      // string.
      return str.ToString();
    }
  }

  public class SetupSettingsTypeConverter : TypeConverter
  {
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
      // Accepting string is what allows SettingsProvider's TryDeserialize to call
      // ConvertFromString for this type.
      return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
      // Calling GetType on a null value throws NullReferenceException before the type check runs.
      if (value.GetType() == typeof(string))
      {
        return SetupSettings.FromString((string)value);
      }
      // Any input that is not a string goes to the base converter, which cannot convert it and
      // throws.
      return base.ConvertFrom(context, culture, value);
    }
  }
}
