using System;
using System.ComponentModel;
using System.Windows;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.BondTests
{
    /// <summary>
    /// A window for the elements the caller adds, with a status bar showing the tester's progress.
    /// </summary>
    public partial class GenericWindow : Window
    {
        private readonly ITester tester;

        public GenericWindow(Window owner, ITester tester)
        {
            InitializeComponent();
            Utils.CopyWindowStyle(this, owner);
            this.tester = tester;
            tester.ProgressChanged += tester_ProgressChanged;
            Closed += (s, e) => tester.ProgressChanged -= tester_ProgressChanged;
        }

        public void AddUIElement(UIElement element)
        {
            placeHolder.Children.Add(element);
        }

        private void tester_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            statusBar.ReportProgressChange(e);
        }
    }
}
