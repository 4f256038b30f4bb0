/*
 * Asks for one line of text in a modal window: Enter or OK closes it with DialogResult true, and
 * Escape or Cancel with false. Callers read InputText afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace EmojiTyping.UI.Windows
{
    public partial class CuteInputDialog : Window
    {
        public string InputText => InputTextBox.Text;

        public CuteInputDialog(Window? owner, string title, string message, string defaultValue = "")
        {
            InitializeComponent();
            Owner = owner;
            // Title and message go to the window through an anonymous DataContext object, not
            // through named controls.
            DataContext = new { Title = title, Message = message };
            InputTextBox.Text = defaultValue;

            // Focus and select-all wait for Loaded, when the text box can take keyboard focus, so
            // typing replaces the default value at once.
            Loaded += (s, e) =>
            {
                InputTextBox.Focus();
                InputTextBox.SelectAll();
            };

            // Setting DialogResult in these handlers requires the dialog to have been shown with
            // ShowDialog.
            InputTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    DialogResult = true;
                    Close();
                }
                else if (e.Key == System.Windows.Input.Key.Escape)
                {
                    DialogResult = false;
                    Close();
                }
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
