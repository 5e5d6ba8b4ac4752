using System.Windows;
using System.Windows.Controls;
using SectorRotationApp.Application.Desktop;

namespace SectorRotationApp.Application.Views
{
    /// <summary>
    /// Dialog shown instead of loading a portfolio of more than 250 tickers.
    /// </summary>
    public class TooManyTickers : UserControl
    {
        public TooManyTickers()
        {
            var ok = new Button { Content = "OK", Width = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            ok.Click += (sender, e) => ModalDialog.Instance.Close(true);
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "This portfolio has more than 250 tickers. Remove some tickers or split it into smaller portfolios.", TextWrapping = TextWrapping.Wrap, MaxWidth = 320 });
            panel.Children.Add(ok);
            Content = panel;
        }
    }
}
