/*
 * Turns the text of a templated text box into an in-place editor: the control enters edit mode on
 * a left double-click, or when it gains focus while its text box reads exactly "New Tab", and
 * leaves it on Escape, Enter, Tab or focus loss. Entering edit mode records the current content as
 * the text to restore and starts a short timer whose tick moves keyboard focus into the text box
 * and selects its text. Each exit sets IsInEditMode back to false and raises the bubbling
 * TabEdited event so ancestors can react. Escape also restores the recorded text first. The timer
 * and handlers exist only after OnApplyTemplate has found the "PART_TabHeader" text box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SectorRotationApp.Code
{
    public class EditableRow : ContentControl
    {
        #region Routed Events
        //Register the routed event.
        public static RoutedEvent TabEditedEvent = EventManager.RegisterRoutedEvent(
            "TabEdited", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EditableRow));

        public static RoutedEvent TabsLoadedEvent = EventManager.RegisterRoutedEvent(
            "TabsLoaded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EditableRow));

        //Expose an event of routed event type RoutedEventHandler. 
        public event RoutedEventHandler TabEdited
        {
            add { AddHandler(TabEditedEvent, value); }
            remove { RemoveHandler(TabEditedEvent, value); }
        }
        public event RoutedEventHandler TabsLoaded
        {
            add { AddHandler(TabsLoadedEvent, value); }
            remove { RemoveHandler(TabsLoadedEvent, value); }
        }
        #endregion
        /// <summary>
        /// Registered without metadata, so IsInEditMode starts as false until an edit begins.
        /// </summary>
        private static readonly DependencyProperty IsInEditModeProperty;

        public bool IsInEditMode
        {
            get { return (bool)GetValue(IsInEditModeProperty); }
            set { SetValue(IsInEditModeProperty, value); }
        }
        static EditableRow()
        {

            IsInEditModeProperty = DependencyProperty.Register("IsInEditMode", typeof(bool), typeof(EditableRow)


            );

        }

        public TextBox textBox;
        public TextBlock textBlock;

        /// <summary>
        /// All wiring depends on "PART_TabHeader"; a template without it leaves the timer unset and
        /// no edit gestures hooked.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            textBox = Template.FindName("PART_TabHeader", this) as TextBox;
            textBlock = Template.FindName("PART_TextBlock", this) as TextBlock;
            if (textBox != null)
            {
                timer = new DispatcherTimer();
                timer.Tick += TimerTick;
                timer.Interval = TimeSpan.FromMilliseconds(100);


                // LostFocus bubbles, so this fires when the inner text box, or anything else
                // inside the control, loses focus.
                LostFocus += TextBoxLostFocus;
                textBox.KeyDown += TextBoxKeyDown;


                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                textBlock.FontFamily = new FontFamily("Roboto Medium");
                MouseDoubleClick += EditableTabHeaderControlMouseDoubleClick;


            }
        }


        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);

            // The comparison is exact and case-sensitive, so only a header still holding the
            // literal default text starts editing on focus.
            if (textBox.Text == "New Tab")
            {
                SetEditMode(true);
            }
        }
        public string oldText;
        /// <summary>
        /// The value passed decides the new mode, but every call snapshots the content and
        /// schedules focusing the text box, even when value is false.
        /// </summary>
        public void SetEditMode(bool value)
        {
            IsInEditMode = value;
            // Kept so that Escape can put the pre-edit text back.
            oldText = Content.ToString();
            // The 100 ms delay lets the template switch visuals for edit mode before focus is
            // moved.
            timer.Start();
        }

        private DispatcherTimer timer;

        /// <summary>
        /// Stopping first makes each SetEditMode call focus the text box once, not every 100 ms.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            timer.Stop();
            MoveTextBoxInFocus();
        }

        private delegate void FocusTextBox();

        private void MoveTextBoxInFocus()
        {
            // When not on the text box's dispatcher thread, the same method is queued at Render
            // priority and runs there.
            if (textBox.CheckAccess())
            {

                // An empty text box gets no focus or selection, so editing an empty header needs a
                // click into it.
                if (!string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.CaretIndex = 0;
                    textBox.Focus();
                    textBox.SelectAll();
                }
            }
            else
            {
                textBox.Dispatcher.BeginInvoke(DispatcherPriority.Render,
                                               new FocusTextBox(MoveTextBoxInFocus));


            }
        }


        private void TextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape cancels by writing oldText back, yet TabEdited is still raised as for a
                // confirmed edit.
                textBox.Text = oldText;
                IsInEditMode = false;
                RaiseEvent(new RoutedEventArgs(TabEditedEvent));
            }
            else if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                IsInEditMode = false;
                RaiseEvent(new RoutedEventArgs(TabEditedEvent));
            }
        }
        private void TextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // Escape, Enter and Tab already cleared the mode, so the focus loss that follows them
            // raises no second TabEdited.
            if (IsInEditMode)
            {
                IsInEditMode = false;

                RaiseEvent(new RoutedEventArgs(TabEditedEvent));
            }
        }

        private void EditableTabHeaderControlMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click with the left button held enters edit mode.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                SetEditMode(true);
            }
        }


    }
}
