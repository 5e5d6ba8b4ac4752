/*
 * Starts the WPF application behind a license gate. Startup either captures a documentation
 * screenshot of the activation window, or checks the cached license and, if that fails, requires a
 * successful activation dialog before the main window opens. Without a successful activation the
 * app exits with code 1. Once the main window is shown, a dispatcher timer revalidates the license
 * online at a fixed interval and shuts down on any failure other than a network error. Startup
 * errors and unhandled UI-thread exceptions are shown in a message box and end the process with
 * exit code 1.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using TorriZa.Licensing;

namespace TorriZa.Desktop
{
    public partial class App : Application
    {
        private readonly DesktopLicenseService _licenseService = new DesktopLicenseService();
        private DispatcherTimer _validateTimer;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Subscribed first so that exceptions thrown on the UI thread during the rest of
            // startup also reach the handler.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            base.OnStartup(e);

            string screenshotOutputPath;
            if (DocumentationScreenshotHelper.TryGetOutputPath(e.Args, out screenshotOutputPath))
            {
                var snapWindow = new ActivationWindow(null, null)
                {
                    Topmost = false,
                    ShowInTaskbar = true
                };
                snapWindow.Show();
                DocumentationScreenshotHelper.CaptureActivationWindow(snapWindow, screenshotOutputPath);
                // Returning here skips the license check and the main window entirely.
                return;
            }

            LicenseCheckResult gate;
            try
            {
                gate = _licenseService.CheckCachedLicense();
            }
            catch (Exception ex)
            {
                ShowLicenseMessage(
                    "We could not check your license.\n\n" + ex.Message,
                    MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            if (gate.IsAllowed)
            {
                ShowMainAndStartValidation();
                return;
            }

            // Falls back to the generic activation prompt when the check returned no message.
            var prompt = string.IsNullOrEmpty(gate.Message)
                ? LicenseUserMessages.ActivationPrompt
                : gate.Message;

            if (!ShowActivationDialog(prompt, gate.PrefillLicenseKey))
            {
                ShowLicenseMessage(
                    LicenseUserMessages.NeedsLicenseOnExit,
                    MessageBoxImage.Information);
                Shutdown(1);
                return;
            }

            ShowMainAndStartValidation();
        }

        private bool ShowActivationDialog(string message, string prefillLicenseKey = null)
        {
            var dialog = new ActivationWindow(message, prefillLicenseKey)
            {
                Topmost = true,
                ShowInTaskbar = true
            };
            var ok = dialog.ShowDialog();
            // A true dialog result alone is not enough: the window must also report
            // ActivationSucceeded, and a null or false result counts as failure.
            return ok == true && dialog.ActivationSucceeded;
        }

        private void ShowMainAndStartValidation()
        {
            try
            {
                var main = new MainWindow
                {
                    ShowInTaskbar = true
                };
                MainWindow = main;
                // Closing the main window explicitly ends the application.
                main.Closed += (sender, args) => Shutdown();

                // The timer is created only after the gate has passed, so its first tick comes one
                // interval after the main window opens.
                _validateTimer = new DispatcherTimer
                {
                    Interval = LicenseConfig.ValidateInterval
                };
                _validateTimer.Tick += OnValidateTimerTick;
                _validateTimer.Start();

                main.Show();
                main.Activate();
            }
            catch (Exception ex)
            {
                ShowLicenseMessage(
                    "TorriZa could not open.\n\n" + ex.Message,
                    MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        private void OnValidateTimerTick(object sender, EventArgs e)
        {
            var result = _licenseService.ValidateOnline();
            if (result.Success)
                return;

            // Network errors are ignored so an offline machine keeps running, and the next tick
            // tries again.
            if (LicenseUserMessages.IsNetwork(result.ErrorCode))
                return;

            ShowLicenseMessage(
                DesktopLicenseService.MessageForRuntimeValidationFailure(result),
                MessageBoxImage.Warning);
            Shutdown(1);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ShowLicenseMessage(
                "TorriZa encountered a problem and needs to close.\n\n" + e.Exception.Message,
                MessageBoxImage.Error);
            // Marking the exception handled stops WPF's default crash, and Shutdown(1) then ends
            // the app with exit code 1.
            e.Handled = true;
            Shutdown(1);
        }

        private static void ShowLicenseMessage(string message, MessageBoxImage image)
        {
            MessageBox.Show(message, "TorriZa", MessageBoxButton.OK, image);
        }
    }
}
