/*
 * Chooses a dot brush from three values: the current trend quant (index 0, must be a double), the
 * prior trend quant (index 1, anything whose text parses) and the pivot quant (index 2, must be a
 * double). With both trends nonzero, a pivot at or above both gives blue and a pivot at or below
 * both gives red. With only the current trend nonzero, a strict comparison against it decides.
 * Every other case, including a pivot lying between the two trends, returns a transparent brush.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SectorRotationApp.Shared.Converters
{
    public class ByteToDotColourConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 3 && values[0] is double && values[2] is double)
            {
                double trendQuant = (double)values[0];
                double trendQuantPrior = 0;
                double pivotQuant= (double)values[2];
                
                // The prior value is parsed from its text with the current culture, so it may
                // arrive as a string or a number. A failed parse leaves it at 0, which is then
                // treated as absent.
                double.TryParse(values[1]?.ToString(), out trendQuantPrior);
                
                // This value fills the two weaker channels of an opaque colour, so blue is (80,
                // 80, 255) and red is (255, 80, 80).
                byte alpha = 80;
                
                // Zero in either trend counts as missing. For example, with trends 1.2 and 1.5, a
                // pivot of 1.6 gives blue, 1.1 gives red and 1.3 falls through to transparent.
                if (trendQuant != 0.0 && trendQuantPrior != 0.0)
                {
                    double maxTrend = Math.Max(trendQuant, trendQuantPrior);
                    double minTrend = Math.Min(trendQuant, trendQuantPrior);
                    
                    // Blue when pivot is at or above both values
                    if (pivotQuant >= maxTrend)
                    {
                        return new SolidColorBrush(Color.FromRgb(alpha, alpha, 255));  // Blue
                    }
                    // Red when pivot is at or below both values
                    else if (pivotQuant <= minTrend)
                    {
                        return new SolidColorBrush(Color.FromRgb(255, alpha, alpha));  // Red
                    }
                }
                else if (trendQuant != 0.0)
                {
                    // Fallback to simple comparison if only trendQuant available
                    if (pivotQuant > trendQuant)
                        return new SolidColorBrush(Color.FromRgb(alpha, alpha, 255));
                    else if (pivotQuant < trendQuant)
                        return new SolidColorBrush(Color.FromRgb(255, alpha, alpha));
                }
            }
            
            // Also reached when trendQuant is 0, or when the pivot equals the lone current trend.
            return new SolidColorBrush(Colors.Transparent);
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
