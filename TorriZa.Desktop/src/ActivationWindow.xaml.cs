using System.Threading.Tasks;
using System.Windows;
using TorriZa.Licensing;

namespace TorriZa.Desktop
{
    /// <summary>
    /// Asks for the license key (and an optional e-mail) and activates it with the license API.
    /// </summary>
    public partial class ActivationWindow : Window
    {
        private readonly DesktopLicenseService _licenseService = new DesktopLicenseService();

        public ActivationWindow(string message, string prefillLicenseKey)
        {
            InitializeComponent();
            MessageText.Text = message;
            if (string.IsNullOrEmpty(message))
                MessageText.Visibility = Visibility.Collapsed;
            LicenseKeyBox.Text = prefillLicenseKey ?? "";
        }

        public bool ActivationSucceeded { get; private set; }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            string key = LicenseKeyBox.Text.Trim();
            if (key.Length == 0)
            {
                ShowError("Please enter your license key.");
                return;
            }

            string email = string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim();
            string version = typeof(App).Assembly.GetName().Version.ToString();

            ActivateButton.IsEnabled = false;
            ErrorText.Visibility = Visibility.Collapsed;
            // Off the UI thread: the license API call is synchronous.
            LicenseResult result = await Task.Run(() => _licenseService.Activate(key, email, version));
            ActivateButton.IsEnabled = true;

            // Closed while the call ran: nothing left to report to.
            if (!IsVisible)
                return;

            if (result.Success)
            {
                ActivationSucceeded = true;
                DialogResult = true;
                return;
            }

            ShowError(result.ErrorMessage);
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
