// Stand-in for the WPF toolkit's ChildWindow, which no served package holds: a window drawn inside
// its parent panel, with only the members the program calls. See README.md.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Microsoft.Windows.Controls
{
    /// <summary>
    /// Starts closed (collapsed). Show makes it visible; Close, or its close button, raises Closing
    /// and hides it unless a handler cancels.
    /// </summary>
    [TemplatePart(Name = "PART_CloseButton", Type = typeof(ButtonBase))]
    public class ChildWindow : ContentControl
    {
        public static readonly DependencyProperty CaptionProperty =
            DependencyProperty.Register("Caption", typeof(string), typeof(ChildWindow));

        public static readonly DependencyProperty LeftProperty =
            DependencyProperty.Register("Left", typeof(double), typeof(ChildWindow), new PropertyMetadata(0.0, OnPositionChanged));

        public static readonly DependencyProperty TopProperty =
            DependencyProperty.Register("Top", typeof(double), typeof(ChildWindow), new PropertyMetadata(0.0, OnPositionChanged));

        private readonly TranslateTransform position = new TranslateTransform();
        private bool isClosing;

        static ChildWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ChildWindow), new FrameworkPropertyMetadata(typeof(ChildWindow)));
            VisibilityProperty.OverrideMetadata(typeof(ChildWindow), new FrameworkPropertyMetadata(Visibility.Collapsed));
        }

        public ChildWindow()
        {
            RenderTransform = position;
        }

        public event CancelEventHandler Closing;
        public event EventHandler Closed;

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        /// <summary>
        /// Offset from the parent's left edge.
        /// </summary>
        public double Left
        {
            get { return (double)GetValue(LeftProperty); }
            set { SetValue(LeftProperty, value); }
        }

        public double Top
        {
            get { return (double)GetValue(TopProperty); }
            set { SetValue(TopProperty, value); }
        }

        public void Show()
        {
            Visibility = Visibility.Visible;
            Focus();
        }

        /// <summary>
        /// A Closing handler that calls Close again is not re-entered.
        /// </summary>
        public void Close()
        {
            if (isClosing)
            {
                return;
            }
            isClosing = true;
            try
            {
                var args = new CancelEventArgs();
                Closing?.Invoke(this, args);
                if (!args.Cancel)
                {
                    Visibility = Visibility.Collapsed;
                    Closed?.Invoke(this, EventArgs.Empty);
                }
            }
            finally
            {
                isClosing = false;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_CloseButton") is ButtonBase closeButton)
            {
                closeButton.Click += (s, e) => Close();
            }
        }

        private static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = (ChildWindow)d;
            window.position.X = window.Left;
            window.position.Y = window.Top;
        }
    }
}
