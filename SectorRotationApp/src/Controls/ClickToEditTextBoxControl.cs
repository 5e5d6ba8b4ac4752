/*
 * Shows the bound Text in a label, and a click swaps the label for a text box seeded with Text and
 * fully selected. Enter or losing focus commits through EndEdit(true), and Escape cancels through
 * EndEdit(false). Both restore the label, and a commit writes Text and raises Edited only when the
 * box text differs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace SectorRotationApp.Controls
{
    /// <summary>
    /// Shows Text; a click turns it into a text box. Enter or leaving the box keeps the new text
    /// and raises Edited, Escape drops it. Ordinal tells the handler which entry this is.
    /// </summary>
    public class ClickToEditTextBoxControl : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(ClickToEditTextBoxControl));

        public static readonly DependencyProperty OrdinalProperty =
            DependencyProperty.Register("Ordinal", typeof(int), typeof(ClickToEditTextBoxControl));

        private readonly TextBlock label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBox box = new TextBox { Visibility = Visibility.Collapsed };

        public ClickToEditTextBoxControl()
        {
            // Source = this keeps the label tracking Text whatever DataContext the control is
            // given.
            label.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = this });
            var layers = new Grid();
            layers.Children.Add(label);
            // The box is added after the label, so it draws above it in the shared Grid cell; only
            // one of them is visible at a time.
            layers.Children.Add(box);
            Content = layers;

            label.MouseLeftButtonDown += (s, e) => BeginEdit();
            box.KeyDown += Box_KeyDown;
            box.LostFocus += (s, e) => EndEdit(true);
        }

        public event EventHandler Edited;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Counted from 1.
        /// </summary>
        public int Ordinal
        {
            get { return (int)GetValue(OrdinalProperty); }
            set { SetValue(OrdinalProperty, value); }
        }

        private void BeginEdit()
        {
            box.Text = Text;
            label.Visibility = Visibility.Collapsed;
            box.Visibility = Visibility.Visible;
            box.Focus();
            box.SelectAll();
        }

        /// <summary>
        /// SetCurrentValue keeps a binding on Text in place.
        /// </summary>
        private void EndEdit(bool keep)
        {
            // After Enter or Escape the box is already collapsed, so a later LostFocus returns
            // here instead of committing again or, after Escape, keeping the dropped text.
            if (box.Visibility != Visibility.Visible)
            {
                return;
            }
            box.Visibility = Visibility.Collapsed;
            label.Visibility = Visibility.Visible;
            // Unchanged text raises no Edited, so editing "A" to "A" does nothing.
            if (keep && box.Text != Text)
            {
                SetCurrentValue(TextProperty, box.Text);
                Edited?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Box_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                EndEdit(true);
            }
            else if (e.Key == Key.Escape)
            {
                EndEdit(false);
            }
        }
    }
}
