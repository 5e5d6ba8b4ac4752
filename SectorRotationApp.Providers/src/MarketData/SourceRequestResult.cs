/*
 * Holds the list sources returned by a source request; Sources exposes the internal list itself,
 * so callers add to it directly.
 */
using System.Collections.Generic;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers.MarketData
{
    public class SourceRequestResult : ISourceRequestResult
    {
        private readonly List<ListSource> _Sources;
        #region Constructors
        internal SourceRequestResult()
        {
            _Sources = new List<ListSource>();
        }
        #endregion
        public IList<ListSource> Sources
        {
            get { return _Sources; }
        }
    }
}
