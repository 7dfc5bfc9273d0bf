/*
 * Shows one group box per axis, each holding the control that axis supplies, and binds the view to
 * the shared tester. The joystick checkbox and two radio buttons pass their state to that tester,
 * setting manual axis control and choosing between BindTAxis and BindPAxis.
 */
using System.Windows;
using System.Windows.Controls;
using WELRORA.Lib;
using WELRORA.TesterCondor;
using WELRORA.UtilsManaged;

namespace WELRORA.BondTests
{
	/// <summary>
	/// Interaction logic for UserControlMultipleAxes.xaml
	/// </summary>
	public partial class UserControlMultipleAxes : UserControl
	{
		private TesterCondorWithUI tester;

		public UserControlMultipleAxes(TesterCondorWithUI tester)
		{
			InitializeComponent();

			this.tester = tester;
			this.DataContext = tester;
		}

		/// <summary>
		/// Appends, so a repeated call adds a second box for the same axis.
		/// </summary>
		public void AddUserControlAxis(IAxis axis)
		{
			GroupBox groupBoxUserControlAxis = new GroupBox();
			groupBoxUserControlAxis.Header = axis.Name;
			groupBoxUserControlAxis.Content = axis.GetUserControlAxis();

			this.placeHolderUserControlsAxes.Children.Add(groupBoxUserControlAxis);
		}

		private void cbEnableJoysticks_Click(object sender, RoutedEventArgs e)
		{
			CheckBox cb = sender as CheckBox;

			if (cb != null)
			{
				// IsChecked is nullable, so an indeterminate state disables manual control.
				if (cb.IsChecked == true)
				{
					this.tester.ControlAxesManually(this.GetParentWindow(), true);
				}
				else
				{
					this.tester.ControlAxesManually(this.GetParentWindow(), false);
				}
			}
		}

		private void rbControlTAxis_Click(object sender, RoutedEventArgs e)
		{
			// Both flags are set together so only one stays true.
			tester.BindPAxis = false;
			tester.BindTAxis = true;
		}

		private void rbControlPAxis_Click(object sender, RoutedEventArgs e)
		{
			tester.BindPAxis = true;
			tester.BindTAxis = false;
		}
	}
}
