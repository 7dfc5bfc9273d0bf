/*
 * Window that lists the measurement methods stored as XML files in the machine's method directory.
 * The constructor reads every *.xml file through the tester's method factory, keeps the ones that
 * load, and binds that collection to the list view. Edit opens the first selected method in its
 * own window, and delete removes each selected file from disk and its entry from the collection,
 * which updates the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Reflection;

using WELRORA.Lib;
using Utils = WELRORA.UtilsManaged.Utils;


namespace WELRORA.BondTests
{
    /// <summary>
    /// Interaction logic for WindowMaintainMethods.xaml
    /// </summary>
    public partial class WindowMaintainMethods : Window
    {
        private MachineParameters machineParameters;
        private ObservableCollection<BaseMethod> methods;

        public string DirectoryName { get; set; }

        public WindowMaintainMethods(Window ownerWindow, MachineParameters machineParameters)
        {
            InitializeComponent();
            try
            {
                Utils.CopyWindowStyle(this, ownerWindow);
                this.machineParameters = machineParameters;
                // The directory is read from machineParameters once, here; a later change to
                // dirForMethods does not reload the list.
                this.DirectoryName = machineParameters.dirForMethods;
                // If the directory cannot be read, the exception is caught below and the list view
                // is left without an items source.
                this.methods = GetMeasurementMethods(this.DirectoryName);
                this.listViewMeasurementMethods.ItemsSource = this.methods;
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }
        }

        private static ObservableCollection<BaseMethod> GetMeasurementMethods(string directory)
        {
            string[] files = Directory.GetFiles(directory, "*.xml");
            if (files != null)
            {
                ObservableCollection<BaseMethod> methods = new ObservableCollection<BaseMethod>();

                foreach (string file in files)
                {
                    // Files for which the factory returns null are skipped without notice.
                    BaseMethod m = TesterCondor.Factories.XmlReadMethod(file);
                    if (m != null)
                    {
                        // PathName records the source file, which the delete handler later uses to
                        // remove it from disk.
                        m.PathName = file;
                        methods.Add(m);
                    }
                }

                return methods;
            }

            return null;
        }


        private void MenuItemMeasurementMethodEdit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            try
            {
                IList selected = this.listViewMeasurementMethods.SelectedItems;
                if (selected.Count > 0)
                {
                    BaseMethod bm = selected[0] as BaseMethod;

                    // Only the first selected method is opened, in a modal window that the method
                    // builds itself; the list is not read again after that window closes.
                    Window w = bm.GetWindowMethod(this, this.DirectoryName, this.machineParameters);
                    w.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }
        }

        private void MenuItemMeasurementMethodDelete_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            try
            {
                IList selected = this.listViewMeasurementMethods.SelectedItems;
                // The loop ends because removing bm from methods, the list's items source, also
                // drops it from SelectedItems, so the selection shrinks by one on each pass.
                while (selected.Count > 0)
                {
                    BaseMethod bm = selected[0] as BaseMethod;
                    Trace.WriteLine("Delete" + bm.PathName);
                    try
                    {
                        // A failed file delete is reported, but the entry is still removed from
                        // the list below.
                        File.Delete(bm.PathName);
                    }
                    catch (Exception ex)
                    {
                        Utils.HandleException(ex);
                    }
                    this.methods.Remove(bm);
                }
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }
        }


    }
}
