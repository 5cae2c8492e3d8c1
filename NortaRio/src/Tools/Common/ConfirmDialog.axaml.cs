using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Threading.Tasks;

namespace NortaRio.Tools.Common
{
    //A tiny styled modal prompt that matches the tools' dark look, standing in for the native OS dialog wherever we need a yes/no question, in place of the plain OS message box
    public partial class ConfirmDialog : Window
    {
        public ConfirmDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resolves true only via the confirm button or Enter. Cancel, Escape or closing the window
        /// any other way gives default(bool), which is false.
        /// </summary>
        public static Task<bool> AskAsync(Window owner, string title, string message, string confirmText = "OK", string cancelText = "Cancel")
        {
            ConfirmDialog d = new ConfirmDialog { Title = title };
            d.TitleText.Text = title;
            d.MessageText.Text = message;
            d.ConfirmButton.Content = confirmText;
            d.CancelButton.Content = cancelText;
            return d.ShowDialog<bool>(owner);
        }

        //an info dialog with a single OK button and no Cancel
        public static Task TellAsync(Window owner, string title, string message)
        {
            ConfirmDialog d = new ConfirmDialog { Title = title };
            d.TitleText.Text = title;
            d.MessageText.Text = message;
            d.ConfirmButton.Content = "OK";
            // The Cancel button is hidden, but Escape still closes the dialog. Callers get no
            // result because the bool is discarded.
            d.CancelButton.IsVisible = false;
            return d.ShowDialog<bool>(owner);
        }

        private void Confirm_Click(object sender, RoutedEventArgs e) => Close(true);

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close(false);

        //drag it from anywhere on the dialog
        private void Background_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only the left button starts a window move, since the dialog has no chrome to drag.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter and Escape close the dialog before base handling runs. Other keys pass through
            // unchanged.
            if (e.Key == Key.Enter) { Close(true); e.Handled = true; }
            else if (e.Key == Key.Escape) { Close(false); e.Handled = true; }
            base.OnKeyDown(e);
        }
    }
}
