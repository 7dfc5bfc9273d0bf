using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace WELRORA.Wpf.SplitButton
{
    /// <summary>
    /// A button with an arrow at its right: its body raises Click, its arrow opens the
    /// ContextMenu below the button.
    /// </summary>
    public partial class SplitButton : System.Windows.Controls.Button
    {
        public SplitButton()
        {
            InitializeComponent();
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            UIElement arrow = GetTemplateChild("PART_Arrow") as UIElement;
            if (arrow != null && arrow.IsMouseOver)
            {
                // The arrow never raises Click.
                e.Handled = true;
                if (ContextMenu != null)
                {
                    ContextMenu.PlacementTarget = this;
                    ContextMenu.Placement = PlacementMode.Bottom;
                    ContextMenu.IsOpen = true;
                }
                return;
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }
    }
}
