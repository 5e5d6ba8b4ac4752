/*
 * Declares nested types for MainViewModel: a sort-mode enum, delegate signatures for performance
 * calculation and grid or reference-data population, and three private value structs that carry
 * per-timeframe targets, snapshots and scored elements.
 */
using Unity;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Task = System.Threading.Tasks.Task;
using Helpers = SectorRotationApp.Shared.Code.Helpers;

namespace SectorRotationApp.Application.Views
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Numbering starts at 1, so Reversal is 2 and each later member counts up to MTF at 7; a
        /// default-initialised SortEnum is 0 and matches no named member.
        /// </summary>
        public enum SortEnum
        {
            Strength = 1,
            Reversal,
            Name,
            Algo,
            RowColumn,
            Update,
            MTF
        };

        public delegate void BloomData_Delegate();

        public delegate IEnumerable<HeatMapElement> CalcPerformanceShort_Delegate(
            List<HeatMapElement>     Elements,
            int                      numberOfCandlesBack,
            SettingsClass            _currentSettings);

        /// <summary>
        /// Takes a period number, four baskets, settings, a portfolio and two flags, and returns
        /// the elements built from them.
        /// </summary>
        public delegate IEnumerable<HeatMapElement> PopulateGridElements_Delegate(
            int                periodNumber,
            Basket             basket,
            Basket             CcyBasket,
            Basket             benchmarkBasket,
            Basket             benchCcyBasket,
            SettingsClass      AlgoSettingsCurrent,
            Portfolio          _CalculationPortfolio,
            bool               timerStarted,
            bool               IsVolume);

        public delegate void PopulateReferenceData_Delegate(IEnumerable<Basket> baskets, List<string> fields);
    
        private struct MtfTfTarget
        {
            public int TimeFrame;
            public int Distance;
            public bool IsPrimaryWindow;
        }

        /// <summary>
        /// These are structs, so assigning or reading one from a collection gives a copy, and
        /// changing a field on that copy leaves the stored value unchanged.
        /// </summary>
        private struct MtfSnapshot
        {
            public int TimeFrame;
            public bool IsGrey;
            public bool IsGain;
            public bool IsGreyGain;
            public double MomentumScore;
            public double ToTriggerPct;
            public TimeSpan LengthOfTradingDay;
        }

        private struct MtfScoredElement
        {
            /// <summary>
            /// Element is a class reference, so every copy of an MtfScoredElement points at the
            /// same HeatMapElement instance.
            /// </summary>
            public HeatMapElement Element;
            public bool Dir0;
            public bool CurrentIsGrey;
            public int PerfectClass;
            public double Score;
        }
    }
}
