/*
 * Options dialog for the bond tests: three Browse buttons fill the text boxes for the data, method
 * and log file directories from a folder picker, and three Maintain buttons create a directory and
 * open it in the shell. The Maintain buttons read the stored application settings, not the text
 * boxes, so a path picked here but not yet saved is not the one opened. OK sets only DialogResult,
 * and none of these handlers writes the text box values back to the settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.IO.Ports;
using System.Management;
using System.IO;
using System.Diagnostics;
using System.Reflection;

using WELRORA.UtilsManaged;
using WELRORA.CommunicationsManaged;
using WELRORA.CondorDevices;
using WELRORA.HeadlessIMU;


using WELRORA.Wpf.ControlLibrary;


using System.Windows.Forms;


namespace WELRORA.BondTests
{
    /// <summary>
    /// Interaction logic for WindowBondTestsOptions.xaml
    /// </summary>
    public partial class WindowBondTestsOptions : Window
    {
        public WindowBondTestsOptions(Window owner)
        {
            InitializeComponent();

            Utils.CopyWindowStyle(this, owner);
            // The flag passed to IndicateShowingDialog follows activation: false each time this
            // dialog becomes active, true each time it loses activation to another window.
            this.Activated += (s, e) => Utils.IndicateShowingDialog(this, false);
            this.Deactivated += (s, e) => Utils.IndicateShowingDialog(this, true);
        }

        private void btnOkClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
            // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog
            // return true.
            DialogResult = true;
        }

        /// <summary>
        /// Not used dirty hack to show the open file dialog. No folder selection dialog is present.
        /// </summary>
        [Conditional("Debug")]
        [System.Obsolete]
        private void SelectDataDirectoryWithFileDialog()
        {
            // With ConditionalAttribute on this method, calls to it are compiled only when the
            // symbol Debug, matched case-sensitively, is defined.
            Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();
            openFileDialog1.InitialDirectory = this.tbDataDirectory.Text;
            openFileDialog1.Title = "Please choose a folder";
            // CheckFileExists set to false together with a placeholder file name lets the user
            // press Open inside a folder without picking a real file, and the filter keeps
            // ordinary files out of the list.
            openFileDialog1.CheckFileExists = false;
            openFileDialog1.FileName = "[Get Folder…]";
            openFileDialog1.Filter = "Folders|no.files";

            if (openFileDialog1.ShowDialog() == true)
            {
                // GetDirectoryName strips the placeholder name and leaves the folder the user was
                // in, for example C:\Data\[Get Folder…] gives C:\Data; a null or empty result
                // leaves the text box unchanged.
                string path = System.IO.Path.GetDirectoryName(openFileDialog1.FileName);
                if (!string.IsNullOrEmpty(path))
                {
                    this.tbDataDirectory.Text = path;
                }
            }
        }

        private void btnSelectDataDirectory_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            // The picker opens on the path currently in the text box, and Cancel leaves the text
            // unchanged; the two handlers below repeat this for the methods and log file boxes.
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog1.SelectedPath = this.tbDataDirectory.Text;

            if (folderBrowserDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.tbDataDirectory.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        private void btnSelectDirMethods_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog1.SelectedPath = this.tbDirMethods.Text;

            if (folderBrowserDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.tbDirMethods.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        private void btnSelectDirectoryLogFiles_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog1.SelectedPath = this.tbDirLogFiles.Text;

            if (folderBrowserDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.tbDirLogFiles.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        /// <summary>
        /// Shared by the three Maintain buttons: it makes sure the directory exists, then opens it
        /// through the shell.
        /// </summary>
        private static void GenericMaintainDirectory(string dir)
        {
            try
            {
                Utils.CreateDirectories(new[] { dir });

                // Process.Start with a directory path opens it in the shell's file browser; it
                // returns null when no new process is started, for instance when a running process
                // handles the request.
                Process proc = Process.Start(dir);
                if (proc != null)
                {
                    // WaitForExit blocks the UI thread until the started process ends, so this
                    // dialog does not respond while that process is running.
                    proc.WaitForExit();
                    proc.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a path that cannot be created or opened, goes to
                // HandleException instead of escaping the click handler.
                Utils.HandleException(ex);
            }
        }

        private void btnMaintainDirectoryLogFiles_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
            GenericMaintainDirectory(Properties.Settings.Default.dirForLogfiles);
        }

        private void btnMaintainDirectoryMeasurementTemplates_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
            GenericMaintainDirectory(Properties.Settings.Default.dirForMethods);
        }

        private void btnMaintainDataDirectory_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
            GenericMaintainDirectory(Properties.Settings.Default.dirForMeasurementData);
        }

        private void MenuItemUsersEdit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            // The three user menu handlers only log the call and show a not-yet-implemented
            // message.
            Utils.MessageBoxNotYetImplemented(this);
        }

        /// <summary>
        /// Allow to add a user
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemUsersInsert_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            Utils.MessageBoxNotYetImplemented(this);
        }

        /// <summary>
        /// Allow to delete a user
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemUsersDelete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            Utils.MessageBoxNotYetImplemented(this);
        }


    }
}
