using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using WELRORA.UtilsManaged;

namespace WELRORA.BondTests
{
	#region UserControlStatusbar
	/// <summary>
	/// Interaction logic for UserControlStatusbar.xaml
	/// </summary>
	public partial class UserControlStatusbar : UserControl
	{
		#region UserControlStatusbar
		/// <summary>
		/// Initializes a new instance of the <see cref="UserControlStatusbar"/> class.
		/// </summary>
		public UserControlStatusbar()
		{
			InitializeComponent();
		}
		#endregion
	
		#region ReportProgressChange
		/// <summary>
		/// Reports the progress change.
		/// </summary>
		/// <param name="e">The <see cref="ProgressChangedEventArgs"/> instance containing the event data.</param>
		public void ReportProgressChange(ProgressChangedEventArgs e)
		{
			// A non-string UserState leaves the previous message on screen; only the progress bar
			// moves.
			var message = e.UserState as String;
			this.QueueInvoke(() =>
				{
					// The bar's 0 to 100 range matches a percentage; WPF coerces values outside it
					// to the nearest limit.
					progressBar.Value = e.ProgressPercentage;
					if (message != null)
					{
						status.Text = message;
					}
				});
		}
		#endregion
	}
	#endregion

}
