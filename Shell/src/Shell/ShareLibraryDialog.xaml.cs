/*
 * A WPF dialog lets the user review and edit the email contacts a library is shared with, then
 * reports the chosen action to its caller through public fields. When the window first renders, it
 * decrypts the stored account credentials, checks for a session, and fills the view model's
 * shared-contacts text from MainWindow2.GetSharedContactsAsync. Input stays disabled until that
 * load succeeds. The OK, Save and Unshare buttons each set ResultStatus and DialogResult and close
 * the window; OK and Save first run ValidateContactsAsync, which rebuilds ContactEmails from that
 * text. A converter maps a Boolean to the opposite visibility.
 */
using System;
using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Allanex.Client.LibTools;
using Allanex.Client.Properties;
using System.Windows;
using System.Windows.Data;
using MahApps.Metro.Controls.Dialogs;
using System.Security;
using Allanex.Client;

namespace Shell
{
    public sealed partial class ShareLibraryDialog : MetroWindow, IDisposable
    {
        /// <summary>
        /// The same object as DataContext; the load and validation steps read and write its
        /// SharedContacts and status properties.
        /// </summary>
        private MainViewModel viewModel; // DataContext
        /// <summary>
        /// Set once by CloseWindow, so repeated Dispose calls close the window only once.
        /// </summary>
        private bool disposed; // <-- To detect redundant calls

        /// <summary>
        /// Read by the caller after the dialog closes to learn which button ended it; it stays
        /// empty after Cancel.
        /// </summary>
        public String ResultStatus = String.Empty;
        /// <summary>
        /// Only OK changes this: it is cleared when no password was typed, or replaced by a new
        /// instance otherwise.
        /// </summary>
        public SecureString SecurePassword = new SecureString();
        public bool RememberMe;

        public string LibName;
        /// <summary>
        /// After a successful validation, holds the trimmed, lower-cased addresses that passed the
        /// email check.
        /// </summary>
        public List<String> ContactEmails = new List<String>();

        public ShareLibraryDialog(MainViewModel model, LibInfo libInfo)
        {
            viewModel = model;
            LibName = libInfo.LibName;
            DataContext = model;
            // Must run before LastModifiedLabel and InfoGroup are touched, because those controls
            // exist only after the XAML is loaded.
            InitializeComponent();

            // Set group description
            string header = libInfo.LibName + StringDecoder.GetString(-694653335) + libInfo.NumDocs + StringDecoder.GetString(-694653418) + libInfo.LibSize + StringDecoder.GetString(-694653439) + libInfo.ContactEmail + StringDecoder.GetString(-694653425);
            // Window_ContentRendered later compares this text with MainWindow2.LastShareDate to
            // decide whether OK is disabled.
            LastModifiedLabel.Content = libInfo.LastModified;
            InfoGroup.Header = header;
        }

