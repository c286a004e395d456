/*
 * Sets up tracing to a debug log, migrates saved settings, binds the view to a model, and lets the
 * user pick input and output paths by dialog or file drop. Chosen paths go into application
 * settings, and the convert button only calls Start on the model.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Ookii.Dialogs.Wpf;

namespace Daz_to_VAR_Converter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public model m = new model();

        public MainWindow()
        {
            // Overwrites Debug.log in the working directory on each launch; AutoFlush writes each
            // entry at once, so the log survives the forced exit in the unhandled-exception
            // handler.
            Trace.Listeners.Add(new TextWriterTraceListener(new StreamWriter("Debug.log",false)));
            Trace.AutoFlush = true;
            Trace.Indent();
            // While the flag is set, settings from a prior version are upgraded, then the flag is
            // cleared and saved so this runs once.
            if (Properties.Settings.Default.UpdateSettings)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpdateSettings = false;
                Properties.Settings.Default.Save();
            }
            InitializeComponent();
            DataContext = m;
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            m.Start();
        }

       

        private void OnExit(object sender, EventArgs e)
        {
            Properties.Settings.Default.Save();
        }

        private void FileDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped path is kept.
                Properties.Settings.Default.InputPath = filePaths[0];
            }
            
            
        }
        //Buttons
        private void Input_Button_Click(object sender, RoutedEventArgs e)
        {
            VistaOpenFileDialog ofd = new VistaOpenFileDialog();
            ofd.Filter = "Zip or Duf Files (*.zip; *.duf)|*.zip;*.duf";
            // Opens the dialog in the folder of the last input, if it still exists.
            string path = Path.GetDirectoryName(Properties.Settings.Default.InputPath);
            if (Directory.Exists(path))
            {
                ofd.InitialDirectory = path;
            }
            bool? result = ofd.ShowDialog(this);
            if (result == true)
            {
                Properties.Settings.Default.InputPath = ofd.FileName;
            }

        }

        private void Output_Button_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog fbd = new VistaFolderBrowserDialog();
            
            // GetDirectoryName of a folder path gives its parent, so the dialog starts one level
            // above the last output folder.
            string path = Path.GetDirectoryName(Properties.Settings.Default.OutputPath);
            if(Directory.Exists(path))
            {
                fbd.SelectedPath = path;
            }
            bool? result = fbd.ShowDialog();
            if (result == true)
            {
                Properties.Settings.Default.OutputPath = fbd.SelectedPath;
            }
        }
    }
}
