/*
 * Edits the sharing settings of one Allanex Pedia in a MahApps dialog whose XAML binds to the
 * shared MainViewModel. The constructor copies the pedia's SharedWith list and Description into
 * that view model. OK runs CheckUserInput, which turns the contact text into the validated
 * Contacts list, and only on success sets Status, NotifyContacts and DialogResult before closing.
 * Delete asks for confirmation first and sets a different Status. The outcome is left in the
 * public fields Status, Description, Contacts and NotifyContacts.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Shell
{
    public sealed partial class SharePediaDialog : MetroWindow, System.IDisposable
    {
        #region Fields
        private MainViewModel m_ViewModel;
        private AllanexPedia m_DataModel;
        /// <summary>
        /// Lets CloseWindow close the window at most once through Dispose.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Stays empty on Cancel; OK sets "NPSettingsChanged" and Delete sets "NPDeleted".
        /// </summary>
        public string Status = string.Empty;
        public bool NotifyContacts;
        public string Description;
        public List<string> Contacts = new List<string>();
        public string PediaName;

        #endregion Fields
        #region Properties

        #endregion Properties
        #region Constructor

        public SharePediaDialog(MainViewModel viewModel, AllanexPedia dataModel)
        {
            m_ViewModel = viewModel;
            PediaName = dataModel.Name;
            m_DataModel = dataModel;

            // Set before InitializeComponent so the bindings it creates see the view model from
            // the start.
            DataContext = m_ViewModel;

            InitializeComponent();

            ContactsGroup.Header = "Settings for: " + PediaName;

            ContactsDock.IsEnabled = false;

            // The view model is shared, so these fields are cleared to drop values from any
            // earlier use before the pedia's own values are loaded.
            m_ViewModel.SharedContacts = string.Empty;
            m_ViewModel.NPDescription = string.Empty;

            if (m_DataModel.SharedWith?.Count > 0)
            {
                string sharedWith = string.Join(" ", m_DataModel.SharedWith);

                if (!string.IsNullOrWhiteSpace(sharedWith))
                {
                    sharedWith = sharedWith.Replace(" ", System.Environment.NewLine);
                    // Strips the literal text "&#13;", which CheckUserInput appends to error
                    // lists, and trims the newline ends.
                    sharedWith = sharedWith.Replace("&#13;", string.Empty).Trim();

                    m_ViewModel.SharedContacts = sharedWith;
                }
            }

            if (!String.IsNullOrWhiteSpace(m_DataModel.Description))
            {
                m_ViewModel.NPDescription = m_DataModel.Description;
            }

            // Delete is offered only when the pedia is already shared.
            DeleteButton.IsEnabled = m_DataModel.IsShared;

            SaveButton.IsEnabled = true;
            ContactsDock.IsEnabled = true;
            ContactInput.Focus();
        }

        #endregion Constructor
        #region Methods

        #region Dispose

        public void Dispose()
        {
            CloseWindow(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.

            GC.SuppressFinalize(this);
        }

        protected void CloseWindow(bool disposing)
        {
            if (!this.disposed && disposing)
            {
                // Indicate that the instance has been disposed.
                disposed = true;
                this.Close();
            }
        }

        #endregion Dispose

        #region Check User Input Before OK

        private async Task<bool> CheckUserInput()
        {
            // Description is captured even when validation fails below.
            Description = m_ViewModel.NPDescription.Trim();
            string errorContactAddress = string.Empty;

            string[] separatorsContact = { " ", ";", System.Environment.NewLine };
            this.Contacts.Clear();
            this.Contacts = m_ViewModel.SharedContacts.ToLowerInvariant().Split(separatorsContact, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();

            // Lowercased to match the lowercased Contacts, so the Contains check ignores case.
            string eMailAddress = Utils.DecryptStringElsaNex(Allanex.Client.Properties.Settings.Default.AllanexAccountEMail).ToLowerInvariant();

            // A self-address rejects the whole input and leaves the text unchanged for the user to
            // edit.
            if (this.Contacts.Contains(eMailAddress))
            {
                await DialogManager.ShowMessageAsync(this, "Allanex Pedia Settings Error", "You can't share a Allanex Pedia with yourself! \r\n" + eMailAddress + "  \r\ndeleted from list!?", MessageDialogStyle.Affirmative);

                return false;
            }

            for (int j = 0; j < this.Contacts.Count; j++)
            {
                this.Contacts[j] = this.Contacts[j].Trim(); //remove leading and trailing whitespaces, if any

                if (!Validator.EmailIsValid(this.Contacts[j]))
                {
                    errorContactAddress = errorContactAddress + Contacts[j] + "&#13;";
                    this.Contacts.RemoveAt(j);
                    j--;
                }
            }

            // Returns true only when every address was valid and at least one remains. Any invalid
            // address returns false after the list is rewritten, so the user sees the cleaned list
            // and presses OK again.
            if (string.IsNullOrWhiteSpace(errorContactAddress))
            {
                if (this.Contacts.Count <= 0)
                {
                    await DialogManager.ShowMessageAsync(this, "No valid E-mail addresses", "Please recheck your share list or cancle the dialog", MessageDialogStyle.Affirmative);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                string validContacts = string.Empty;

                // Rebuilds the text box content one surviving address per line.
                foreach (var item in Contacts)
                {
                    validContacts = validContacts + item.Trim() + System.Environment.NewLine;
                }

                m_ViewModel.SharedContacts = validContacts;

                MessageDialogResult resultNP = await DialogManager.ShowMessageAsync(this, "Allanex Pedia Settings Error", "The following eMail addresses where wrong or not recognized \r\n\r\n" + errorContactAddress + "  \r\n\r\nand were deleted from list!", MessageDialogStyle.Affirmative);

                return false;
            }
        }

        #endregion Check User Input Before OK

        #region Events

        #region Event button OK click

        private async void BtnOnClickOK(object sender, RoutedEventArgs e)
        {
            bool checkInput;
            checkInput = await CheckUserInput();

            // A failed check leaves the dialog open so the input can be corrected.
            if (checkInput == true)
            {
                Status = "NPSettingsChanged";
                NotifyContacts = NotifyCheckBox.IsChecked.Value;

                DialogResult = true;
                Close();
            }
        }

        #endregion Event button OK click

        #region Event button Cancle click

        private void BtnOnClickCancle(object sender, RoutedEventArgs e)
        {
            // Status stays empty, so Cancel is distinguishable from both OK and Delete.
            DialogResult = false;
            Close();
        }

        #endregion Event button Cancle click

        #region Event button Delete click

        private async void BtnOnClickDelete(object sender, RoutedEventArgs e)
        {
            // Description is read before the confirmation prompt, so it is set even when the user
            // declines.
            Description = m_ViewModel.NPDescription.Trim();

            var deleteNPResult = await DialogManager.ShowMessageAsync(this, "Delete Allanex Pedia " + this.PediaName, "Do you really want to delete this Allanex Pedia?", MessageDialogStyle.AffirmativeAndNegative);

            // Any other answer leaves the dialog open and Status unchanged.
            if (deleteNPResult == MessageDialogResult.Affirmative)
            {
                Status = "NPDeleted";
                DialogResult = true;
                Close();
            }
        }

        #endregion Event button Delete click

        #endregion Events

        #endregion Methods
    }
}
