using System.Windows;
using System.Windows.Controls;

namespace WELRORA.BondTests
{
	#region UserControlTesterStatus
	/// <summary>
	/// Interaction logic for UserControlTesterStatus.xaml
	/// </summary>
	public partial class UserControlTesterStatus : UserControl
	{
		#region UserControlTesterStatus
		/// <summary>
		/// Initializes a new instance of the <see cref="UserControlTesterStatus"/> class.
		/// </summary>
		public UserControlTesterStatus()
		{
			// Docked left in the status bar; its layout is an empty Grid, so it shows nothing.
			InitializeComponent();
		}
		#endregion
		
	}
	#endregion
}
