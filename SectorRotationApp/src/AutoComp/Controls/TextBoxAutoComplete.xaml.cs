/*
 * Offers search-as-you-type suggestions in a popup and turns the chosen suggestion into the
 * control's bound value. A text change of at least two trimmed characters starts a search on a
 * worker task. Its result is applied on the UI thread only if the text still matches, and it fills
 * the list and opens the popup when anything was found. The keyboard and mouse handlers pass the
 * chosen entry to Select, which stores its key as SelectedValue and raises ItemSelected. Setting
 * SelectedValue from outside writes it into the text box under the isShowingValue flag, so no
 * search starts.
 */
using SectorRotationApp.Interfaces;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SectorRotationApp.AutoComp.Controls
{
    /// <summary>
    /// Searches as the user types (from two characters, off the UI thread), through a
    /// MyDataProviderEng, which asks the ISearchProvider of the service locator, and lists the
    /// securities found with their descriptions. Picking one sets SelectedValue to the
    /// security and raises ItemSelected.
    /// </summary>
    public partial class TextBoxAutoComplete : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so a binding on SelectedValue receives the picked key without
        /// setting Mode.
        /// </summary>
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register("SelectedValue", typeof(string), typeof(TextBoxAutoComplete),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedValueChanged));

        /// <summary>
        /// A bubbling event, so containers further up the tree can also handle ItemSelected.
        /// </summary>
        public static readonly RoutedEvent ItemSelectedEvent =
            EventManager.RegisterRoutedEvent("ItemSelected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TextBoxAutoComplete));

        private const int MinimumSearchLength = 2;

        private readonly ISearchDataProvider searchDataProvider = new MyDataProviderEng();

        /// <summary>
        /// True only while OnSelectedValueChanged writes the text, so that txtSearch_TextChanged
        /// ignores that change.
        /// </summary>
        private bool isShowingValue;

        public TextBoxAutoComplete()
        {
            InitializeComponent();
        }

        public event RoutedEventHandler ItemSelected
        {
            add { AddHandler(ItemSelectedEvent, value); }
            remove { RemoveHandler(ItemSelectedEvent, value); }
        }

        public string SelectedValue
        {
            get { return (string)GetValue(SelectedValueProperty); }
            set { SetValue(SelectedValueProperty, value); }
        }

        public string SelectedDescription { get; private set; }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isShowingValue)
            {
                return;
            }
            // The text is trimmed before the length check, so "  a " counts as one character and
            // closes the popup.
            var term = txtSearch.Text.Trim();
            if (term.Length < MinimumSearchLength)
            {
                popResults.IsOpen = false;
                return;
            }
            // The continuation runs on the UI thread through the captured synchronization context.
            // That is required because it reads txtSearch and sets the list and popup.
            Task.Run(() => searchDataProvider.DoSearch(term)).ContinueWith(search =>
            {
                // A failed search is only traced, and the popup keeps whatever it showed before.
                if (search.IsFaulted)
                {
                    Trace.WriteLine($"TextBoxAutoComplete search '{term}' failed {search.Exception.GetBaseException().Message}", "ERROR");
                    return;
                }
                // A newer search is on its way when the text has moved on.
                if (txtSearch.Text.Trim() != term)
                {
                    return;
                }
                // A null result counts as no matches, which closes the popup.
                var found = search.Result?.Results ?? new Dictionary<object, string>();
                lbResults.ItemsSource = found;
                popResults.IsOpen = found.Any();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void txtSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!popResults.IsOpen)
            {
                return;
            }
            if (e.Key == Key.Down)
            {
                // Down moves focus from the text box to the first entry in the list. Its container
                // may not have been generated yet, in which case only the selection changes.
                lbResults.SelectedIndex = 0;
                (lbResults.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter with nothing selected picks the first entry. The search continuation opens
                // the popup only when it found entries, so Items[0] exists in that case.
                Select(lbResults.SelectedItem ?? lbResults.Items[0]);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape only closes the popup; the key is left unhandled for other handlers.
                popResults.IsOpen = false;
            }
        }

        private void lbResults_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click on empty space leaves SelectedItem null, which Select ignores.
            Select(lbResults.SelectedItem);
        }

        private void lbResults_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Select(lbResults.SelectedItem);
            }
        }

        private void Select(object item)
        {
            // Entries are the KeyValuePair<object, string> items of the Results dictionary, and
            // anything else, including null, is ignored.
            if (!(item is KeyValuePair<object, string> found))
            {
                return;
            }
            popResults.IsOpen = false;
            SelectedDescription = found.Value;
            // SelectedDescription is set first, so it is already current when the SelectedValue
            // change callback and its bindings run. That callback puts the key into the text box
            // without searching.
            SelectedValue = found.Key.ToString();
            txtSearch.Focus();
            RaiseEvent(new RoutedEventArgs(ItemSelectedEvent, this));
        }

        /// <summary>
        /// The value is shown in the box without searching for it.
        /// </summary>
        private static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (TextBoxAutoComplete)d;
            // The flag covers only the TextChanged raised synchronously by the assignment below,
            // and a null value is shown as empty text.
            box.isShowingValue = true;
            box.txtSearch.Text = (string)e.NewValue ?? string.Empty;
            box.isShowingValue = false;
        }
    }
}
