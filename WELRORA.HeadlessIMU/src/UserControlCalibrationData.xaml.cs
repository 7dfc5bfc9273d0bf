/*
 * Hosts the calibration data text boxes and locks or unlocks them according to the current user's
 * rights whenever machine parameters are assigned.
 */
using System.Windows;
using System.Windows.Controls;

using WELRORA.Lib;

namespace WELRORA.HeadlessIMU
{
  /// <summary>
  /// Interaction logic for UserControlCalibrationData.xaml
  /// </summary>
  public partial class UserControlCalibrationData : UserControl
  {
    public UserControlCalibrationData()
    {
      InitializeComponent();
    }

    MachineParameters _machineParameters = null;
    public MachineParameters MachineParameters
    {
      get
      {
        return _machineParameters;
      }
      set
      {
        _machineParameters = value;
        // Rights are read only at assignment, so a later change to currentRights shows up only
        // after this property is set again.
        if (_machineParameters != null)
        {
          EvaluateUserRights(_machineParameters.currentRights);
        }
      }
    }

    void EvaluateUserRights(UserRights userRights)
    {
      // Null rights leave every box in its current state.
      if (userRights != null)
      {
        TextBox[] textBoxes = new TextBox[]
        {
          tbCalibrationTime,
          tbMaxTimeBetweenCalibrations,
          tbCalibrationDueDate,
          tbPerson,
          tbNominalValue,
          tbMaximalValue,
          tbRangeValue,
          tbAccuracy,
          tbWaitTime,

          tbFactor0,
          tbFactor1,
          tbFactor2,
          tbFactor3
        };
        // Boxes are both made read-only and disabled, so a user without the right sees them greyed
        // out and cannot focus them.
        bool isReadOnly = !userRights.MayEditCalibrationData;
        foreach (TextBox tb in textBoxes)
        {
          tb.IsReadOnly = isReadOnly;
        }
        foreach (UIElement element in textBoxes)
        {
          element.IsEnabled = !isReadOnly;
        }
      }
    }
  }
}
