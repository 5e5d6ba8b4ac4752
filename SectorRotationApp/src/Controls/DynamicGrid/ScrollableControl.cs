using SectorRotationApp.Shared.Converters;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace SectorRotationApp.Controls.DynamicGrid
{
    /// <summary>
    /// Lays DataItems out as a heat map for a ScrollViewer around it to scroll: a header row of
    /// columns, a header column of rows (by HeatMapElement.Row) and one cell per element, coloured
    /// as the grid's converters colour it. Each cell is a Grid named CellName whose DataContext is
    /// its HeatMapElement; each header a Grid named CellName + "Header" whose DataContext is its
    /// DynamicGridHeader. Their mouse events come out as CellMouseDown, CellMouseEnter and
    /// HeaderMouseDown with that Grid as sender.
    /// </summary>
    public abstract class ScrollableControl : UserControl
    {
        public static readonly DependencyProperty DataItemsProperty =
            DependencyProperty.Register("DataItems", typeof(IEnumerable<HeatMapElement>), typeof(ScrollableControl),
            new PropertyMetadata(null, OnLayoutChanged));

        private const double ItemHeight = 20;
        private const double HeaderHeight = 28;
        private const double RowHeaderWidth = 100;

        private static readonly Brush HighLightBrush = new SolidColorBrush(Color.FromRgb(0, 188, 212));
        private static readonly BooleanToVisibilityConverter VisibleWhenTrue = new BooleanToVisibilityConverter();
        private static readonly MultiBinding CellColour = MakeCellColour();

        private readonly Canvas canvas = new Canvas();
        private List<DynamicGridHeader> gridHeaders = new List<DynamicGridHeader>();

        protected ScrollableControl()
        {
            Content = canvas;
        }

        /// <summary>
        /// Raised after each layout with the row count, boxed, as sender.
        /// </summary>
        public event EventHandler GridBindingFinished;
        public event MouseButtonEventHandler CellMouseDown;
        public event MouseEventHandler CellMouseEnter;
        public event RoutedEventHandler HeaderMouseDown;

        public IEnumerable<HeatMapElement> DataItems
        {
            get { return (IEnumerable<HeatMapElement>)GetValue(DataItemsProperty); }
            set { SetValue(DataItemsProperty, value); }
        }

        /// <summary>
        /// Width of a column, the chart's bar width, so that a scroll of one maps onto the other.
        /// </summary>
        public double ItemWidth
        {
            get { return 30; }
        }

        public int RowCount { get; private set; }

        public int ColumnCount { get; private set; }

        /// <summary>
        /// The grid's width in columns, so SelectColumnAndScrollIntoView(ColumncWidth) shows the
        /// newest column.
        /// </summary>
        public int ColumncWidth
        {
            get { return ColumnCount; }
        }

        /// <summary>
        /// The column headers, then the row headers, of the last layout.
        /// </summary>
        public IEnumerable<DynamicGridHeader> GridHeaders
        {
            get { return gridHeaders; }
        }

        /// <summary>
        /// The date column the grid is sorted by, marked Sorted again on each layout;
        /// DateTime.MinValue for none.
        /// </summary>
        public DateTime sortDate { get; set; }

        protected abstract string CellName { get; }

        protected abstract IComparable ColumnKey(HeatMapElement element);

        protected abstract string ColumnHeaderText(IComparable key, int timePeriod);

        protected abstract string RowHeaderText(HeatMapElement element);

        /// <summary>
        /// Scrolls the enclosing ScrollViewer so that the column, counted from 1, is the rightmost
        /// one in view.
        /// </summary>
        public void SelectColumnAndScrollIntoView(int column)
        {
            DependencyObject parent = this;
            do
            {
                parent = VisualTreeHelper.GetParent(parent);
            } while (parent != null && !(parent is ScrollViewer));

            var scroller = parent as ScrollViewer;
            if (scroller == null || ColumnCount == 0)
            {
                return;
            }
            column = Math.Max(1, Math.Min(column, ColumnCount));
            var right = canvas.TranslatePoint(new Point(RowHeaderWidth + column * ItemWidth, 0), scroller).X;
            scroller.ScrollToHorizontalOffset(Math.Max(0, scroller.HorizontalOffset + right - scroller.ViewportWidth));
        }

        private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ScrollableControl)d).Build();
        }

        private void Build()
        {
            canvas.Children.Clear();
            gridHeaders = new List<DynamicGridHeader>();

            var items = (DataItems ?? Enumerable.Empty<HeatMapElement>()).Where(k => k != null).ToList();
            var columns = items.Select(ColumnKey).Distinct().OrderBy(k => k).ToList();
            var rows = items.GroupBy(k => k.Row).OrderBy(g => g.Key).ToList();
            var columnIndex = new Dictionary<IComparable, int>();
            for (int i = 0; i < columns.Count; i++)
            {
                columnIndex[columns[i]] = i;
            }
            int timePeriod = items.Count > 0 ? items[0].timePeriod : 0;

            RowCount = rows.Count;
            ColumnCount = columns.Count;
            canvas.Width = RowHeaderWidth + ColumnCount * ItemWidth;
            canvas.Height = HeaderHeight + RowCount * ItemHeight;

            for (int i = 0; i < columns.Count; i++)
            {
                var header = new DynamicGridHeader { Content = columns[i], Sorted = columns[i].Equals(sortDate) };
                Place(MakeHeader(header, ColumnHeaderText(columns[i], timePeriod), ItemWidth), RowHeaderWidth + i * ItemWidth, 0, HeaderHeight);
            }
            for (int r = 0; r < rows.Count; r++)
            {
                double top = HeaderHeight + r * ItemHeight;
                // The newest element names the row, since older ones may be placeholders.
                var newest = rows[r].OrderBy(ColumnKey).Last();
                Place(MakeHeader(new DynamicGridHeader { Content = newest }, RowHeaderText(newest), RowHeaderWidth), 0, top, ItemHeight);
                foreach (var element in rows[r])
                {
                    Place(MakeCell(element), RowHeaderWidth + columnIndex[ColumnKey(element)] * ItemWidth, top, ItemHeight);
                }
            }

            GridBindingFinished?.Invoke(RowCount, EventArgs.Empty);
        }

        private void Place(Grid piece, double left, double top, double height)
        {
            piece.Height = height - 1;
            Canvas.SetLeft(piece, left);
            Canvas.SetTop(piece, top);
            canvas.Children.Add(piece);
        }

        private Grid MakeCell(HeatMapElement element)
        {
            var cell = new Grid
            {
                Name = CellName,
                DataContext = element,
                Width = ItemWidth - 1,
                ToolTip = element.Ticker + " " + element.ElementDate.ToString("g")
            };
            cell.SetBinding(Panel.BackgroundProperty, CellColour);

            var frame = new Border { BorderBrush = Brushes.White, BorderThickness = new Thickness(2) };
            frame.SetBinding(VisibilityProperty, new Binding("IsHighLighted") { Converter = VisibleWhenTrue });
            cell.Children.Add(frame);

            cell.MouseDown += (s, e) => CellMouseDown?.Invoke(s, e);
            cell.MouseEnter += (s, e) => CellMouseEnter?.Invoke(s, e);
            return cell;
        }

        private Grid MakeHeader(DynamicGridHeader header, string text, double width)
        {
            var cell = new Grid { Name = CellName + "Header", DataContext = header, Width = width - 1 };
            cell.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 9,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            Paint(cell, header);
            header.PropertyChanged += (s, e) => Paint(cell, header);
            cell.MouseDown += (s, e) => HeaderMouseDown?.Invoke(s, e);
            gridHeaders.Add(header);
            return cell;
        }

        private static void Paint(Grid cell, DynamicGridHeader header)
        {
            if (header.Sorted)
            {
                cell.Background = Brushes.DarkOrange;
            }
            else if (header.Colour != 0)
            {
                cell.Background = HighLightBrush;
            }
            else
            {
                cell.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// The cell colour from gain, strength, grey and reversal, as ByteToColourConverter takes
        /// them.
        /// </summary>
        private static MultiBinding MakeCellColour()
        {
            var colour = new MultiBinding { Converter = new ByteToColourConverter() };
            colour.Bindings.Add(new Binding("IsGain"));
            colour.Bindings.Add(new Binding("BackColour"));
            colour.Bindings.Add(new Binding("IsGrey"));
            colour.Bindings.Add(new Binding("IsReversingToBlue"));
            return colour;
        }
    }
}