        public void Dispose()
        {
            CloseWindow(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Does nothing when disposing is false or the window was already closed through this path.
        /// </summary>
        protected void CloseWindow(bool disposing)
        {
            if (!disposed && disposing)
            {
                disposed = true; // set _Disposed to true
                Close(); // dispose managed resources
            }
        }

        /// <summary>
        /// Returns false for a null name or when no session can be obtained, showing a message in
        /// the latter case. Otherwise it returns true, even when no contacts came back; then
        /// LastShareDate is reset to empty, so the caller treats the library as not yet shared.
        /// </summary>
        public async Task<bool> LoadSharedContactsAsync(string libName)
        {
            if (libName == null)
                return false;

            viewModel.SharingWindowStatusInfo = StringDecoder.GetString(-694656222);
            // The stored credentials are decrypted and handed to SelraNix before the session
            // check, which depends on them.
            string accountEmail = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
            string accountPassword = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountPW);
            SelraNix.SetAllanexCredidentials(accountEmail, accountPassword);
            bool sessionValid = await SelraNix.GetValidSessionAsync();
            if (!sessionValid)
            {
                viewModel.SharingWindowStatusInfo = StringDecoder.GetString(-694656804);
                await this.ShowMessageAsync(StringDecoder.GetString(-694656774), StringDecoder.GetString(-694656804));
                return false;
            }

            viewModel.SharingWindowStatusInfo = StringDecoder.GetString(-694656873);
            String sharedContacts = await MainWindow2.GetSharedContactsAsync(libName);
            if (!String.IsNullOrWhiteSpace(sharedContacts))
            {
                // The first two strings replaced here are the same ones ValidateContactsAsync
                // splits on, so each entry lands on its own line; a third string is removed and
                // the text trimmed.
                sharedContacts = sharedContacts.Replace(StringDecoder.GetString(-694656862), Environment.NewLine).Replace(StringDecoder.GetString(-694656854), Environment.NewLine);
                sharedContacts = sharedContacts.Replace(StringDecoder.GetString(-694656942), String.Empty).Trim();
                viewModel.SharedContacts = sharedContacts;
            }
            else
                MainWindow2.LastShareDate = String.Empty;

            return true;
        }
        /// <summary>
        /// While loading, the status display is visible and InputPanel is disabled. If loading
        /// fails, both stay that way and only the failure text changes, so the user can only close
        /// the window.
        /// </summary>
        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            // Show loading indication
            viewModel.Show_SharingWindowStatus = true;
            InputPanel.IsEnabled = false;
            StatusLabel.Content = StringDecoder.GetString(-694656934);
            viewModel.SharedContacts = String.Empty;
            bool loaded = await LoadSharedContactsAsync(LibName);

            if (loaded)
            {
                StatusLabel.Content = MainWindow2.LastShareDate;

                // Update GUI
                if (String.IsNullOrWhiteSpace(MainWindow2.LastShareDate))
                {
                    SaveButton.IsEnabled = false;
                    UnshareButton.IsEnabled = false;
                    StatusLabel.Content = StringDecoder.GetString(-694656959);
                    StatusLabel.FontStyle = FontStyles.Italic;
                }

                else if (MainWindow2.LastShareDate == LastModifiedLabel.Content.ToString())
                {
                    OkButton.IsEnabled = false;
                }

                viewModel.Show_SharingWindowStatus = false;
                InputPanel.IsEnabled = true;
                ContactsTextBox.Focus();
            }
            else
                viewModel.SharingWindowStatusInfo = StringDecoder.GetString(-694656906);
        }
        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            bool valid = await ValidateContactsAsync();
            if (valid)
            {
                ResultStatus = StringDecoder.GetString(-694653236);

                // A new SecureString is built from the typed password plus a fixed suffix; it
                // replaces the previous instance rather than appending to it.
                if (String.IsNullOrWhiteSpace(PasswordBox.Password))
                    this.SecurePassword.Clear();
                else
                    SecurePassword = Utils.ToSecureString(PasswordBox.Password + StringDecoder.GetString(-694653191));

                RememberMe = RememberCheckBox.IsChecked.Value;
                DialogResult = true;
                Close();
            }
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        /// <summary>
        /// Same as OK except that SecurePassword is left unchanged.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            bool valid = await ValidateContactsAsync();
            if (valid)
            {
                ResultStatus = StringDecoder.GetString(-694653320);
                RememberMe = RememberCheckBox.IsChecked.Value;
                DialogResult = true;
                Close();
            }
        }
        private async void UnshareButton_Click(object sender, RoutedEventArgs e)
        {
            // Style: [AffirmativeAndNegative, AffirmativeAndNegativeAndSingleAuxiliary, AffirmativeAndNegativeAndDoubleAuxiliary]
            MessageDialogResult answer = await this.ShowMessageAsync(StringDecoder.GetString(-694653205) + LibName, StringDecoder.GetString(-694653303), MessageDialogStyle.AffirmativeAndNegative);

            // Any answer other than Affirmative leaves the dialog open; unsharing skips contact
            // validation entirely.
            if (answer == MessageDialogResult.Affirmative)
            {
                ResultStatus = StringDecoder.GetString(-694653361);
                DialogResult = true;
                Close();
            }
        }
        /// <summary>
        /// Returns true only when no entry is the owner, every entry passes the email check, and at
        /// least one entry remains.
        /// </summary>
        private async Task<Boolean> ValidateContactsAsync()
        {
            // PREP WORK: variables
            String contacts;
            String invalidEmails = String.Empty;
            String[] separators = new String[] { StringDecoder.GetString(-694656854), StringDecoder.GetString(-694656862), Environment.NewLine };

            /* TASK 1: look for lib owner's email in case of contact sharing [Abort if so] */

            // TASK 1A: reset string list
            ContactEmails.Clear();

            // TASK 1B: populate List from shared contacts
            ContactEmails = viewModel.SharedContacts.ToLowerInvariant().Split(separators, StringSplitOptions.RemoveEmptyEntries).ToList();

            // TASK 1C: Search for Client's Email
            String ownerEmail = Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail).ToLowerInvariant();
            // Both sides are lower-cased, so the owner match ignores case but must equal a whole
            // entry once trimmed.
            if (ContactEmails.Any(x => x.Trim() == ownerEmail))
            {
                // Including the owner's own address aborts before any entry is checked for
                // validity.
                await this.ShowMessageAsync(StringDecoder.GetString(-694656981), StringDecoder.GetString(-694656566) + ownerEmail + StringDecoder.GetString(-694656523));
                return false;
            }

