using System;
using System.Windows;

namespace WELRORA.Lib
{
    /// <summary>
    /// One entry of the error list: the text, its kind and where it came from.
    /// </summary>
    [Serializable]
    public class ErrorMsgExtended
    {
        public string ErrorString { get; set; }
        public EnError enError { get; set; }

        /// <summary>
        /// Name of the type that reported the error.
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// Name of the device or unit that reported the error.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Set once the user interface has reacted to the error.
        /// </summary>
        public bool Handled { get; set; }

        /// <summary>
        /// When set, an error with the same ReportOnlyOnceId is added to an error list only once.
        /// </summary>
        public bool ReportOnlyOnce { get; set; }
        public Guid ReportOnlyOnceId { get; set; }

        public override string ToString()
        {
            string text = string.IsNullOrEmpty(Source) ? ErrorString : Source + ": " + ErrorString;
            if (enError != EnError.UnexpectedError)
                text += " (" + enError + ")";
            return text;
        }

        /// <summary>
        /// Shows the error to the user.
        /// </summary>
        public void MessageBoxShow(Window owner)
        {
            string caption = string.IsNullOrEmpty(TypeName) ? "Error" : TypeName;
            MessageBox.Show(owner, ToString(), caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
