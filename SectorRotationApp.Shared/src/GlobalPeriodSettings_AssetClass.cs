/*
 * Resolves an asset class string to a BbgAssetClass in three steps. First it tries a
 * case-insensitive match on Name. Then it looks the string up in AssetClassMappings and matches
 * the mapped value case-insensitively against Code. If both fail, or the input is null or empty,
 * it falls back to commonStock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Shared
{
    public static partial class GlobalPeriodSettings
    {
        private static readonly IEnumerable<BbgAssetClass> AllAssetClasses;
        /// <summary>
        /// The values are asset class codes, not names; they are compared against Code below.
        /// </summary>
        private static readonly Dictionary<string, string> AssetClassMappings;

        public static BbgAssetClass GetAssetClass(string assetClass)
        {
            if (string.IsNullOrEmpty(assetClass))
                return BbgAssetClass.commonStock;

            // Try to find exact match by name
            var bbgAssetClass = AllAssetClasses.FirstOrDefault(k => 
                string.Equals(k.Name, assetClass, StringComparison.OrdinalIgnoreCase));
            
            if (bbgAssetClass != null)
                return bbgAssetClass;

            // Try to find by mapped name
            if (AssetClassMappings.TryGetValue(assetClass, out string mappedClass))
            {
                bbgAssetClass = AllAssetClasses.FirstOrDefault(k => 
                    string.Equals(k.Code, mappedClass, StringComparison.OrdinalIgnoreCase));
                
                if (bbgAssetClass != null)
                    return bbgAssetClass;
            }

            // Default to common stock if no match found
            return BbgAssetClass.commonStock;
        }
    }
}
