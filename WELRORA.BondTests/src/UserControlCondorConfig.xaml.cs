using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using WELRORA.CommunicationsManaged;
using WELRORA.CondorDevices;
using WELRORA.Interfaces;
using WELRORA.Lib;
using WELRORA.TesterCondor;
using WELRORA.UtilsManaged;

namespace WELRORA.BondTests
{
	/// <summary>
	/// Interaction logic for UserControlCondorConfig.xaml
	/// </summary>
	public partial class UserControlCondorConfig : UserControl
	{
		#region Members

		private Window ownerWindow;
		private TesterCondorWithUI tester;
		private MachineParameters machineParameters;

		#endregion

		#region Public Properties

		public IHumanInputDevice SelectedInputDevice { get; set; }

		#endregion

		#region CTOR

		public UserControlCondorConfig(
			Window ownerWindow,
			TesterCondorWithUI tester,
			MachineParameters machineParameters,
			ICollection<IHumanInputDevice> inputDevices,
			IHumanInputDevice iHidSelected,
			ObservableCollection<IAxis> axes,
			ICollection<CondorControllerBoard> controllerBoardsIncludingGateway,
			ICollection<WelroraUsbDevice> WELRORAUsbDevices)
		{
			InitializeComponent();

			try
			{
				this.machineParameters = machineParameters;
				this.ownerWindow = ownerWindow;
				this.tester = tester;
				this.gbTester.DataContext = tester;
				this.cbInputDevice.ItemsSource = inputDevices;
				this.cbInputDevice.DisplayMemberPath = "Description";
				this.cbInputDevice.SelectedItem = iHidSelected;

				this.listViewMeasurementUnits.Visibility = System.Windows.Visibility.Hidden;
				this.listViewSensors.Visibility = System.Windows.Visibility.Hidden;
				this.listViewPendles.Visibility = System.Windows.Visibility.Hidden;
				this.listViewAxes.ItemsSource = axes;
				this.listViewDevicesCondorBus.ItemsSource = controllerBoardsIncludingGateway;
				this.listViewDevicesUsbBus.ItemsSource = WELRORAUsbDevices;

#if !DEBUG
					this.spDebugOnly.Visibility = System.Windows.Visibility.Hidden;
#endif
			}
			catch (Exception e)
			{
				e.HandleException();
			}
		}

		#endregion

		private void cbInputDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			SelectedInputDevice = cbInputDevice.SelectedItem as IHumanInputDevice;
		}

		#region Measurement Units

		private void MenuItemMeasurementUnit_Click(object sender, RoutedEventArgs e)
		{
		}

		private void DisplayConfigurationOfSelectedMeasurementUnit(ListView lv)
		{
		}

		private void MenuItemMeasurementUnitManualControl_Click(object sender, RoutedEventArgs e)
		{
		}

		#endregion

		#region Pendles

		private void MenuItemPendlesEdit_Click(object sender, RoutedEventArgs e)
		{
		}

		#endregion

		#region Sensors

		private void MenuItemSensorView_Click(object sender, RoutedEventArgs e)
		{
		}

		#endregion

		#region Axes

		private void ListViewAxes_Click(object sender, RoutedEventArgs e)
		{
			Utils.LogFunctionCall(this, MethodInfo.GetCurrentMethod().Name);

			try
			{
				ListView lv = this.listViewAxes;

				if (lv != null)
				{
					IAxis axis = lv.SelectedItem as IAxis;

					if (axis != null)
					{
						try
						{
							Window w = axis.GetWindowEditAxis(ownerWindow);

							if (w != null)
							{
								w.ShowDialog();
							}
						}
						catch (Exception ex)
						{
							ex.HandleException();
						}
					}
				}
			}
			catch (Exception ex)
			{
				ex.HandleException();
			}
		}

		#endregion
	}
}
