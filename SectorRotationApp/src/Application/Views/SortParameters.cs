using System;
using System.Collections.Generic;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Application.Views
{
    public class SortParameters
    {
        /// <summary>
        /// Nullable, leaving the target grid unspecified when null.
        /// </summary>
        public bool? IsleftGrid { get; set; }

        public DateTime SortDate { get; set; }

        public int WeekNumber { get; set; }

        public sortType SortType { get; set; }

        /// <summary>
        /// Identifies a sort request so its result can be matched to the request that produced it.
        /// </summary>
        public int RequestId { get; set; }

        public string source { get; set; }

        public IEnumerable<HeatMapElement> InitialRealTimeElements { get; set; }

        public bool DebugMtfSort { get; set; }

        public IEnumerable<string> DebugMtfTickers { get; set; }

        /// <summary>
        /// With a sort date, the strength sort ranks only rows triggered at that date, not every
        /// row with a colour there.
        /// </summary>
        public bool StrengthModeStrictTrigger { get; set; }
    }
}
