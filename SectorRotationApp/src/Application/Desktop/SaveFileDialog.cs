/*
 * Wraps the standard Win32 save dialog behind a small API.
 */
using System.IO;
using Microsoft.Win32;

namespace SectorRotationApp.Application.Desktop
{
    public sealed class SaveFileDialog
    {
        private readonly Microsoft.Win32.SaveFileDialog _dialog = new Microsoft.Win32.SaveFileDialog();

        public string Title { get { return _dialog.Title; } set { _dialog.Title = value; } }

        public void AddFileTypeFilter(string description, string extension)
        {
            // Each call replaces the filter rather than adding to it; for example ("CSV files",
            // "*.csv") gives "CSV files|*.csv".
            _dialog.Filter = string.Format("{0}|{1}", description, extension);
        }

        public bool? ShowDialog()
        {
            return _dialog.ShowDialog();
        }

        public Stream OpenFile()
        {
            return _dialog.OpenFile();
        }
    }
}
