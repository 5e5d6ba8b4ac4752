namespace SectorRotationApp.Application.Views
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;  // Provides classes that define dynamic data collections that notify clients of changes, such as when items get added and removed or when the whole list is refreshed.
    using System.ComponentModel;           // Provides classes for implementing the run-time and design-time behavior of components and controls. This includes classes for attributes and type converters, for binding components to data sources, and for licensing components.
    using System.Configuration;            // Provides classes for programmers to provide configuration files, application-specific data installed with an application that administrators can change after installation.
    using System.Data.SQLite;              // Provides a built in set of SQLite APIs to use for SQLite data.
    using System.Diagnostics;              // Provides classes that allow for the debugging of your application and for the interaction of your application with system processes.  You can use the Debug and Trace classes to instrument your code for debugging, tracing, and assertion checking.  You can use the Process, EventLog, PerformanceCounter classes to interact with system processes, event logs, and performance counters.
    using System.Linq;                     // Provides classes and interfaces that support queries that use Language-Integrated Query (LINQ).
    using System.Windows;                  // Provides types that are used by all applications.  For example, this namespace contains the Application class.  This namespace provides an API for building Windows-based applications.  In addition to the Application class, this namespace contains types such as the Window class that most applications use.  This namespace also contains classes that are typically used with dialog boxes, such as MessageBox class. The WPF documentation on MSDN provides an overview of WPF concepts and related information.
    using System.Windows.Controls;         // Provides types that enable you to use common Windows controls in a Windows Presentation Foundation (WPF) application.  For example, this namespace contains the Button class, the CheckBox class, the GroupBox class, the ListBox class, the TextBox class, and many others.  In WPF, a control is a component of the user interface that enables the user to interact with the application.  A control is typically designed to be reused in different circumstances.  The WPF documentation on MSDN provides an overview of WPF concepts and related information.
#pragma warning disable CS0105
    using System.Windows.Media;
    using System.Windows.Threading;
#region Usings
    using global::SectorRotationApp.AutoComp.Controls;
    using global::SectorRotationApp.Controls;
    using global::SectorRotationApp.Controls.Charts;
    using global::SectorRotationApp.Controls.DynamicGrid;
    using global::SectorRotationApp.Interfaces;
    using global::SectorRotationApp.Shared;
    using global::SectorRotationApp.Shared.Models;
    using Unity;
    using Microsoft.Windows.Controls;
    using SectorRotationApp.DynamicDataDisplay.DataSources;




    using Application = System.Windows.Application;

    using Color = System.Windows.Media.Color;

    using DataGrid = SectorRotationApp.Controls.DynamicGrid.DynamicGridMultiTimeFrame;

    using FontFamily = System.Windows.Media.FontFamily;

    using HorizontalAlignment = System.Windows.HorizontalAlignment;

    using MessageBox = System.Windows.MessageBox;

    using Orientation = System.Windows.Controls.Orientation;

    using SolidColorBrush = System.Windows.Media.SolidColorBrush;

    using UserControl = System.Windows.Controls.UserControl;

    using VerticalAlignment = System.Windows.VerticalAlignment;

