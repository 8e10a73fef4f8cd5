using System.Collections.Generic;
using System.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;

namespace Shell
{
    /// <summary>
    /// Asks for the name of a map to share and the accounts to send it to. Result is the chosen
    /// way of sharing, or the cancel value.
    /// </summary>
    public sealed partial class EmailDialog : BaseMetroDialog
    {
        // A dialog closed without a choice counts as cancelled.
        public string Result = StringDecoder.GetString(-694622500);

        /// <summary>
        /// The map name; null when none was entered.
        /// </summary>
        public string EnteredMapName;

        public List<string> ValidEmails = new List<string>();

        public EmailDialog()
        {
            InitializeComponent();
        }

        private void OnShareClick(object sender, RoutedEventArgs e)
        {
            Finish(StringDecoder.GetString(-694622519));
        }

        private void OnPublishClick(object sender, RoutedEventArgs e)
        {
            Finish(StringDecoder.GetString(-694622349));
        }

        private async void OnCancelClick(object sender, RoutedEventArgs e)
        {
            await ((MetroWindow)Application.Current.MainWindow).HideMetroDialogAsync(this);
        }

        private async void Finish(string result)
        {
            string errors = string.Empty;
            List<string> emails = EMailAPI.ValidateEMails(EmailTextBox.Text, ref errors);
            if (!string.IsNullOrEmpty(errors))
            {
                ErrorText.Text = errors;
                return;
            }
            ValidEmails = emails;
            EnteredMapName = string.IsNullOrWhiteSpace(PrimaryTextBox.Text) ? null : PrimaryTextBox.Text.Trim();
            Result = result;
            await ((MetroWindow)Application.Current.MainWindow).HideMetroDialogAsync(this);
        }
    }
}
