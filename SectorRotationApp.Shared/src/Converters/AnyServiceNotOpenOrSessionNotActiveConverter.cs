using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Shared.Converters
{
    /// <summary>
    /// Any missing or unexpected input returns true, so the banner shows until everything is known
    /// to be fine.
    /// </summary>
    public class AnyServiceNotOpenOrSessionNotActiveConverter : IMultiValueConverter
    {
        public object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Expected values: [IsTalrotro (bool), Services (IEnumerable<ServiceStatus>)]
            // Return true (show banner) if the session is not active, no data is loaded, or any service is not open
            if (values == null || values.Length < 2)
                return true; // Show banner if no data (conservative default)

            // Check Talrotro flag
            if (!(values[0] is bool isTalrotro))
                return true; // If Talrotro flag missing, show banner as fallback
            
            // A value of any other type becomes null here and is treated as not yet loaded.
            var services = values[1] as IEnumerable<SectorRotationApp.Shared.Models.ServiceStatus>;
            
            // If no data loaded yet, show banner
            if (services == null)
                return true;
            
            // If Talrotro session is not active, show banner
            if (!isTalrotro)
                return true;

            // Show banner if any service is not open
            return services.Any(s => !s.IsOpen);
        }

        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
