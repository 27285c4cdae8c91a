/*
 * A modal window that asks for a database password. Password reads and writes the password box
 * directly, so a caller can prefill it and read it back.
 */
using System.Windows;
using Dalnetix.WinClientInstaller.Resources;

namespace Dalnetix.WinClientInstaller
{
    /// <summary>
    /// Interaction logic for DbPasswordPrompt.xaml
    /// </summary>
    public partial class DbPasswordPrompt : Window
    {
        public string? Password
        {
            get => PasswordBox.Password;
            set => PasswordBox.Password = value;
        }

        public DbPasswordPrompt(string? message = null)
        {
            InitializeComponent();
            // A null message falls back to the default prompt text.
            TxtPrompt.Text = message ?? Texts.DbPasswordPrompt;
        }

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
