// Stand-in for the Ookii.Dialogs.Wpf package, which NuGet does not serve here. It holds only the
// members that Daz_to_VAR_Converter calls and hands the work on to WPF's own dialogs.
using System.Windows;

namespace Ookii.Dialogs.Wpf
{
    public class VistaOpenFileDialog
    {
        public string Filter { get; set; } = string.Empty;
        public string InitialDirectory { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;

        public bool? ShowDialog(Window owner)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Filter, InitialDirectory = InitialDirectory, FileName = FileName };
            bool? result = dialog.ShowDialog(owner);
            FileName = dialog.FileName;
            return result;
        }
    }

    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; } = string.Empty;

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = SelectedPath };
            bool? result = dialog.ShowDialog();
            SelectedPath = dialog.FolderName;
            return result;
        }
    }
}
