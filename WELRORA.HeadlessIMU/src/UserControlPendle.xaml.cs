/*
 * Shows a pendulum drawing whose rotation follows the Angle property.
 */
using System.Windows;
using System.Windows.Controls;

namespace WELRORA.HeadlessIMU
{
  /// <summary>
  /// Interaction logic for UserControlPendle.xaml
  /// </summary>
  public partial class UserControlPendle : System.Windows.Controls.UserControl
  {
    public UserControlPendle()
    {
      InitializeComponent();
    }

    public double Angle
    {
      get
      {
        // Angle is forwarded straight to transformPendle from the XAML, so setting it moves the
        // drawing without any binding.
        return transformPendle.Angle;
      }
      set
      {
        transformPendle.Angle = value;
      }
    }
  }
}