#endregion
    /// <inheritdoc cref="System.Windows.Controls.UserControl" />
    /// <summary>
    /// This class represents the MainView.
    /// </summary>
    public partial class MainView : UserControl
    {
        #region +Propertys

        #region -View Variables

        private HeatMapElement lastHoveredCandle { get; set; }
        private bool IsViewInitialized { get; set; }
        private int topGridHeight;
        /// <summary>
        /// Unlike BottomGridHeight, this setter keeps no history. The only place the top height is
        /// remembered is the collapse snapshot in BottomGridHeight.
        /// </summary>
        private int TopGridHeight
        {
            get { return topGridHeight; }
            set { topGridHeight = value; }
        }

        private int bottomGridHeight;
        private int BottomGridHeight
        {
            get { return bottomGridHeight; }
            set
            {
                // Snapshot both heights only when the bottom grid is being collapsed (new value 10
                // or less) from a state where both grids were visibly open (above 10). For
                // example, with bottom 300 and top 500, setting the bottom to 0 saves 300 and 500.
                // A later collapse while the bottom is already 10 or less leaves that snapshot
                // untouched, so it always holds the last open layout.
                if (value < 11 && bottomGridHeight > 10 && topGridHeight > 10)
                {
                    // The backing fields are written directly, so the
                    // LastBottomGridHeight/LastTopGridHeight setters are bypassed here. The int
                    // heights widen to double without loss.
                    lastBottomGridHeight = bottomGridHeight;
                    // The value read is whatever topGridHeight holds at this moment. If
                    // TopGridHeight is changed before BottomGridHeight in the same resize, the
                    // snapshot records the new top height rather than the one in effect while the
                    // bottom was open.
                    lastTopGridHeight    = topGridHeight;
                }
                // The new height is stored whether or not a snapshot was taken. Values of 11 or
                // more never touch the saved heights.
                bottomGridHeight = value;
            }
        }

        /// <summary>
        /// Holds the bottom height from just before the last collapse, for restoring the layout. It
        /// stays 0 until the first collapse from an open state.
        /// </summary>
        private double lastBottomGridHeight;
        private double LastBottomGridHeight
        {
            get { return lastBottomGridHeight; }
            set { lastBottomGridHeight = value; }
        }

        /// <summary>
        /// Holds the top height captured together with LastBottomGridHeight. The two are only ever
        /// written as a pair.
        /// </summary>
        private double lastTopGridHeight;
        private double LastTopGridHeight
        {
            get { return lastTopGridHeight; }
            set { lastTopGridHeight = value; }
        }

        private ObservableDataSource<TradeStats> tradeEntry { get; set; }
        private ObservableDataSource<TradeStats> tradeExit { get; set; }

        /// <summary>
        /// Plain CLR property with no change notification, so bindings to it do not refresh when it
        /// is set.
        /// </summary>
        public DateTime NumberOfCandlesBackDate
        {
            get { return _NumberOfCandlesBackDate; }
            set
            {
                // Equal values are skipped. With no notification raised, this only avoids a
                // redundant write.
                if (_NumberOfCandlesBackDate != value)
                {
                    _NumberOfCandlesBackDate = value;
                }
            }
        }

        #endregion -View Variables

        #region -Member Variables

        /// <summary>
        /// Completion flags for the separate rendering stages (reset, heat map render,
        /// multi-timeframe grid, chart, performance runs). Each is a plain bool with no
        /// synchronization of its own.
        /// </summary>
        private bool isResetFinished;
        private bool isRenderFinished;
        private bool isMtfFinished;
        private bool isChartCalledNotMtf;
        private bool isPerformanceCompleted;
        private bool isPerformanceShortCompleted;
        private bool isPerformanceLongCompleted;
        private bool chartReadyState;
        private DateTime _NumberOfCandlesBackDate;
        private bool isBreadth;
        /// <summary>
        /// A System.Threading.Timer callback runs on a thread-pool thread, not the dispatcher.
        /// Anything it does to these WPF elements has to be marshalled through the Dispatcher.
        /// </summary>
        private System.Threading.Timer graphTimer;
        private bool isManualLpadCall;
        private bool isManualChart;
        private bool isManualMTF;
        private int scrollBackNoSquares;

        /// <summary>
        /// Lock objects guarding the hide, error and save-defaults paths. A lock statement on a
        /// null reference throws ArgumentNullException, so each one must be assigned before first
        /// use.
        /// </summary>
        private object hideLock;
        /// <summary>
        /// Readonly, so it can be assigned only in a field initializer or the constructor.
        /// </summary>
        private readonly object errorlock;
        private readonly object saveDefaultsLock;

        #region -View object variables

        private Portfolio TempPort;
        private List<TradeStats> EntryMarker;
        private List<TradeStats> ExitMarker;

        #endregion -View object variables

        #endregion -Member Variables
        #region -Drag/drop
#pragma warning disable 169
        /// <summary>
        /// The last mouse down position
        /// </summary>
        private Point _startPoint;

        /// <summary>
        /// IsDragging and _startPoint sit inside the CS0169 suppression, which silences the
        /// unused-field warning for both.
        /// </summary>
        private bool IsDragging;
#pragma warning restore 169

        #endregion

        #region -Flags

        private bool isGraphFinished;

        private bool isSortFinished;

        private string gridName;

        private bool isFinished             { get; set; }
        private bool triedAgain             { get; set; }
        private bool triedAgainMTF          { get; set; }
        private bool isChartInSync          { get; set; }
        private bool wasResetFalse          { get; set; }
        /// <summary>
        /// firstShow and initialSizeSet are set once per view lifetime. They distinguish the first
        /// layout pass from later resizes.
        /// </summary>
        private bool firstShow;
        private bool isClickScroll;
        private bool initialSizeSet;
        private MenuItem mi;
        /// <summary>
        /// Readonly, so the view model instance is fixed once the constructor has run.
        /// </summary>
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// finishSequence and sequenceCount track progress through a series of completion steps.
        /// sequenceCount is read as a position within finishSequence.
        /// </summary>
        private string[] finishSequence     { get; set; }
        private int sequenceCount           { get; set; }
        /// <summary>
        /// Readonly, so whether this is the first run is decided at construction and cannot change
        /// for the life of the view.
        /// </summary>
        private readonly bool isFirstRun;
        private UnityContainer _container;
        private bool _isRegistered;
        private UnityServiceLocator _locator;
        #endregion
        private Portfolio pfSelected;
        private BackgroundWorker _sessionWorker;
        /// <summary>
        /// Literal label text used where mean performance figures are shown. It must match exactly
        /// wherever it is compared or looked up.
        /// </summary>
        private const string PERF_STRING = "MEAN PERFORMANCE";
#endregion
    }
}
