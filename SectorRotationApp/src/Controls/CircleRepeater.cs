/*
 * Shows one green ellipse whose size follows an integer Score: nothing below 10, a circle Size
 * across for 10 to 24, and a wider oval for 25 or more. The ellipse is rebuilt only when Score
 * changes, and it reads Size at that moment, so changing Size alone leaves the current ellipse as
 * it is.
 */
using SectorRotationApp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SectorRotationApp.Controls
{
    public class CircleRepeater : StackPanel
    {
        /// <summary>
        /// The default of 0 is under the threshold, so a new control stays empty until Score is set
        /// to 10 or more.
        /// </summary>
        public static readonly DependencyProperty ScoreProperty =
            DependencyProperty.Register("Score", typeof(int), typeof(CircleRepeater),
            new UIPropertyMetadata(0, OnScoreChanged));

        public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register("Size", typeof(double), typeof(CircleRepeater),
                                    new FrameworkPropertyMetadata(10.0));

        public CircleRepeater()
        {
        }

        public int Score
        {
            get { return (int)GetValue(ScoreProperty); }
            set { SetValue(ScoreProperty, value); }
        }

        public double Size
        {
            get { return (double)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        /// <summary>
        /// Children are cleared first, so each change replaces anything already in the panel.
        /// Example: Score 30 with Size 10 gives an ellipse 15 wide and 11 high.
        /// </summary>
        protected static void OnScoreChanged(DependencyObject depo, DependencyPropertyChangedEventArgs depa)
        {
            var target = depo as CircleRepeater;

            if (target != null)
            {
                target.Children.Clear();

                var val = (int)depa.NewValue;

                // Returning after the clear leaves the panel empty for any score below 10,
                // including negative ones.
                if (val < 10)
                    return;

                double SingleSize = target.Size;
                double DoubleWidth = target.Size * 1.5;
                double DoubleHieght = target.Size * 1.1;

                var circle = new Ellipse
                {
                    Fill = new SolidColorBrush(Colors.DarkOliveGreen),
                    Margin = new Thickness(5, 5, 0, 5)
                };

                // Example: Score 24 with Size 10 gives a 10 by 10 circle.
                if (val < 25)
                {
                    circle.Width = SingleSize;
                    circle.Height = SingleSize;
                }
                else
                {
                    circle.Width = DoubleWidth;
                    circle.Height = DoubleHieght;
                }

                target.Children.Add(circle);
            }
        }
    }
}
