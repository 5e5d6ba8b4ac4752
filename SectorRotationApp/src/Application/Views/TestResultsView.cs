/*
 * Displays performance statistics in a UserControl whose XAML binds to the control itself. On
 * Loaded the control becomes its own DataContext, so the statistics, benchmark and heat-map
 * properties must be set for the bindings to see them. The setters here raise no change
 * notifications. SmartSorter is an IComparer that keeps the mean-performance row on top. Selecting
 * a row in a trade grid forwards the matching TradeStats to TradeSelected subscribers.
 */
using SectorRotationApp.Shared.Models;
using Ext=SectorRotationApp.Shared;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;

namespace SectorRotationApp.Application.Views
{
    public class SmartSorter : IComparer
    {
        public ListSortDirection Direction { get; private set; }

        public SmartSorter(ListSortDirection direction)
        {
            Direction = direction;
        }

        /// <summary>
        /// Ranks x and y: the mean row first, then ordinary rows (equal to each other), then nulls.
        /// Throws if a non-null argument is not PerformanceStatistics.
        /// </summary>
        public int Compare(object x, object y)
        {
            int kk = 2;

            // A null x falls through with the default of 2, placing it after every row.
            if (x != null)
            {
                if ((x as PerformanceStatistics).Ticker == "MEAN PERFORMANCE")
                {

                    kk = 0;
                }
                else
                {

                    kk = 1;
                }
            }

            int ky = y == null ? 2 : ((y as PerformanceStatistics).Ticker == "MEAN PERFORMANCE" ? 0 : 1);
            // Example: x is the mean row (0) and y is an ordinary row (1), so the result is -1 and
            // x sorts first; two ordinary rows compare as 0.
            return kk.CompareTo(ky);
        }
    }


    public partial class TestResultsView : UserControl
    {
        public static RoutedEvent TestResultsViewLoadedEvent;
        private int _timePeriod;
        private Visibility _isShowName;
        private Visibility _isShowPctChange;
        private IEnumerable<PerformanceStatistics> perfStats;
        private TestTheoryStats benchStats;
        private List<HeatMapElement> setupElements;
        public event Action<TradeStats> TradeSelected;
        string SelectedTicker;

        static TestResultsView()
        {

            // The routed event bubbles, so parent elements can handle it; ViewsLoaded adds and
            // removes handlers for it.
            TestResultsViewLoadedEvent = EventManager.RegisterRoutedEvent("PerformanceViewLoaded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TestResultsView));
        }



        public event RoutedEventHandler ViewsLoaded
        {
            add { AddHandler(TestResultsViewLoadedEvent, value); }
            remove { RemoveHandler(TestResultsViewLoadedEvent, value); }
        }


        public int timePeriod
        {
            get { return _timePeriod; }

            set
            {

                // Periods above 3 show the percent-change column and hide the name, so a period of
                // 4 hides names while 3 shows them.
                if (value > 3)
                {
                    IsShowName = Visibility.Collapsed;
                    IsShowPctChange = Visibility.Visible;
                }
                else
                {
                    IsShowName = Visibility.Visible;
                    IsShowPctChange = Visibility.Collapsed;
                }
 
                _timePeriod = value;
            }
        }

        public Visibility IsShowName
        {
            get { return _isShowName; }
            set { _isShowName = value; }
        }

        public Visibility IsShowPctChange
        {
            get { return _isShowPctChange; }
            set
            {
                _isShowPctChange = value;
            }
        }

      

        public TestResultsView()
        {
            InitializeComponent();
            Loaded += TestResultsViewLoaded;
        }

        private void TestResultsViewLoaded(object sender, RoutedEventArgs e)
        {
            // Binding waits for Loaded, so properties assigned between construction and loading
            // are seen by the first bind.
            BindChart();
            this.Focus();
        }

        public IEnumerable<PerformanceStatistics> PerfStats
        {
            get { return perfStats; }
            set
            {
                // Where is deferred, so nulls are filtered each time the sequence is enumerated,
                // against the source's current contents.
                value = value.Where(k => k != null);
                perfStats = value;
            }
        }

        public TestTheoryStats BenchStats
        {
            get { return benchStats; }
            set { benchStats = value; }
        }

        public List<HeatMapElement> SetupElements
        {
            get { return setupElements; }
            set { setupElements = value; }
        }

        public Basket BenchmarkBasket { get; set; }

        public void BindChart()
        {
            BindChart(string.Empty);
        }

        public void BindChart(string Ticker)
        {
            // Pointing DataContext at the control makes the XAML bindings resolve against these
            // properties.
            DataContext = this;

        }

        private void tradeGrid_Selected(object sender, RoutedEventArgs e)
        {
            PerformanceStatistics x = (PerformanceStatistics)dgStats.SelectedValue;
            SelectedTicker = x.Ticker;


            if (SelectedTicker != null)
            {
                // The sender grid's selected index picks the trade within the selected statistics
                // row. Index 2 yields Trades[2], and -1, meaning no selection, raises nothing.
                int selectedIndex = ((DataGrid)sender).SelectedIndex;

                if (selectedIndex >= 0)
                {
                    var k = x.Trades[selectedIndex];

                    if (TradeSelected != null)
                    {
                        TradeSelected(k);
                    }
                }
            }
        }
    }
}
