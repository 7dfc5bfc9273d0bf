/*
 * Lets the user edit a set of impact post-measurement parameters: the parameters object is the
 * DataContext the XAML binds to. Each edit, the recalculate button and an accepted filter change
 * report to the parametersChanged callback, so its owner can evaluate again. The filter is edited
 * in a modal dialog that shows the current filter and the suitable filters.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using WELRORA.Dsp;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
  /// <summary>
  /// Interaction logic for UserControlImuPostMeasurementOptimizationParameters2.xaml
  /// </summary>
  public partial class UserControlImuPostMeasurementOptimizationParameters2 : UserControl
  {
    private ImuPostMeasurementOptimizationParametersBase postMeasurementOptimizationParameters;
    /// <summary>
    /// May be null; then changes are not reported to anyone.
    /// </summary>
    private IOptimizationParametersForceChanged parametersChanged;

    public UserControlImuPostMeasurementOptimizationParameters2(ImuPostMeasurementOptimizationParametersBase postMeasurementOptimizationParameters, IOptimizationParametersForceChanged parametersChanged)
    {
      InitializeComponent();

      this.postMeasurementOptimizationParameters = postMeasurementOptimizationParameters;
      this.parametersChanged = parametersChanged;
      this.DataContext = postMeasurementOptimizationParameters;
    }

    private void btnReCalculateDerivedResults_Click(object sender, RoutedEventArgs e)
    {
      Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
      if (null != this.parametersChanged)
        this.parametersChanged.Changed();
    }

    private void btnEditFilterParameters_Click(object sender, RoutedEventArgs e)
    {
      Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);
      try
      {
        // Reads the parameters from DataContext rather than from the field, so a DataContext set
        // later is the one edited.
        ImuPostMeasurementOptimizationParametersBase imuParameters = this.DataContext as ImuPostMeasurementOptimizationParametersBase;
        if (null != imuParameters)
        {
          IDigitalFilter oldFilter = imuParameters.FilterForcePosition;
          // Without a current filter the dialog is not opened and nothing happens.
          if (null != oldFilter)
          {
            Window parentWindow = Utils.GetParentWindow(this);
            WindowChangeDigitalFilter windowChangeFilter = new WindowChangeDigitalFilter(parentWindow, oldFilter, ImuPostMeasurementOptimizationParametersBase.GetSuitableFilters());
            windowChangeFilter.Title = "Filter for force graphs";
            var res = windowChangeFilter.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true, meaning accepted,
            // replaces the filter.
            if (res == true && res.HasValue)
            {
              // A result that is not a BaseDigitalFilter leaves the filter null.
              imuParameters.FilterForcePosition = windowChangeFilter.Filter as BaseDigitalFilter;
              Trace.WriteLine("Filter now " + imuParameters.FilterForcePosition);
              if (null != this.parametersChanged)
                this.parametersChanged.Changed();
            }
            else
            {
              Trace.WriteLine("No change");
            }
          }
        }
      }
      catch (ExceptionForUI ex)
      {
        // Errors meant for the user are shown in a message box; any other exception is only
        // traced.
        Utils.MessageBoxShow(Window.GetWindow(this), ex.ErrorMsg.ErrorString, 
          MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
      }
      catch (Exception ex)
      {
        Trace.WriteLine(Utils.DescribeException(ex));
      }
    }

    private void eventHandlerParamsChanged(object sender, RoutedEventArgs e)
    {
      if (null != this.parametersChanged)
        this.parametersChanged.Changed();
    }
  }
}
