/*
 * A WPF user control that acts as a keyboard-driven input device, turning key presses into the
 * same joystick and button events a game controller would raise. The arrow keys and
 * PageUp/PageDown step three indices through a shared, sorted table of speeds; each step updates
 * the matching text blocks, raises PropertyChanged and fires a joystick event with the new speeds.
 * The letter keys A to D light the on-screen buttons, and some of them also raise ButtonPressed.
 * The speed table is built the first time PreviewKeyDown runs, and building it resets all three
 * indices to the table's zero entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WELRORA.Interfaces;
using WELRORA.UtilsManaged;

namespace WELRORA.BondTests
{
	#region UserControlKeyboard
	/// <summary>
	/// Interaction logic for UserControlKeyboard.xaml
	/// </summary>
	public partial class UserControlKeyboard : System.Windows.Controls.UserControl, INotifyPropertyChanged, IHumanInputDevice
	{
		#region GetValues
		/// <summary>
		/// Always reports zero on every axis, so keyboard movement reaches listeners only through
		/// the joystick events.
		/// </summary>
		public void GetValues(out double j0right, out double j0up, out double j1right, out double j1up)
		{
			j0right = j0up = j1right = j1up = 0.0;
		}
		#endregion

		#region UserControlKeyboard
		/// <summary>
		/// Initializes a new instance of the <see cref="UserControlKeyboard"/> class.
		/// </summary>
		public UserControlKeyboard()
		{
			this.InitializeComponent();
		}
		#endregion

		#region CalculateSpeedValues

		/// <summary>
		/// Gets the speed values.
		/// </summary>
		/// <returns></returns>
		private double[] GetKeyboardSpeedValues()
		{
			// Builds a sorted, symmetric table from eight magnitudes: their negatives from largest
			// to smallest, then 0.0, then the magnitudes. That gives 17 entries, where index 0 is
			// -1.0, index 8 is 0.0 and index 16 is 1.0.
			var speeds = new double[] { 1.0 / 256, 1.0 / 100, 1.0 / 50, 1.0 / 20, 0.1, 0.2, 0.5, 1.0, };
			var values = new List<double> ();
			// Walking the magnitudes backwards makes the negatives run from -1.0 up to -1/256, so
			// the whole table ascends and raising an index always raises the speed.
			for (int i = 0; i < speeds.Length; ++i)
			{
				values.Add(-speeds[speeds.Length - 1 - i]);
			}
			values.Add(0.0);
			for (int i = 0; i < speeds.Length; ++i)
			{
				values.Add(speeds[i]);
			}
			// 17 / 2 = 8, the position of 0.0, so every axis starts at rest; calling this again
			// would also reset any speeds already chosen.
			xSpeedIndex = values.Count / 2;
			ySpeedIndex = xSpeedIndex;
			zSpeedIndex = xSpeedIndex;
			return values.ToArray();
		}
		#endregion

		#region Properties

		#region xSpeedValue
		/// <summary>
		/// Reads the entry at the current index of the table that the first PreviewKeyDown builds.
		/// </summary>
		public double xSpeedValue
		{
			get
			{
				return speedValues[xSpeedIndex];
			}
		}
		#endregion

		#region ySpeedValue
		public double ySpeedValue
		{
			get
			{
				return speedValues[ySpeedIndex];
			}
		}
		#endregion

		#region zSpeedValue

		/// <summary>
		/// Gets the z-axis speed value.
		/// </summary>
		public double zSpeedValue
		{
			get
			{
				return speedValues[zSpeedIndex];
			}
		}
		#endregion

		#endregion

		#region PropertyChanged

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion

		#region Description
		public string Description
		{
			get
			{
				return "Keyboard";
			}
		}
		#endregion

		#region UpdateState
		public void UpdateState()
		{
		}
		#endregion

		#region JoystickLeftChanged
		public event EventHandler<JoystickChangedEventArgs> JoystickLeftChanged;
		public event EventHandler<JoystickChangedEventArgs> JoystickRightChanged;

		/// <summary>
		/// Copying the delegate to a local before the null check keeps a handler removed on another
		/// thread from causing a null invocation.
		/// </summary>
		protected virtual void OnJoystickLeftChanged(JoystickChangedEventArgs e)
		{
			EventHandler<JoystickChangedEventArgs> temp = JoystickLeftChanged;
			if (temp != null)
			{
				temp(this, e);
			}
		}

		protected virtual void OnJoystickRightChanged(JoystickChangedEventArgs e)
		{
			EventHandler<JoystickChangedEventArgs> temp = JoystickRightChanged;
			if (temp != null)
			{
				temp(this, e);
			}
		}
		#endregion

		#region ButtonPressed
		public event EventHandler<ButtonPressedEventArgs> ButtonPressed;

		protected virtual void OnButtonPressed(ButtonPressedEventArgs e)
		{
			var temp = ButtonPressed;
			if (temp != null)
			{
				temp(this, e);
			}
		}
		#endregion

		#region Vibrate
		public void Vibrate()
		{

		}
		#endregion

		#region UserControl_KeyDown
		/// <summary>
		/// Handles the KeyDown event of the UserControl control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
		private void UserControl_KeyDown(object sender, KeyEventArgs e)
		{
			// The flag only decides whether the key is traced, because the event is marked handled
			// for every key below.
			bool handled = true;

			switch (e.Key)
			{
				// Only A raises ButtonPressed on press; B, C and D just light their on-screen
				// buttons.
				case Key.A:
					buttonA.IsOn = true;
					OnButtonPressed(new ButtonPressedEventArgs(JoystickButtons.ButtonA));
					break;
				case Key.B:
					buttonB.IsOn = true;
					break;
				case Key.C:
					buttonC.IsOn = true;
					break;
				case Key.D:
					buttonD.IsOn = true;
					break;
				default:
					handled = false;
					break;
			}
			e.Handled = true;

			if (handled)
				Trace.WriteLine(String.Format("{0} {1}", Utils.Timestamp, e.Key.ToString()));
			}
		#endregion

		#region UserControl_KeyUp
		/// <summary>
		/// Handles the KeyUp event of the UserControl control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
		private void UserControl_KeyUp(object sender, KeyEventArgs e)
		{
			// Releasing A or B raises ButtonPressed with 0, while releasing C or D raises nothing;
			// every key is marked handled.
			switch (e.Key)
			{
				case Key.A:
					buttonA.IsOn = false;
					OnButtonPressed(new ButtonPressedEventArgs(0));
					break;
				case Key.B:
					buttonB.IsOn = false;
					OnButtonPressed(new ButtonPressedEventArgs(0));
					break;
				case Key.C:
					buttonC.IsOn = false;
					break;
				case Key.D:
					buttonD.IsOn = false;
					break;
			}
			e.Handled = true;
		}
		#endregion

		#region OnPropertyChanged
		private void OnPropertyChanged(string name)
		{
			var temp = PropertyChanged;
			if (temp != null)
			{
				temp(this, new PropertyChangedEventArgs(name));
			}
		}
		#endregion

		#region UserControl_PreviewKeyDown
		/// <summary>
		/// Handles the PreviewKeyDown event of the UserControl control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
		private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			bool handled = true;
			// The table is filled lazily here, and that also moves all three indices to the centre
			// entry.
			if (speedValues == null)
			{
				speedValues = GetKeyboardSpeedValues();
			}

			switch (e.Key)
			{
				case Key.Left:
					// At either end of the table the handler returns early, so the key is neither
					// marked handled nor traced and goes on to KeyDown.
					if (xSpeedIndex == 0) return;
					xSpeedIndex--;
					tbX.Text = xSpeedIndex.ToString();
					tbXNormalised.Text = speedValues[xSpeedIndex].ToString(CultureInfo.InvariantCulture);
					OnPropertyChanged("xSpeedValue");
					// The x and y keys both raise the left-joystick event with the current x and y
					// pair, so listeners always get both axes together.
					OnJoystickLeftChanged(new JoystickChangedEventArgs(xSpeedValue, ySpeedValue));
					break;
				case Key.Right:
					if (xSpeedIndex >= speedValues.Length - 1) return;
					xSpeedIndex++;
					tbX.Text = xSpeedIndex.ToString();
					tbXNormalised.Text = speedValues[xSpeedIndex].ToString(CultureInfo.InvariantCulture);
					OnPropertyChanged("xSpeedValue");
					OnJoystickLeftChanged(new JoystickChangedEventArgs(xSpeedValue, ySpeedValue));
					break;
				case Key.Up:
					if (ySpeedIndex >= speedValues.Length - 1) return;
					ySpeedIndex++;
					tbY.Text = ySpeedIndex.ToString();
					tbYNormalised.Text = speedValues[ySpeedIndex].ToString(CultureInfo.InvariantCulture);
					OnPropertyChanged("ySpeedValue");
					OnJoystickLeftChanged(new JoystickChangedEventArgs(xSpeedValue, ySpeedValue));
					break;
				case Key.Down:
					if (ySpeedIndex == 0) return;
					ySpeedIndex--;
					tbY.Text = ySpeedIndex.ToString();
					tbYNormalised.Text = speedValues[ySpeedIndex].ToString(CultureInfo.InvariantCulture);
					OnPropertyChanged("ySpeedValue");
					OnJoystickLeftChanged(new JoystickChangedEventArgs(xSpeedValue, ySpeedValue));
					break;
				// PageUp lowers z toward -1.0 and PageDown raises it toward 1.0; z goes out on the
				// right-joystick event with its second component fixed at 0.0.
				case Key.PageUp:
					if  (zSpeedIndex == 0) return;
					zSpeedIndex--;
					tbZ.Text = zSpeedIndex.ToString();
					tbZNormalised.Text = speedValues[zSpeedIndex].ToString(CultureInfo.InvariantCulture);
					OnPropertyChanged("zSpeedValue");
					OnJoystickRightChanged(new JoystickChangedEventArgs(zSpeedValue, 0.0));
					break;
				case Key.PageDown:
					if (zSpeedIndex >= speedValues.Length - 1) return;
					zSpeedIndex++;
					tbZ.Text = zSpeedIndex.ToString();
					tbZNormalised.Text = speedValues[zSpeedIndex].ToString(CultureInfo.InvariantCulture);
					OnPropertyChanged("zSpeedValue");
					OnJoystickRightChanged(new JoystickChangedEventArgs(zSpeedValue, 0.0));
					break;
				default:
					handled = false;
					break;
			}

			// Only the movement keys are marked handled here; any other key bubbles on to KeyDown,
			// where the letter keys are dealt with.
			if (handled)
			{
				e.Handled = true;
				Trace.WriteLine(String.Format("{0} {1}", Utils.Timestamp, e.Key.ToString()));
			}
		}
		#endregion

		#region Variables
		/// <summary>
		/// Stays null until the first PreviewKeyDown; the three indices point into it and the
		/// handlers keep each within 0 to Length - 1.
		/// </summary>
		double[] speedValues;
		int xSpeedIndex;
		int ySpeedIndex;
		int zSpeedIndex;
		#endregion
	}
	#endregion

}
