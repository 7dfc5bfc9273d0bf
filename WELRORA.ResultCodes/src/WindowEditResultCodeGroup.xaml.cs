using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using WELRORA.UtilsManaged;
using System.Reflection;
using System.Collections.Generic;

namespace WELRORA.ResultCodes
{
    /// <summary>
    /// Edit window to modify a result code group.
    /// </summary>
    [System.Runtime.InteropServices.ComVisibleAttribute(false)]
    public partial class WindowEditResultCodeGroup : Window
    {
        /// <summary>
        /// Group being edited; codes are added to and removed from its collection directly, so
        /// changes need no separate apply step.
        /// </summary>
        private ResultCodeGroup rcg;
        private ResultCode selectedResultCode;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ownerWindow">Owning window to copy the style from.</param>
        /// <param name="rcg">Result code group that is edited.</param>
        public WindowEditResultCodeGroup(Window ownerWindow, ResultCodeGroup rcg)
        {
            InitializeComponent();

            try
            {
                this.rcg = rcg;

                // copy style from owning window
                Utils.CopyWindowStyle(this, ownerWindow);

                DataContext = rcg;

                lvResultCodes.ItemsSource = rcg.ResultCodes;


                // Selecting the first code raises SelectionChanged, which shows and fills the
                // detail panel.
                if (rcg.ResultCodes != null && rcg.ResultCodes.Count > 0)
                {
                    lvResultCodes.SelectedItem = rcg.ResultCodes[0];
                }
                else
                {
                    spEditDetails.DataContext = null;
                    spEditDetails.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception exc)
            {
                Utils.HandleException(exc);
            }
        }

        /// <summary>
        /// Event handler, adds a new result codes in the list view.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void MenuItemResultCodeAdd_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            try
            {
                if (rcg != null)
                {
                    if (rcg.ResultCodes == null)
                    {
                        // A group loaded without codes has a null collection, so one is created on
                        // the first add and shown in the list.
                        rcg.ResultCodes = new ObservableCollection<ResultCode>();
                        lvResultCodes.ItemsSource = rcg.ResultCodes;
                    }

                    rcg.ResultCodes.Add(new ResultCode());
                }
            }
            catch (Exception exc)
            {
                Utils.HandleException(exc);
            }
        }

        /// <summary>
        /// Event handler, deletes the currently selected result codes in the list view.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void MenuItemResultCodeDelete_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            try
            {
                if (selectedResultCode != null && rcg != null && rcg.ResultCodes != null)
                {
                    int index = rcg.ResultCodes.IndexOf(selectedResultCode);
                    rcg.ResultCodes.Remove(selectedResultCode);
                    // Selection moves to the code above the deleted one; removing the first code
                    // clears the details instead.
                    int newIndex = index - 1;

                    if (newIndex >= 0)
                    {
                        // select the element one above
                        lvResultCodes.SelectedIndex = newIndex;
                    }
                    else
                    {
                        selectedResultCode = null;
                        spEditDetails.DataContext = selectedResultCode;
                    }
                }
            }
            catch (Exception exc)
            {
                Utils.HandleException(exc);
            }
        }

        /// <summary>
        /// Event handler, updates the edit fields with the selected result code.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void lvResultCodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Utils.LogFunctionCall(this, MethodBase.GetCurrentMethod().Name);

            try
            {
                // make fields visible
                spEditDetails.Visibility = Visibility.Visible;

                selectedResultCode = lvResultCodes.SelectedItem as ResultCode;

                if (selectedResultCode != null)
                {
                    // update details view
                    spEditDetails.DataContext = selectedResultCode;

                    UpdateFailcode(selectedResultCode.FailCode);
                }
            }
            catch (Exception exc)
            {
                Utils.HandleException(exc);
            }
        }

        /// <summary>
        /// Rebuilds the flag value from the four checkboxes. UpdateFailcode sets the boxes again,
        /// which can raise this handler once more, but the result it computes stays the same.
        /// </summary>
        private void FailcodeChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                ENFailCodes failCode = 0;

                if (cbFailcodeFailed.IsChecked == true)
                {
                    failCode |= ENFailCodes.Failed;
                }

                if (cbFailcodeDisabled.IsChecked == true)
                {
                    failCode |= ENFailCodes.Disabled;
                }

                if (cbFailcodeReject.IsChecked == true)
                {
                    failCode |= ENFailCodes.Reject;
                }

                if (cbFailcodeRemark.IsChecked == true)
                {
                    failCode |= ENFailCodes.Remark;
                }

                // if nothing is checked, use "none" 
                if (failCode == 0)
                {
                    failCode |= ENFailCodes.None;
                }

                if (selectedResultCode != null)
                {
                    selectedResultCode.FailCode = failCode;
                }

                UpdateFailcode(failCode);
            }
            catch (Exception exc)
            {
                Utils.HandleException(exc);
            }
        }

        /// <summary>
        /// Checking None clears every other flag. Unchecking None is handled by FailcodeChanged,
        /// which puts None back if nothing else is checked.
        /// </summary>
        private void FailcodeNoneChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                ENFailCodes failCode = ENFailCodes.None;

                if (selectedResultCode != null)
                {
                    selectedResultCode.FailCode = failCode;
                }

                UpdateFailcode(failCode);
            }
            catch (Exception exc)
            {
                Utils.HandleException(exc);
            }
        }

        /// <summary>
        /// Sets each checkbox from its own bit, so the boxes always match the given value.
        /// </summary>
        private void UpdateFailcode(ENFailCodes failCode)
        {
            cbFailcodeFailed.IsChecked = ((failCode & ENFailCodes.Failed) == ENFailCodes.Failed);
            cbFailcodeDisabled.IsChecked = ((failCode & ENFailCodes.Disabled) == ENFailCodes.Disabled);
            cbFailcodeReject.IsChecked = ((failCode & ENFailCodes.Reject) == ENFailCodes.Reject);
            cbFailcodeRemark.IsChecked = ((failCode & ENFailCodes.Remark) == ENFailCodes.Remark);
            cbFailcodeNone.IsChecked = ((failCode & ENFailCodes.None) == ENFailCodes.None);
        }
    }
}