            /* TASK 2: trim white space and remove invalid email addresses [step 1], show invalid addresses [step 2] */

            // TASK 2A STEP 1:
            for (Int32 i = 0; i < ContactEmails.Count; i++)
            {
                ContactEmails[i] = ContactEmails[i].Trim();
                if (!Allanex.Client.Validator.EmailIsValid(ContactEmails[i]))
                {
                    invalidEmails += ContactEmails[i] + StringDecoder.GetString(-694656942);
                    // Decrementing i after RemoveAt re-examines the slot the next element shifted
                    // into. For [good, bad, good2], removing at i=1 makes i 0, and the loop's
                    // increment then checks good2 at index 1.
                    ContactEmails.RemoveAt(i);
                    i--;
                }
            }

            // TASK 2A STEP 2:
            if (String.IsNullOrWhiteSpace(invalidEmails))
            {
                // With no invalid entries, an empty list means the text held no addresses at all.
                if (ContactEmails.Count <= 0)
                {
                    await this.ShowMessageAsync(StringDecoder.GetString(-694656626), StringDecoder.GetString(-694656601));
                    return false;
                }
            }
            else
            {
                // The text is rewritten with only the valid addresses, so the user sees the
                // corrected list beside the message naming the rejected ones.
                contacts = String.Empty;
                foreach (String email in ContactEmails)
                    contacts += email.Trim() + Environment.NewLine;
                viewModel.SharedContacts = contacts;
                await this.ShowMessageAsync(StringDecoder.GetString(-694656644), StringDecoder.GetString(-694656767) + invalidEmails + StringDecoder.GetString(-694656719));
                return false;
            }

            return true;
        }
    }

}

/* [Converters] */

namespace Shell
{
    /// <summary>
    /// Convert throws InvalidOperationException unless targetType is exactly Visibility.
    /// </summary>
    public sealed class InverseVisibilityConverter : IValueConverter
    {
        public InverseVisibilityConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(Visibility))
                throw new InvalidOperationException(StringDecoder.GetString(-694656171));

            // true gives Hidden, which keeps the element's layout space, and false gives Visible;
            // a null value fails the unboxing cast.
            return !(Boolean)value ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings are supported; any attempt to convert back throws.
            throw new NotSupportedException();
        }
    }
}
