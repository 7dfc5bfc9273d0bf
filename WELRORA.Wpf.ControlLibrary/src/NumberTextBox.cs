using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// A text box that takes only the characters of a number written with the invariant culture
    /// (digits, '.', sign, exponent); other keystrokes and pastes are rejected.
    /// </summary>
    public class NumberTextBox : TextBox
    {
        const string AllowedCharacters = "0123456789.-+eE";

        public NumberTextBox()
        {
            DataObject.AddPastingHandler(this, OnPasting);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (!IsNumberText(e.Text))
                e.Handled = true;
            base.OnPreviewTextInput(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Space does not arrive as text input.
            if (e.Key == Key.Space)
                e.Handled = true;
            base.OnPreviewKeyDown(e);
        }

        void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            string text = e.DataObject.GetDataPresent(DataFormats.UnicodeText)
                ? e.DataObject.GetData(DataFormats.UnicodeText) as string
                : null;
            if (text == null || !IsNumberText(text))
                e.CancelCommand();
        }

        static bool IsNumberText(string text)
        {
            return text.All(c => AllowedCharacters.IndexOf(c) >= 0);
        }
    }
}
