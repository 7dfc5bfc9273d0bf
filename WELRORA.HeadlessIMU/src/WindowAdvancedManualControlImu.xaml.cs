/*
 * Sends a manual command to a HeadlessIMU through PassThru: one command byte followed by up to
 * eight parameter bytes, taken from text boxes. The first four bytes of the reply are shown as
 * hex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU;

/// <summary>
/// Interaction logic for WindowAdvancedManualControlImu.xaml
/// same as WindowAdvancedManualControl() but the device object is HeadlessIMU, used by IMUKalibrierer
/// </summary>
public partial class WindowAdvancedManualControlImu : Window
{
    HeadlessIMU imu;


    public WindowAdvancedManualControlImu( Window ownerWindow, HeadlessIMU imu )
    {
        InitializeComponent();
        Utils.CopyWindowStyle( this, ownerWindow );
        this.imu = imu;
    }

    void btnSend_Click( object sender, RoutedEventArgs e )
    {
        Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        if ( imu == null )
            return;

        // Old answers are cleared first so that a failed or short reply leaves no stale values.
        TextBox[] answerBoxes = { manualCmdAnsw1, manualCmdAnsw2, manualCmdAnsw3, manualCmdAnsw4 };
        foreach ( TextBox answerBox in answerBoxes )
        {
            answerBox.Clear();
        }

        var inputBuffer = new List<byte>();

        // If the command box does not parse to a byte, nothing is sent.
        if ( Utils.TryParseHexOrNumber( manualCommand.Text, out byte val ) )
        {
            inputBuffer.Add( val );
            TextBox[] parameterBoxes = { manualCmdPar1, manualCmdPar2, manualCmdPar3, manualCmdPar4, manualCmdPar5, manualCmdPar6, manualCmdPar7, manualCmdPar8 };
            // Parameters are read in order and stop at the first box that does not parse, so any
            // box after an empty one is ignored.
            foreach ( TextBox parameterBox in parameterBoxes )
            {
                if ( !Utils.TryParseHexOrNumber( parameterBox.Text, out byte parameter ) )
                    break;
                inputBuffer.Add( parameter );
            }

            if ( imu != null )
            {
                try
                {
                    byte[] response = imu.PassThru( inputBuffer.ToArray() );
                    if ( response != null )
                    {
                        // At most four bytes are shown, each as two uppercase hex digits (10
                        // becomes "0A"); any further bytes are dropped.
                        for ( int i = 0; i < answerBoxes.Length && i < response.Length; i++ )
                        {
                            answerBoxes[i].Text = response[i].ToString( "X2" );
                        }
                    }
                }
                catch ( Exception exc )
                {
                    // Send errors are only traced, and the answer boxes stay empty.
                    Trace.WriteLine( Utils.DescribeException( exc ) );
                }
            }
        }
    }
}
