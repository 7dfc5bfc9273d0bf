/*
 * Hosts a UserControlToolProperties inside a window and passes itself as the owner of that
 * control's message boxes.
 */
using System.Windows;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU;

/// <summary>
/// Interaction logic for WindowEditToolProperties.xaml
/// </summary>
public partial class WindowEditToolProperties : Window
{
    public WindowEditToolProperties( IToolHolder deviceInfoSaver, int index, Window ownerWindow, MachineParameters machineParameters )
    {
        InitializeComponent();
        Utils.CopyWindowStyle( this, ownerWindow );

        LocationChanged += ( s, e ) =>
        {
            // Keeps the window's top edge from being moved above zero.
            if ( Top < 0 )
                Top = 0;
        };

        placeHolderUserControlToolProperties.Children.Add( new UserControlToolProperties( deviceInfoSaver, index, this, machineParameters ) );
    }
}  //public partial class WindowEditToolProperties : Window
