/*
 * Shows a user control as a modal tool window owned by the host window, using the size, position
 * and limits stored on one shared instance. Settings stay on the instance between calls, so a
 * value set for one dialog also applies to the next unless it is reset. The Clear methods restore
 * the values that ShowDialog treats as unset. Close ends the dialog opened last and hands its
 * result back as ShowDialog's return value.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SectorRotationApp.Application.Desktop
{
    public sealed class ModalDialog
    {
        private static readonly ModalDialog _instance;
        public static ModalDialog Instance { get { return _instance; } }

        /// <summary>
        /// The instance is created in the static constructor.
        /// </summary>
        static ModalDialog() { _instance = new ModalDialog(); }

        /// <summary>
        /// Only the most recently shown dialog is kept; Close acts on it and then forgets it.
        /// </summary>
        Window _dialogWindow;

        public Window OwnerWindow { get; set; }
        public string Title { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Top { get; set; }
        public double Left { get; set; }
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public double MaxWidth { get; set; }
        public double MaxHeight { get; set; }

        public StartupLocation StartupLocation { get; set; }

        public void ClearMinWidth() { MinWidth = 0; }
        public void ClearMinHeight() { MinHeight = 0; }
        /// <summary>
        /// ShowDialog skips positive infinity for the maxima, just as it skips zero.
        /// </summary>
        public void ClearMaxWidth() { MaxWidth = Double.PositiveInfinity; }
        public void ClearMaxHeight() { MaxHeight = Double.PositiveInfinity; }

        public Nullable<bool> ShowDialog(UserControl content)
        {
            _dialogWindow = new Window()
            {
                Content = content,
                Title = Title ?? String.Empty,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = StartupLocation == StartupLocation.CenterOwner ? WindowStartupLocation.CenterOwner : WindowStartupLocation.Manual,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize
            };

            // A given width turns off width sizing, so the window keeps that width and fits only
            // its height to the content.
            if (Width > 0)
            {
                _dialogWindow.Width = Width;
                _dialogWindow.SizeToContent = SizeToContent.Height;
            }

            if (Height > 0)
                _dialogWindow.Height = Height;

            // Zero in both means no position was given. If either is positive, both are applied,
            // so Top 0 with Left 50 places the window at the top edge.
            if (Top > 0 || Left > 0)
            {
                _dialogWindow.Top = Top;
                _dialogWindow.Left = Left;
            }

            if (MinWidth > 0)
                _dialogWindow.MinWidth = MinWidth;

            if (MinHeight > 0)
                _dialogWindow.MinHeight = MinHeight;

            if (!double.IsPositiveInfinity(MaxWidth) && MaxWidth > 0)
                _dialogWindow.MaxWidth = MaxWidth;

            if (!double.IsPositiveInfinity(MaxHeight) && MaxHeight > 0)
                _dialogWindow.MaxHeight = MaxHeight;

            if (OwnerWindow != null)
            {
                _dialogWindow.Owner = OwnerWindow;
                if (StartupLocation == StartupLocation.CenterOwner)
                    _dialogWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            return _dialogWindow.ShowDialog();
        }

        public void Close(Nullable<bool> dialogResult)
        {
            if (_dialogWindow == null)
                return;

            // The result set here becomes the value that the pending ShowDialog call returns.
            _dialogWindow.DialogResult = dialogResult;
            _dialogWindow.Close();
            _dialogWindow = null;
        }
    }
}
