/*
 * Handles the settings panel: adding and removing the tickers of the left portfolio, clearing a
 * benchmark or pair, and deleting portfolios or whole groups after a yes/no prompt in the shared
 * modal. It also turns inline rename mode on and off. The period slider works in two steps:
 * ValueChanged only raises sliderValueChanged once the view is initialised. On mouse-up that flag
 * causes the new TimePeriod to be written and every finish flag and the finish sequence to be
 * reset.
 */
using SectorRotationApp.Application.Desktop;
using SectorRotationApp.Shared.Models;

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SectorRotationApp.Application.Views
{
    public partial class MainView
    {

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            SettingsWindow.Visibility = Visibility.Visible;
            SettingsWindow.Show();
        }

        private void onAlgoSettings_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The clicked button's ListBoxItem is found with ContainerFromElement, and its content is
        /// the ticker pair to remove. Portfolios are saved at once after the removal.
        /// </summary>
        private void DeletePortfolioItem(object sender, RoutedEventArgs e)
        {
            var curItem = ((NamedValuePair)((ListBoxItem)lbCurrentPortfolioItems.ContainerFromElement((Button)sender)).Content);

             _viewModel.LeftPortfolio.RemoveTicker(curItem);
            _viewModel.portfolioHasChanged = true;

            OnSavePortfoliosNow("Delete Portfolio Item", new System.EventArgs());
            lbCurrentPortfolioItems.Items.Refresh();
        }

        /// <summary>
        /// The security picked in the search box joins the portfolio being edited, and is saved
        /// at once as a removal is.
        /// </summary>
        private void txtSingleSearch_ItemSelected(object sender, RoutedEventArgs e)
        {
            // Nothing is done without a left portfolio or a selected value.
            if (_viewModel.LeftPortfolio == null || string.IsNullOrEmpty(txtSingleSearch.SelectedValue))
            {
                return;
            }
            // A null ticker collection is created first so that AddTicker has a list to add to.
            if (_viewModel.LeftPortfolio.Tickers == null)
            {
                _viewModel.LeftPortfolio.Tickers = new System.Collections.ObjectModel.ObservableCollection<NamedValuePair>();
            }
            _viewModel.LeftPortfolio.AddTicker(new NamedValuePair { Ticker = txtSingleSearch.SelectedValue, ShortName = txtSingleSearch.SelectedDescription }, true);
            _viewModel.portfolioHasChanged = true;

            OnSavePortfoliosNow("Add Portfolio Item", new System.EventArgs());
            lbCurrentPortfolioItems.Items.Refresh();
        }

        /// <summary>
        /// Clears the benchmark of the portfolio row whose button was pressed. Nothing is saved
        /// here.
        /// </summary>
        private void DeleteBenchmark(object sender, RoutedEventArgs e)
        {
            var curItem = ((Portfolio)((ListBoxItem)lvTabPortfolios.ContainerFromElement((Button)sender)).Content);
            if (curItem != null)
            {
                curItem.Benchmark = null;
                lvTabPortfolios.Items.Refresh();
            }
        }

        /// <summary>
        /// Clears the Pair of the clicked ticker row and refreshes the list, again without saving.
        /// </summary>
        private void DeletePair(object sender, RoutedEventArgs e)
        {          
            var curItem = ((NamedValuePair)((ListBoxItem)lbCurrentPortfolioItems.ContainerFromElement((Button)sender)).Content);
            if (curItem != null)
            {
                curItem.Pair = null;
                lbCurrentPortfolioItems.Items.Refresh();
            }
        }
        /// <summary>
        /// Asks through the shared ModalDialog, centred on the owner only when not embedded, at 320
        /// by 200 placed at (100, 200).
        /// </summary>
        private void DeletePortfolio(object sender, RoutedEventArgs e)
        {
            var curItem = ((Portfolio)((ListBoxItem)lvTabPortfolios.ContainerFromElement((Button)sender)).Content);
            var yesno = new YesOrNoDialog();

            if (!BlpEnvironment.IsEmbedded)
            {
                ModalDialog.Instance.StartupLocation = Desktop.StartupLocation.CenterOwner;

            }


            ModalDialog.Instance.Title = "Delete " + curItem.Name + "?";
            ModalDialog.Instance.Width = 320;
            ModalDialog.Instance.Height = 200;
            ModalDialog.Instance.Top = 200;
            ModalDialog.Instance.Left = 100;

            var result = ModalDialog.Instance.ShowDialog(yesno);

            // TryParse accepts only "True" or "False" in any case, so any other result text leaves
            // resultBool false and nothing is deleted.
            bool.TryParse(result.ToString(), out bool resultBool);

            if (resultBool)
            {
                // The portfolio whose Id is shown in lblLeftId cannot be deleted. If that label is
                // empty, any portfolio can be removed.
                if (lblLeftId.Content == null || (curItem.Id == lblLeftId.Content.ToString()) == false)
                {
                    _viewModel.RemovePortfolio(curItem);
                    lvTabPortfolios.Items.Refresh();
                }
                else
                {
                    // The size limits are cleared before reusing the modal for the refusal
                    // message.
                    ModalDialog.Instance.ClearMaxHeight();
                    ModalDialog.Instance.ClearMaxWidth();
                    ModalDialog.Instance.ClearMinHeight();
                    ModalDialog.Instance.ClearMinWidth();


                    ModalDialog.Instance.Title = "Can't Delete " + curItem.Name;
                    result = ModalDialog.Instance.ShowDialog(new NoDeletionWhileActiveGrid());
                }
            }

        }

        /// <summary>
        /// On yes, the group's portfolios and the group name are filtered out, both compared by
        /// ToString(). The Portfolios property gets a new ObservableCollection rather than being
        /// changed in place.
        /// </summary>
        private void DeleteGroup(object sender, RoutedEventArgs e)
        {
            var curItem = ((ListBoxItem)lbGroups.ContainerFromElement((Button)sender)).Content;

            var yesno = new YesOrNoDialog();

            if (!BlpEnvironment.IsEmbedded)
            {
                ModalDialog.Instance.StartupLocation = Desktop.StartupLocation.CenterOwner;

            }

            ModalDialog.Instance.Title = "Delete " + curItem.ToString() + "?";
            ModalDialog.Instance.Width = 320;
            ModalDialog.Instance.Height = 200;
            ModalDialog.Instance.Top = 200;
            ModalDialog.Instance.Left = 100;

            var result = ModalDialog.Instance.ShowDialog(yesno);

            bool.TryParse(result.ToString(), out var resultBool);

            if (resultBool)
            {
                _viewModel.Portfolios = new System.Collections.ObjectModel.ObservableCollection<Portfolio>(_viewModel.Portfolios.Where(k => k.Group.ToString() != curItem.ToString()));
                _viewModel.Groups = _viewModel.Groups.Where(k => k.ToString() != curItem.ToString()).ToList();
                lbGroups.Items.Refresh();
            }

            // These steps run whether the answer was yes or no: the delete panel closes, the first
            // group, or null if none is left, becomes selected, and portfolios are saved.
            cwGroupDelete.Visibility = Visibility.Collapsed;
            _viewModel.SelectedGroup = _viewModel.Groups.FirstOrDefault();
            OnSavePortfoliosNow("Delete Group", new System.EventArgs());
        }

        /// <summary>
        /// Double-click flips rename mode only for rows whose content is exactly a Portfolio.
        /// </summary>
        private void PortfolioListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (((ListBoxItem)sender).Content?.GetType() == typeof(Portfolio))
            {
                var curItem = ((ListBoxItem)sender).Content as Portfolio;
                if (curItem != null)
                {
                    curItem.IsInEditMode = !curItem.IsInEditMode;
                }
            }
        }
        private void box_LostFocus(object sender, RoutedEventArgs e)
        {
            var curItem = (sender as TextBox).DataContext as Portfolio;
            if (curItem != null)
            {
                curItem.IsInEditMode = false;
            }
        }

        /// <summary>
        /// Enter is marked handled so it ends editing without reaching later handlers.
        /// </summary>
        private void box_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                var curItem = (sender as TextBox).DataContext as Portfolio;
                if (curItem != null)
                {
                    curItem.IsInEditMode = false;
                }
            }
        }


        /// <summary>
        /// Set by cmbPeriod_ValueChanged and read and cleared by cmbPeriod_MouseUp, so a drag
        /// applies one period change on release.
        /// </summary>
        public bool sliderValueChanged { get; set; }
        private void cmbPeriod_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            System.Diagnostics.Trace.WriteLine($"cmbPeriod_ValueChanged Old Value {e.OldValue} New Value {e.NewValue} Initialised {IsViewInitialized}", "INFO");

            // Value changes before initialisation are only traced, so values set during setup do
            // not count as a period change.
            if (IsViewInitialized)
            {
                System.Diagnostics.Trace.WriteLine($"cmbPeriod_ValueChanged Old Value {e.OldValue} New Value {e.NewValue} Initialised {IsViewInitialized} MyMap.LeftPortfolio.IsSorting {_viewModel.LeftPortfolio.IsSorting}", "INFO");
                sliderValueChanged = true;
            }

        }

        private void cmbDefaultPeriod_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }


        /// <summary>
        /// Every mouse-up clears isSortFinished and stops the view-model timer, even when the value
        /// did not change. The rest runs only when the slider moved after initialisation.
        /// </summary>
        private void cmbPeriod_MouseUp(object sender, MouseButtonEventArgs e)
        {
            isSortFinished = false;
            _viewModel.StopTimer("New Timeframe", false);
            if (sliderValueChanged)
            {

                _viewModel.timeChangeFinished = false;
                _viewModel.readyStatus = false;
                _viewModel.isUpdate = false;
                System.Diagnostics.Trace.WriteLine($"cmbPeriod_MouseUp LeftPortfolio.TimePeriod  {_viewModel.LeftPortfolio.TimePeriod} cmbPeriod.Value {cmbPeriod.Value} Initialised {IsViewInitialized} MyMap.LeftPortfolio.IsSorting {_viewModel.LeftPortfolio.IsSorting}", "INFO");
                // The cast truncates the slider value, for example 5.9 becomes period 5.
                _viewModel.LeftPortfolio.TimePeriod = (int)cmbPeriod.Value;


                isGraphFinished = false;
                isResetFinished = false;
                isRenderFinished = false;
                isSortFinished = false;
                isMtfFinished = false;
                sliderValueChanged = false;
                // The finish sequence restarts with ten empty slots and a count of 0, together
                // with all the finish flags cleared above.
                finishSequence = new string[10];
                sequenceCount = 0;


            }
        }



    }
}
