/*
 * Sets up the WPF application before its first window opens. The constructor fills in any empty
 * directory settings, then starts logging and hands the measurement directory to WindowTest. It
 * also registers handlers that save the settings on exit and show unhandled exceptions. Every text
 * box selects its text on focus, and WindowMain is set as the start window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using WELRORA.BondTests.Properties;
using System.IO;
using WELRORA.UtilsManaged;


namespace WELRORA.BondTests {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        private App() {
            Settings settings = Settings.Default;
            // Saving on exit keeps the default directories that InitializeApplicationDirectories
            // fills into empty settings.
            Exit += (s, e) => 
                settings.Save();
            // For exceptions on the UI dispatcher, the trace is flushed before the blocking
            // message box, so the log entry is written even if the process then ends.
            DispatcherUnhandledException += (s, e) =>
                {
                    Trace.WriteLine(Utils.DescribeException(e.Exception));
                    Trace.Flush();
                    MessageBox.Show(e.Exception.ToString());
                };
            // For exceptions from any thread, ExceptionObject is typed as object, so only ToString
            // is used here.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    object exceptionObject = e.ExceptionObject;
                    Trace.WriteLine(exceptionObject.ToString());
                    Trace.Flush();
                    MessageBox.Show(exceptionObject.ToString());
                };
            // This must run before the next two lines, which read the directory settings it fills
            // in when they are empty.
            InitializeApplicationDirectories();
            Utils.SetupLoggingWithCleaning(settings.dirForLogfiles, TimeSpan.FromMinutes(15));
            WindowTest.configDirMeasurementData = settings.dirForMeasurementData;


            // Registering a class handler covers every TextBox in the application, including those
            // created later.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
            StartupUri = new Uri("WindowMain.xaml", UriKind.Relative);
        }

        private static void TextBox_GotFocus(object sender, RoutedEventArgs e) {
            ((TextBox)sender).SelectAll();
        }

        private static void InitializeApplicationDirectories() {
            // Failures here go to Utils.HandleException, so the constructor still continues.
            try {
                Settings settings = Settings.Default;
                if (string.IsNullOrEmpty(settings.dirForMethods)) {
                    settings.dirForMethods = Path.Combine(Utils.BaseDir, "Methods");
                }
                if(string.IsNullOrEmpty(settings.dirForMeasurementData)) {
                    settings.dirForMeasurementData = Utils.DefaultDirForMeasurementData;
                }
                if (string.IsNullOrEmpty(settings.dirForLogfiles)) {
                    settings.dirForLogfiles = Utils.DefaultDirForLogData;
                }
                if(string.IsNullOrEmpty(settings.dirConfigurationData)) {
                    settings.dirConfigurationData = Path.Combine(Utils.BaseDir, "Configuration");
                }
                Utils.CreateDirectories(settings.dirForMethods, settings.dirForMeasurementData, settings.dirForLogfiles, settings.dirConfigurationData);
                // Setting "DataDirectory" lets connection strings that use |DataDirectory| resolve
                // to the measurement folder.
                AppDomain.CurrentDomain.SetData("DataDirectory", settings.dirForMeasurementData);
                WrapperDynamicMethodData.ConfigDir = settings.dirConfigurationData;
            } catch(Exception exp) {
                Utils.HandleException(exp);
            }
        }
    }
}
