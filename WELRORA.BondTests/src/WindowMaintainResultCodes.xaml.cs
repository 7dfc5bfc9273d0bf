using System;
using System.Windows;
using WELRORA.Lib;
using WELRORA.ResultCodes;
using WELRORA.UtilsManaged;

namespace WELRORA.BondTests
{
    /// <summary>
    /// Lists the result code groups; Edit opens the group's editor, which edits it in place, and
    /// the group is written back to the result code folder when the editor closes.
    /// </summary>
    public partial class WindowMaintainResultCodes : Window
    {
        private readonly MachineParameters machineParameters;

        public WindowMaintainResultCodes(Window owner, MachineParameters machineParameters)
        {
            InitializeComponent();
            Utils.CopyWindowStyle(this, owner);
            this.machineParameters = machineParameters;
            listViewResultCodeGroups.ItemsSource = machineParameters.ResultCodeGroups;
        }

        private void MenuItemResultCodeGroupEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ResultCodeGroup rcg = listViewResultCodeGroups.SelectedItem as ResultCodeGroup;
                if (rcg != null)
                {
                    new WindowEditResultCodeGroup(this, rcg).ShowDialog();
                    rcg.Write(machineParameters.dirResultCodes);
                }
            }
            catch (Exception ex)
            {
                Utils.HandleException(ex);
            }
        }
    }
}
