using SectorRotationApp.Shared.Converters;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SectorRotationApp.Controls.Charts
{
    /// <summary>
    /// Price chart of one instrument's bars (SelectedElements, oldest first), one bar per grid
    /// column width and coloured as the heat map colours its cells, in a horizontal scroller. It
    /// draws the moving average when the algorithm settings use one, a marker on the hovered grid
    /// cell's bar (HoverElements) and the selected trade's entry and exit (EntryMarkers,
    /// ExitMarkers).
    /// </summary>
    public class GraphView : UserControl
    {
        public static readonly DependencyProperty SelectedElementsProperty =
            DependencyProperty.Register("SelectedElements", typeof(List<HeatMapElement>), typeof(GraphView));

        public static readonly DependencyProperty HoverElementsProperty =
            DependencyProperty.Register("HoverElements", typeof(IEnumerable<HeatMapElement>), typeof(GraphView));

        public static readonly DependencyProperty EntryMarkersProperty =
            DependencyProperty.Register("EntryMarkers", typeof(IEnumerable<TradeStats>), typeof(GraphView));

        public static readonly DependencyProperty ExitMarkersProperty =
            DependencyProperty.Register("ExitMarkers", typeof(IEnumerable<TradeStats>), typeof(GraphView));

        public static readonly DependencyProperty IsRelativeProperty =
            DependencyProperty.Register("IsRelative", typeof(bool), typeof(GraphView));

        public static readonly DependencyProperty ParentWidthProperty =
            DependencyProperty.Register("ParentWidth", typeof(double), typeof(GraphView), new PropertyMetadata(0.0, OnParentWidthChanged));

        private const double BarWidth = 30;

        private static readonly ByteToColourConverter BarColour = new ByteToColourConverter();

        private readonly ScrollViewer scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        private readonly Canvas canvas = new Canvas { Background = Brushes.Transparent };
        private readonly TextBlock lastPrice = new TextBlock { Foreground = Brushes.White, Margin = new Thickness(4), IsHitTestVisible = false };
        private readonly Rectangle hoverMarker = new Rectangle { Stroke = Brushes.White, StrokeDashArray = new DoubleCollection { 2, 2 }, Width = BarWidth, Visibility = Visibility.Collapsed };
        private readonly Ellipse entryMarker = new Ellipse { Fill = Brushes.LimeGreen, Width = 10, Height = 10, Visibility = Visibility.Collapsed };
        private readonly Ellipse exitMarker = new Ellipse { Fill = Brushes.OrangeRed, Width = 10, Height = 10, Visibility = Visibility.Collapsed };

        private List<HeatMapElement> bars = new List<HeatMapElement>();
        private double top;
        private double bottom;
        private double scale;
        private int hoverIndex = -1;
        private double programmaticOffset = double.NaN;
        private bool hoverVisibility;

        public GraphView()
        {
            scroller.Content = canvas;
            var layers = new Grid();
            layers.Children.Add(scroller);
            layers.Children.Add(lastPrice);
            Content = layers;

            scroller.ScrollChanged += Scroller_ScrollChanged;
            canvas.MouseMove += Canvas_MouseMove;
            canvas.MouseLeftButtonDown += Canvas_MouseLeftButtonDown;
        }

        /// <summary>
        /// Raised when the user scrolls the chart, with the number of bars back from the newest,
        /// boxed, as sender.
        /// </summary>
        public event EventHandler ChartScrolled;

        /// <summary>
        /// Raised by BindChart with ChartName, or else the instrument's ticker, as sender.
        /// </summary>
        public event EventHandler ChartBindingFinished;

        /// <summary>
        /// Raised with the clicked bar's HeatMapElement as sender.
        /// </summary>
        public event EventHandler ChartClicked;

        /// <summary>
        /// Raised with the HeatMapElement of the bar newly under the mouse as sender.
        /// </summary>
        public event EventHandler ChartHover;

        public List<HeatMapElement> SelectedElements
        {
            get { return (List<HeatMapElement>)GetValue(SelectedElementsProperty); }
            set { SetValue(SelectedElementsProperty, value); }
        }

        /// <summary>
        /// The hovered grid cell; its first element's Column picks the bar the hover marker shows.
        /// </summary>
        public IEnumerable<HeatMapElement> HoverElements
        {
            get { return (IEnumerable<HeatMapElement>)GetValue(HoverElementsProperty); }
            set { SetValue(HoverElementsProperty, value); }
        }

        /// <summary>
        /// The entry is drawn at the first trade's StartDate and StartPrice.
        /// </summary>
        public IEnumerable<TradeStats> EntryMarkers
        {
            get { return (IEnumerable<TradeStats>)GetValue(EntryMarkersProperty); }
            set { SetValue(EntryMarkersProperty, value); }
        }

        /// <summary>
        /// The exit is drawn at the first trade's EndDate and EndPrice.
        /// </summary>
        public IEnumerable<TradeStats> ExitMarkers
        {
            get { return (IEnumerable<TradeStats>)GetValue(ExitMarkersProperty); }
            set { SetValue(ExitMarkersProperty, value); }
        }

        /// <summary>
        /// Relative prices are ratios, so the last price is shown with four decimals.
        /// </summary>
        public bool IsRelative
        {
            get { return (bool)GetValue(IsRelativeProperty); }
            set { SetValue(IsRelativeProperty, value); }
        }

        /// <summary>
        /// The view sets this before it copies the hovered cell into HoverElements, so the marker
        /// is placed once that handler has finished.
        /// </summary>
        public bool HoverVisibility
        {
            get { return hoverVisibility; }
            set
            {
                hoverVisibility = value;
                Dispatcher.BeginInvoke(new Action(UpdateHoverMarker));
            }
        }

        /// <summary>
        /// Width of the area the chart sits in; when set, the chart's view takes that width.
        /// </summary>
        public double ParentWidth
        {
            get { return (double)GetValue(ParentWidthProperty); }
            set { SetValue(ParentWidthProperty, value); }
        }

        public SettingsClass AlgoSettingsCurrent { get; set; }

        /// <summary>
        /// Sender of ChartBindingFinished; "TopChart" for the multi-timeframe chart.
        /// </summary>
        public string ChartName { get; set; }

        /// <summary>
        /// Draws SelectedElements and shows the newest bar.
        /// </summary>
        public void BindChart(string source)
        {
            bars = (SelectedElements ?? new List<HeatMapElement>()).Where(k => k != null).OrderBy(k => k.ElementDate).ToList();
            Draw();
            scroller.UpdateLayout();
            ScrollTo(scroller.ScrollableWidth, false);
            Trace.WriteLine($"BindChart {source} {bars.Count} bars", "INFO");
            ChartBindingFinished?.Invoke(ChartName ?? bars.LastOrDefault()?.Ticker ?? string.Empty, EventArgs.Empty);
        }

        public void HideTradeMarkers()
        {
            entryMarker.Visibility = Visibility.Collapsed;
            exitMarker.Visibility = Visibility.Collapsed;
        }

        public void ShowTradeMarkers()
        {
            var entry = EntryMarkers?.FirstOrDefault();
            var exit = ExitMarkers?.FirstOrDefault();
            PlaceMarker(entryMarker, entry, entry?.StartDate ?? DateTime.MinValue, entry?.StartPrice ?? 0);
            PlaceMarker(exitMarker, exit, exit?.EndDate ?? DateTime.MinValue, exit?.EndPrice ?? 0);
        }

        /// <summary>
        /// Centres the bar of the date and reports the scroll like a user's.
        /// </summary>
        public void ScrollChartToTrade(DateTime date)
        {
            ScrollTo(DateToXAxisDouble(date) * BarWidth - scroller.ViewportWidth / 2, true);
        }

        /// <summary>
        /// Index of the last bar on or before the date, 0 if none is.
        /// </summary>
        public double DateToXAxisDouble(DateTime date)
        {
            return Math.Max(0, bars.FindLastIndex(k => k.ElementDate <= date));
        }

        private void Draw()
        {
            canvas.Children.Clear();
            double height = scroller.ViewportHeight > 0 ? scroller.ViewportHeight : ActualHeight;
            canvas.Width = bars.Count * BarWidth;
            canvas.Height = height;
            lastPrice.Text = bars.Count > 0 ? bars[bars.Count - 1].Close.ToString(IsRelative ? "F4" : "F2", CultureInfo.CurrentCulture) : string.Empty;
            if (bars.Count == 0 || height < 10)
            {
                return;
            }

            var average = MovingAverage();
            top = bars.Max(k => Math.Max(k.High, Math.Max(OpenOf(k), k.Close)));
            bottom = bars.Min(k => Math.Min(k.Low, Math.Min(OpenOf(k), k.Close)));
            foreach (var value in average.Where(k => !double.IsNaN(k)))
            {
                top = Math.Max(top, value);
                bottom = Math.Min(bottom, value);
            }
            scale = top > bottom ? (height - 10) / (top - bottom) : 1;

            for (int i = 0; i < bars.Count; i++)
            {
                var bar = bars[i];
                double middle = i * BarWidth + BarWidth / 2;
                canvas.Children.Add(new Line { X1 = middle, X2 = middle, Y1 = Y(Math.Max(bar.High, Math.Max(OpenOf(bar), bar.Close))), Y2 = Y(Math.Min(bar.Low, Math.Min(OpenOf(bar), bar.Close))), Stroke = Brushes.Gray });

                double bodyTop = Y(Math.Max(OpenOf(bar), bar.Close));
                var body = new Rectangle
                {
                    Width = BarWidth - 6,
                    Height = Math.Max(1, Y(Math.Min(OpenOf(bar), bar.Close)) - bodyTop),
                    Fill = (Brush)BarColour.Convert(new object[] { bar.IsGain, bar.BackColour, bar.IsGrey, bar.IsReversingToBlue }, typeof(Brush), null, CultureInfo.CurrentCulture),
                    Stroke = Brushes.Gray
                };
                Canvas.SetLeft(body, i * BarWidth + 3);
                Canvas.SetTop(body, bodyTop);
                canvas.Children.Add(body);
            }

            if (average.Any(k => !double.IsNaN(k)))
            {
                var line = new Polyline { Stroke = Brushes.Gold, StrokeThickness = 1.5 };
                for (int i = 0; i < bars.Count; i++)
                {
                    if (!double.IsNaN(average[i]))
                    {
                        line.Points.Add(new Point(i * BarWidth + BarWidth / 2, Y(average[i])));
                    }
                }
                canvas.Children.Add(line);
            }

            hoverMarker.Height = height;
            canvas.Children.Add(hoverMarker);
            canvas.Children.Add(entryMarker);
            canvas.Children.Add(exitMarker);
            UpdateHoverMarker();
            if (entryMarker.Visibility == Visibility.Visible)
            {
                ShowTradeMarkers();
            }
        }

        /// <summary>
        /// Closes averaged over the settings' NumberOfCandlesToAverage; NaN where there are too few
        /// bars, and all NaN when the settings use no moving average.
        /// </summary>
        private double[] MovingAverage()
        {
            var average = Enumerable.Repeat(double.NaN, bars.Count).ToArray();
            var settings = AlgoSettingsCurrent;
            if (settings == null || !settings.useMA || settings.NumberOfCandlesToAverage < 2)
            {
                return average;
            }
            int length = settings.NumberOfCandlesToAverage;
            for (int i = length - 1; i < bars.Count; i++)
            {
                average[i] = bars.Skip(i - length + 1).Take(length).Average(k => k.Close);
            }
            return average;
        }

        private static double OpenOf(HeatMapElement bar)
        {
            return bar.Open != 0 ? bar.Open : bar.Close;
        }

        private double Y(double price)
        {
            return 5 + (top - price) * scale;
        }

        private void PlaceMarker(Ellipse marker, TradeStats trade, DateTime date, double price)
        {
            if (trade == null || bars.Count == 0)
            {
                marker.Visibility = Visibility.Collapsed;
                return;
            }
            int index = (int)DateToXAxisDouble(date);
            Canvas.SetLeft(marker, index * BarWidth + BarWidth / 2 - marker.Width / 2);
            Canvas.SetTop(marker, Y(price != 0 ? price : bars[index].Close) - marker.Height / 2);
            marker.Visibility = Visibility.Visible;
        }

        private void UpdateHoverMarker()
        {
            var hovered = HoverElements?.FirstOrDefault();
            int index = hovered == null ? -1 : bars.FindIndex(k => k.Column == hovered.Column);
            if (!HoverVisibility || index < 0)
            {
                hoverMarker.Visibility = Visibility.Collapsed;
                return;
            }
            Canvas.SetLeft(hoverMarker, index * BarWidth);
            hoverMarker.Visibility = Visibility.Visible;
        }

        private void ScrollTo(double offset, bool report)
        {
            offset = Math.Max(0, Math.Min(offset, scroller.ScrollableWidth));
            // An offset set here is not reported as the user's scroll, unless asked to be.
            programmaticOffset = report ? double.NaN : offset;
            scroller.ScrollToHorizontalOffset(offset);
        }

        private void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ViewportHeightChange != 0)
            {
                Draw();
            }
            if (e.HorizontalChange == 0)
            {
                return;
            }
            if (!double.IsNaN(programmaticOffset) && Math.Abs(scroller.HorizontalOffset - programmaticOffset) < 0.5)
            {
                programmaticOffset = double.NaN;
                return;
            }
            int barsBack = (int)Math.Round((scroller.ScrollableWidth - scroller.HorizontalOffset) / BarWidth);
            ChartScrolled?.Invoke(barsBack, EventArgs.Empty);
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            int index = (int)(e.GetPosition(canvas).X / BarWidth);
            if (index >= 0 && index < bars.Count && index != hoverIndex)
            {
                hoverIndex = index;
                ChartHover?.Invoke(bars[index], EventArgs.Empty);
            }
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            int index = (int)(e.GetPosition(canvas).X / BarWidth);
            if (index >= 0 && index < bars.Count)
            {
                ChartClicked?.Invoke(bars[index], EventArgs.Empty);
            }
        }

        private static void OnParentWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (GraphView)d;
            if (chart.ParentWidth > 0)
            {
                chart.scroller.Width = chart.ParentWidth;
            }
        }
    }
}
