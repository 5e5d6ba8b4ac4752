/*
 * Declares five routed commands with fixed names and owner type ViewCommands. The commands hold no
 * logic; any element that handles them through a CommandBinding decides what they do.
 */
using System.Windows.Input;

namespace SectorRotationApp.Shared
{
    public static class ViewCommands
    {
        public static readonly RoutedCommand LaunchLpComponent = new RoutedCommand("Launch LP Component", typeof(ViewCommands));
        public static readonly RoutedCommand RunFunction = new RoutedCommand("Run Function", typeof(ViewCommands));
        public static readonly RoutedCommand CopyAsText = new RoutedCommand("Copy as Text", typeof(ViewCommands));
        public static readonly RoutedCommand CopyAsCSV = new RoutedCommand("Copy as CSV", typeof(ViewCommands));
        public static readonly RoutedCommand CopyAsHTML = new RoutedCommand("Copy as HTML", typeof(ViewCommands));
    }
}
