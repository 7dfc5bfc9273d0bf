/*
 * Lets the user view and edit one tool's ToolProperties, held in DataContext, and move it between
 * defaults, dump files and a device reached through IToolHolder at a fixed index. Each new
 * DataContext is passed in pieces to the child controls, and the two flag checkboxes are filled
 * from its Flags. The checkbox states go back into Flags only in AdditionalDataExchange, right
 * before a store to the device. MachineParameters, when given, is passed to the children and
 * decides through the user's rights whether the pendulum length can be edited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU;

/// <summary>
/// Interaction logic for UserControlToolProperties.xaml
/// </summary>
public partial class UserControlToolProperties : UserControl
{
    /// <summary>
    /// Shared by every open and save dialog here, so only .bin dump files are offered.
    /// </summary>
    const string fileFilter = "Binary EEProm dump file (*.bin)|*.bin";

    /// <summary>
    /// Holder for every device read and write; when null, the device handlers skip their work or
    /// report that no device is present.
    /// </summary>
    IToolHolder deviceInfoSaver;
    /// <summary>
    /// Passed to every holder call to select which tool slot is read or written.
    /// </summary>
    int index;
    /// <summary>
    /// Owner of the message boxes this control shows.
    /// </summary>
    Window ownerWindow;

    public UserControlToolProperties( IToolHolder deviceInfoSaver, int index, Window ownerWindow, MachineParameters machineParameters )
    {
        // A failure here is only written to the trace and construction goes on.
        try
        {
            InitializeComponent();
        }
        catch ( Exception e )
        {
            Trace.WriteLine( Utils.DescribeException( e ) );
        }

        //we need to hide some things explicitely because the generated ImuToolProperties.cs is fix, even though the tool properties are supplied from outside
        HideUnusedElements();

        this.deviceInfoSaver = deviceInfoSaver;

        // Without a holder, the buttons that store to the device or save the device image are
        // disabled, while the click handlers still check for null on their own.
        if ( deviceInfoSaver == null )
        {
            //HACK for WindowNewLabelData opening this dialog in "handover mode", the store buttons are not needed
            btnDialogToDevice.IsEnabled = false;
            btnDeviceToFile.IsEnabled = false;
        }
        this.index = index;
        this.ownerWindow = ownerWindow;

        // A null MachineParameters leaves the children unset and skips the rights check, so the
        // pendulum length box keeps its XAML state.
        if ( machineParameters != null )
        {
            userControlToolHeader.MachineParameters = machineParameters;
            userControlCalibrationDataForce.MachineParameters = machineParameters;
            userControlPidValuesAccurate.MachineParameters = machineParameters;
            userControlPidValuesFast.MachineParameters = machineParameters;
            EvaluateUserRights( machineParameters.currentRights );
        }

        cmbSensorType.ItemsSource = SensorTypeInfo.ListOfPredefinedSensorTypes;

        // Every later DataContext, whether set here or inherited, is passed on to the child
        // controls through this handler.
        DataContextChanged += UserControlToolProperties_DataContextChanged;

        // Visibility is worked out again once the control is loaded, when the checkbox state is in
        // place.
        Loaded += ( s, e ) =>
        {
            determineVisibility();
        };
    }

    void UserControlToolProperties_DataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
    {
        // A DataContext that is not ToolProperties is ignored, and the children keep their earlier
        // contexts.
        ToolProperties toolProperties = DataContext as ToolProperties;
        if ( toolProperties != null )
        {
            userControlToolHeader.DataContext = toolProperties.toolHeader;

            // The calibration child is updated only when sensor information exists; otherwise its
            // old context is left unchanged.
            if ( toolProperties.sensorInformation != null )
                userControlCalibrationDataForce.DataContext = toolProperties.sensorInformation.calibrationDataImpactForce;

            userControlPidValuesAccurate.DataContext = toolProperties.PidValuesPendleAccurate;
            userControlPidValuesFast.DataContext = toolProperties.PidValuesPendleFast;

            // The flag checkboxes are not bound, so they are set from the bitmask here; for
            // example, Flags holding only HasLight leaves the sensor box unchecked and the light
            // box checked.
            cbFlagsHasSensor.IsChecked = ((toolProperties.Flags & EnToolFlags.HasSensor) == EnToolFlags.HasSensor);
            cbFlagsHasLight.IsChecked = ((toolProperties.Flags & EnToolFlags.HasLight) == EnToolFlags.HasLight);
            determineVisibility();
        }
    }

    void cmbPendulumType_SelectionChanged( object sender, SelectionChangedEventArgs e )
    {
        Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        determineVisibility();
    }

    void cbFlagsHasSensor_Click( object sender, RoutedEventArgs e )
    {
        Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        determineVisibility();
    }

    void btnDialogFromFile_Click( object sender, RoutedEventArgs e )
    {
        Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        try
        {
            // The file is loaded into a new ToolProperties that replaces DataContext, which
            // refreshes the children through DataContextChanged; errors are only traced.
            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = fileFilter
            };
            if ( dlg.ShowDialog() == true )
            {
                DataContext = ToolProperties.LoadFromDumpFile( dlg.FileName );
            }
        }
        catch ( Exception exc )
        {
            Trace.WriteLine( Utils.DescribeException( exc ) );
        }
    }

    void btnDialogFromDefaults_Click( object sender, RoutedEventArgs e )
    {
        Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        // Fresh defaults replace the current object, and any unsaved edits are dropped.
        DataContext = new ToolProperties();
    }

    void btnDeviceFromFile_Click( object sender, RoutedEventArgs e )
    {
        Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        try
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = fileFilter
            };
            // Writes a raw dump file straight into the device at index and does not go through the
            // dialog's values.
            if ( dlg.ShowDialog() == true )
            {
                //this can only be, from the "Machine #x" button in the "Manual control" tab, no firmware flashing etc
                //thus this should always be filled
                byte[] eepromData = Utils.ReadAllBytes( dlg.FileName, ToolProperties.MaxSizeDumpFile );

                if ( deviceInfoSaver != null )
                {
                    // The success message is shown only if the store and verify call returns
                    // without throwing; after that, DataContext is reloaded from the device so the
                    // dialog shows what the device now holds.
                    deviceInfoSaver.StoreVerifyImage( index, eepromData );   //throws ExceptionForUI

                    Utils.MessageBoxShow( ownerWindow, "Ready flashing eeprom, verification OK", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK );

                    //reload the data
                    DataContext = deviceInfoSaver.RetrieveToolProperties( index ) as ToolProperties;
                }
            }
        }
        catch ( FlashEepromMaybeWriteProtectedException exc )
        {
            // A null ErrorMsg shows nothing; otherwise the text gets a hint about write
            // protection.
            ErrorMsgExtended errorMsgExtended = exc.ErrorMsg;
            if ( errorMsgExtended != null )
            {
                Utils.MessageBoxFail( ownerWindow, errorMsgExtended.ErrorString + " (Maybe the eeprom is write protected?)" );
            }
        }
        catch ( FlashEepromException exc )
        {
            ErrorMsgExtended errorMsgExtended = exc.ErrorMsg;
            if ( errorMsgExtended != null )
            {
                Utils.MessageBoxFail( ownerWindow, errorMsgExtended.ErrorString );
            }
        }
        catch ( ExceptionForUI exc )
        {
            // An ExceptionForUI without ErrorMsg is swallowed silently.
            exc.ErrorMsg?.MessageBoxShow( ownerWindow );
        }
        catch ( Exception exc )
        {
            Trace.WriteLine( Utils.DescribeException( exc ) );
        }
    }

    void btnDialogToDevice_Click( object sender, RoutedEventArgs e )
    {
        Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        // This must run first so that Flags matches the checkboxes before the object is stored.
        AdditionalDataExchange();

        if ( deviceInfoSaver != null )
        {
            ToolProperties toolProperties = DataContext as ToolProperties;
            try
            {
                // The current DataContext is stored and verified, and it may be null if
                // DataContext is not ToolProperties.
                deviceInfoSaver.StoreVerifyToolProperties( index, toolProperties );

                Utils.MessageBoxShow( ownerWindow, "Ready flashing eeprom, verification OK", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK );
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch ( FlashEepromMaybeWriteProtectedException exc )
            {
                ErrorMsgExtended errorMsgExtended = exc.ErrorMsg;
                if ( errorMsgExtended != null )
                {
                    Utils.MessageBoxFail( ownerWindow, errorMsgExtended.ErrorString + " (Maybe the eeprom is write protected?)" );
                }
            }
            catch ( ExceptionForUI exc )
            {
                ErrorMsgExtended errorMsgExtended = exc.ErrorMsg;
                errorMsgExtended?.MessageBoxShow( ownerWindow );
            }
            catch ( Exception exc )
            {
                Trace.WriteLine( Utils.DescribeException( exc ) );
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }
        else
        {
            // Reached when no holder was supplied, for example in handover mode.
            string strMessage = "Could not store data into device: no device found to store the data into";
            Utils.MessageBoxShow( ownerWindow, strMessage, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK );
        }
    }

    void btnDeviceToFile_Click( object sender, RoutedEventArgs e )
    {
        Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        try
        {
            SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = fileFilter
            };
            // Suggests a name from the serial number; serial 123 gives "P_123".
            if ( DataContext is ToolProperties toolProperties && toolProperties.toolHeader != null )
            {
                dlg.FileName = "P_" + toolProperties.toolHeader.serialnr;
            }
            // The dialog opens even without a holder, but nothing is written then.
            if ( dlg.ShowDialog() == true && deviceInfoSaver != null )
            {
                // The file gets the device's stored image, not the values being edited in the
                // dialog.
                byte[] eepromData = deviceInfoSaver.RetrieveImage( index );

                File.WriteAllBytes( dlg.FileName, eepromData );
            }
        }
        catch ( Exception exc )
        {
            Trace.WriteLine( Utils.DescribeException( exc ) );
        }
    }

    [Obsolete]
    void btnDialogFromDevice_Click( object sender, RoutedEventArgs e )
    {
        Utils.LogFunctionCall( this, MethodBase.GetCurrentMethod().Name );
        try
        {
            if ( deviceInfoSaver != null )
            {
                // A result that is not ToolProperties becomes a null DataContext, which the
                // DataContextChanged handler ignores.
                DataContext = deviceInfoSaver.RetrieveToolProperties( index ) as ToolProperties;
            }
        }
        catch ( Exception exc )
        {
            Trace.WriteLine( Utils.DescribeException( exc ) );
        }
    }

    void determineVisibility()
    {
        // The sensor group is shown only when the box is checked; both unchecked and null collapse
        // it.
        if ( cbFlagsHasSensor.IsChecked == true )
        {
            gbSensor.Visibility = Visibility.Visible;
        }
        else
        {
            gbSensor.Visibility = Visibility.Collapsed;
        }

        if ( DataContext is ToolProperties dc )
        {
            switch ( dc.PendulumType )
            {
                case EnPendulumType.ImpactPendulumInstrumented:
                case EnPendulumType.ImpactPendulumNonInstrumented:
                case EnPendulumType.FatiguePendulumInstrumented:
                case EnPendulumType.FatiguePendulumNonInstrumented:
                case EnPendulumType.PushToolPendulum:
                    break;
                default:
                    break;
            }
        }
    }

    private void AdditionalDataExchange()
    {
        // Each flag bit is set or cleared to match its checkbox, and the other bits are kept; for
        // example, HasSensor|HasLight with the sensor box unchecked becomes HasLight.
        ToolProperties dc = DataContext as ToolProperties;
        if ( dc != null )
        {
            if ( cbFlagsHasSensor.IsChecked == true )
                dc.Flags |= EnToolFlags.HasSensor;
            else
                dc.Flags &= ~EnToolFlags.HasSensor;
            if ( cbFlagsHasLight.IsChecked == true )
                dc.Flags |= EnToolFlags.HasLight;
            else
                dc.Flags &= ~EnToolFlags.HasLight;
        }
    }

    /// <summary>
    /// Only the pendulum length box is governed here: without MayEditCalibrationData it becomes
    /// read-only and disabled, and with it both are undone; null rights change nothing.
    /// </summary>
    private void EvaluateUserRights( UserRights userRights )
    {
        if ( userRights != null )
        {
            var txtboxes = new[] { tbPendulumLength };
            bool readonlyflag = !userRights.MayEditCalibrationData;
            foreach ( TextBox t in txtboxes )
            {
                t.IsReadOnly = readonlyflag;
            }
            //the flexible way is using some kind of "enable-disable" tag in the xaml but they are not in use at moment
            foreach ( UIElement t in txtboxes )
            {
                t.IsEnabled = !readonlyflag;
            }
        }
    }

    /// <summary>
    /// <para/>These dialogs are generated by the xml in NewFlashGui.xml by the program WELRORA_NewGuiCsCreator.exe
    /// <para/>These dialogs are fix but some elements needs to be hidden because they are not applicable. E.g. pendulumlength is relevant for NewFlashGui but not for IMUKalibrierer
    /// </summary>
    private void HideUnusedElements()
    {
        //pidvalues = accurate and fast
        UIElement[] visibilityCollapsedElements = {
            gbPidValuesAccurate,
            gbPidValuesFast
        };
        // The PID groups are always collapsed, even though their child controls still receive data
        // contexts.
        foreach ( UIElement uie in visibilityCollapsedElements )
        {
            uie.Visibility = Visibility.Collapsed;
        }
    }
}  //public partial class UserControlToolProperties : UserControl
