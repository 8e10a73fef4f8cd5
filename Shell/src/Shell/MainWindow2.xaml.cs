/*
 * Implements three actions of the main window: opening a library setup dialog, refreshing keywords
 * for the current result item, and requesting a trial by email. The keyword refresh stores the
 * window and the current result item in a context and decompresses the item's enc data into text.
 * If the library check passes, it hands that text to KeywordRefreshAction on a background task.
 * The trial request checks connectivity and the session role, prompts for an email address, then
 * calls the trial activation API behind a progress dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Allanex.Client;
using Allanex.Client.Properties;

namespace Shell
{
    public sealed partial class MainWindow2 : MetroWindow
    {
        /// <summary>
        /// ShowDialog blocks until the setup window closes, and setting Owner keeps that window
        /// tied to this one.
        /// </summary>
        private void OnLibrarySetupClick(object sender, RoutedEventArgs e)
        {
            new LibrarySetupWindow(this) { Owner = this }.ShowDialog();
        }

        private sealed partial class KeywordRefreshAction
        {
            /// <summary>
            /// Runs on the background task started by LoadKeywordsAsync, so Context and
            /// DocumentText must be set before the task starts. The update uses the owner's
            /// documentCancellation token, so cancelling that token can stop it.
            /// </summary>
            internal void RunKeywordUpdate()
            {
                this.Context.owner.UpdateKeywords(this.DocumentText, this.Context.resultItem.LibraryName, this.Context.resultItem.path, this.Context.owner.documentCancellation.Token, false);
                // Hides the update button only after UpdateKeywords has returned without throwing.
                this.Context.owner.ViewModel.iAllanexShowKeywordUpdateButton = false;
            }
        }

        /// <summary>
        /// Event handlers must return void, so the handler is async void and awaits the task.
        /// </summary>
        private async void OnUpdateKeywordsClick(object sender, RoutedEventArgs e)
        {
            await LoadKeywordsAsync();
        }

        private async Task LoadKeywordsAsync()
        {
            // The context captures CurrentResultItem at click time, so a later change of selection
            // does not affect this run.
            KeywordLoadContext context = new KeywordLoadContext();
            context.owner = this;
            context.resultItem = CurrentResultItem;
            // When offline, the retrieving flag is cleared and a fixed text replaces the keywords
            // without any loading.
            if (!Allanex.Client.Utils.isOnline)
            {
                this.ViewModel.iAllanexIsRetrievingKeywords = false;
                this.ViewModel.iAllanexAllKeywords = StringDecoder.GetString(-694665275);
                return;
            }
            try
            {
                KeywordRefreshAction keywordAction = new KeywordRefreshAction();
                keywordAction.Context = context;
                keywordAction.DocumentText = string.Empty;
                // An enc of null or of length five or less counts as nothing to load. For example,
                // length 5 is rejected and length 6 is decompressed.
                if (keywordAction.Context.resultItem.enc == null || keywordAction.Context.resultItem.enc.Length <= 5)
                {
                    MessageBox.Show(StringDecoder.GetString(-694665221));
                    return;
                }
                keywordAction.DocumentText = await Allanex.Indexing.Index.Provider.DecompressAsync(keywordAction.Context.resultItem.enc);
                if (await this.IsLibAvailableAsync(2, true))
                {
                    // The task is started but not awaited, so this method returns while the update
                    // runs, and the catch below never sees exceptions from RunKeywordUpdate.
                    Task task = new Task(new Action(keywordAction.RunKeywordUpdate));
                    task.Start();
                }
                else
                {
                    // When the library check fails, a fixed text in small italic type replaces the
                    // keyword list.
                    this.ViewModel.iAllanexAllKeywords = StringDecoder.GetString(-694665303);
                    this.keywordsTextBlock.FontSize = 10.0;
                    this.keywordsTextBlock.FontStyle = FontStyles.Italic;
                }
            }
            catch (Exception exception)
            {
                // Shows failures from decompression or the library check to the user.
                MessageBox.Show(exception.Message);
            }
        }

        /// <summary>
        /// Returns an empty string only after activation succeeds; otherwise it returns the error
        /// text, including the fixed text used when the prompt is left empty.
        /// </summary>
        private async Task<string> RequestTrialAsync(string message, string dialogTitle)
        {
            string errorText = string.Empty;
            string emailAddress = string.Empty;
            if (!Allanex.Client.Utils.isOnline)
            {
                errorText = StringDecoder.GetString(-694677687);
                return errorText;
            }
            // The decrypted stored address becomes the prompt's default text.
            string storedEmail = Allanex.Client.Utils.DecryptStringElsaNex(Settings.Default.AllanexAccountEMail);
            if (!string.IsNullOrEmpty(storedEmail))
            {
                emailAddress = storedEmail;
            }
            // Errors while reading the session info are ignored, so the prompt still appears.
            try
            {
                // A role_allanex_id of 2 or more returns a fixed text without prompting for an
                // address.
                if (Allanex.Client.SelraNix.SessionInfo != null && Allanex.Client.SelraNix.SessionInfo.role_allanex_id >= 2)
                {
                    errorText = StringDecoder.GetString(-694677637);
                    return errorText;
                }
            }
            catch
            {
            }
            MetroDialogSettings metroDialogSettings = new MetroDialogSettings();
            metroDialogSettings.AffirmativeButtonText = StringDecoder.GetString(-694677739);
            metroDialogSettings.NegativeButtonText = StringDecoder.GetString(-694677752);
            metroDialogSettings.AnimateShow = true;
            metroDialogSettings.AnimateHide = false;
            metroDialogSettings.ColorScheme = MetroDialogColorScheme.Accented;
            metroDialogSettings.DefaultButtonFocus = MessageDialogResult.Affirmative;
            metroDialogSettings.DefaultText = emailAddress;
            MetroDialogSettings dialogSettings = metroDialogSettings;
            string trialEmail = string.Empty;
            int attempts = 0;
            bool keepPrompting = true;
            string promptHint = StringDecoder.GetString(-694677697);
            string dialogMessage = message + Environment.NewLine + Environment.NewLine + promptHint;
            // Empty input ends the loop at once. For example, inputs invalid, invalid, valid
            // succeed on the third try, but three invalid inputs end the loop with a non-empty
            // errorText, so the API is never called.
            while (keepPrompting)
            {
                attempts++;
                string input = await DialogManager.ShowInputAsync((MetroWindow)Application.Current.MainWindow, dialogTitle, dialogMessage, dialogSettings);
                if (string.IsNullOrEmpty(input))
                {
                    errorText = StringDecoder.GetString(-694678391);
                    break;
                }
                if (!Validator.EmailIsValid(input))
                {
                    emailAddress = input;
                    errorText = StringDecoder.GetString(-694678364);
                    // After an invalid address, the prompt text changes to a different message
                    // followed by the same hint.
                    dialogMessage = StringDecoder.GetString(-694678464) + Environment.NewLine + Environment.NewLine + promptHint;
                }
                else
                {
                    trialEmail = input;
                    errorText = string.Empty;
                    keepPrompting = false;
                }
                // Caps the prompt at three attempts, whatever the last input was.
                if (attempts >= 3)
                {
                    keepPrompting = false;
                }
            }
            if (string.IsNullOrEmpty(errorText))
            {
                ProgressDialogController progressController = await DialogManager.ShowProgressAsync((MetroWindow)Application.Current.MainWindow, StringDecoder.GetString(-694678430), StringDecoder.GetString(-694678501), false, null);
                progressController.SetIndeterminate();
                try
                {
                    // A non-empty response is treated as an error message.
                    string response = await APIFunctions.InitTrialActivation(trialEmail);
                    if (!string.IsNullOrEmpty(response))
                    {
                        errorText = response;
                    }
                }
                catch (Exception ex)
                {
                    errorText = ex.Message;
                }
                // The progress dialog closes even when the API call threw, because the catch above
                // swallows the exception.
                await progressController.CloseAsync();
            }
            if (string.IsNullOrEmpty(errorText))
            {
                await DialogManager.ShowMessageAsync((MetroWindow)Application.Current.MainWindow, StringDecoder.GetString(-694678073), StringDecoder.GetString(-694678018), MessageDialogStyle.Affirmative, null);
            }
            else if (!errorText.Contains(StringDecoder.GetString(-694678391)))
            {
                // No error dialog appears when errorText contains the empty-input text, so leaving
                // the prompt empty shows nothing more.
                await DialogManager.ShowMessageAsync((MetroWindow)Application.Current.MainWindow, StringDecoder.GetString(-694678496), errorText, MessageDialogStyle.Affirmative, null);
            }
            return errorText;
        }
    }
}
