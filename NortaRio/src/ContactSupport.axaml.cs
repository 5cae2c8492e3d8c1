/*
 * Runs a support contact window that collects a name, email and message, checks them, and posts
 * them as JSON to the product's contact address with the log file and, if chosen, a save file of
 * the current program attached. The constructor and load handler prefill and focus the form and
 * show a no-internet panel when offline. A submit click copies the fields into the public
 * properties, stores a changed name or email in user settings, validates, and then hands off to
 * SubmitForm. SubmitForm builds the attachments, calls the static SubmitContactForm and shows the
 * success or error panel. Program must be set before the window loads for the save-file option to
 * appear.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using NortaRio.Logging;
using NortaRio.SaveFiles;
using NortaRio.Resources;
using Newtonsoft.Json;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using NortaRio.Utils;
using System.Collections.Generic;
using NortaRio.Views;
using System.ComponentModel.DataAnnotations;
using Avalonia.Threading;

namespace NortaRio
{
    public partial class ContactSupport : Window
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Message { get; set; }
        public bool CopyProgram { get; set; }

        public AbyssProgram Program { get; set; }

        public ContactSupport()
        {
            InitializeComponent();

            // Offline, only the no-internet panel shows; a later submit click makes the form
            // visible again.
            if (!EnvironmentUtils.HasInternet)
            {
                FormPanel.IsVisible = false;
                NoInternetPanel.IsVisible = true;
            }

            FullNameTextBox.Text = ProgramSettingsUtils.Settings.User.Name;
            EmailTextBox.Text = ProgramSettingsUtils.Settings.User.Email;

            // Focus goes to the first empty field, in the order name, email, then message.
            Loaded += (s, e) =>
            {
                if (string.IsNullOrEmpty(FullNameTextBox.Text))
                {
                    FullNameTextBox.Focus();
                    FullNameTextBox.CaretIndex = FullNameTextBox.Text?.Length ?? 0;
                }
                else if (string.IsNullOrEmpty(EmailTextBox.Text))
                {
                    EmailTextBox.Focus();
                    EmailTextBox.CaretIndex = EmailTextBox.Text?.Length ?? 0;
                }
                else
                {
                    IssueDescriptionTextBox.Focus();
                }

                // Without a program there is nothing to save, so the option is hidden and
                // unchecked, and SubmitForm then reads CopyProgram as false.
                if (Program == null)
                {
                    CopyProgramCheckBox.IsVisible = false;
                    CopyProgramCheckBox.IsChecked = false;
                }

            };
        }



        private async void SubmitButton_Click(object sender, RoutedEventArgs args)
        {
            ErrorPanel.IsVisible = false;
            SuccessPanel.IsVisible = false;
            NoInternetPanel.IsVisible = false;
            FormPanel.IsVisible = true;
            CloseBtn.IsEnabled = true;

            Name = FullNameTextBox.Text;
            Email = EmailTextBox.Text;
            Message = IssueDescriptionTextBox.Text;
            // An undetermined checkbox state counts as checked.
            CopyProgram = CopyProgramCheckBox.IsChecked ?? true;
            NameError.Text = "";
            EmailError.Text = "";
            MessageError.Text = "";
            bool updateSettings = false;
            // Settings are updated and saved before validation, so a blank or malformed name or
            // email is still stored.
            if (Name != ProgramSettingsUtils.Settings.User.Name)
            {
                ProgramSettingsUtils.Settings.User.Name = Name;
                updateSettings = true;
            }
            if(Email != ProgramSettingsUtils.Settings.User.Email)
            {
                ProgramSettingsUtils.Settings.User.Email = Email;
                updateSettings = true;
            }

            if(updateSettings)
            {
                ProgramSettingsUtils.SaveSettings();
            }

            bool valid = true;
            if (string.IsNullOrWhiteSpace(Name))
            {
                NameError.Text = "Invalid Name";
                valid = false;
            }
            // A non-blank email must also pass the DataAnnotations email format check.
            if (string.IsNullOrWhiteSpace(Email) || !new EmailAddressAttribute().IsValid(Email))
            {
                EmailError.Text = "Invalid Email";
                valid = false;
            }
            if (string.IsNullOrWhiteSpace(Message))
            {
                MessageError.Text = "Message required";
                valid = false;
            }

            // Every failing field shows its own message before the method returns, so the user
            // sees all problems at once.
            if (valid is false)
            {
                return;
            }

            CloseBtn.IsEnabled = false;
            FormPanel.IsVisible = false;
            LoadingPanel.IsVisible = true;
            // Awaiting an empty job at Render priority yields once so the loading panel is drawn
            // before the upload starts. SubmitForm is async void and not awaited, so this handler
            // returns while the upload runs.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            SubmitForm();
        }

        /// <summary>
        /// The request body is an anonymous object whose property names become the JSON keys. Null
        /// attachments or metadata become an empty list or dictionary, so the JSON holds [] and {}
        /// instead of null. Any HTTP status is returned to the caller, and only transport failures
        /// throw.
        /// </summary>
        public static async Task<HttpResponseMessage> SubmitContactForm(string name, string email, string message, string subject, List<ContactFileAttachment> attachments = null, Dictionary<string, string> metadata = null)
        {
            if (attachments is null)
            {
                attachments = [];
            }
            if (metadata is null)
            {
                metadata = new Dictionary<string, string>();
            }

            var values = new
            {
                name,
                email,
                message,
                subject,
                projectName = WhiteLabel.ProductName,
                version = ProgramUtils.GetVersion(),
                osName = EnvironmentUtils.GetMachineData(),
                metaData = metadata,
                files = attachments
            };

            var json = JsonConvert.SerializeObject(values);
            var data = new StringContent(json, Encoding.UTF8, "application/json");

            using var client = new HttpClient();
            return await client.PostAsync(WhiteLabel.ContactURL, data);
        }

        /// <summary>
        /// A failed save file does not stop the send. The exception text goes into the message
        /// instead, and if CopyProgram is set the attachment still goes out, holding the bytes from
        /// before the failure, which are empty when GetBytes never returned.
        /// </summary>
        private async void SubmitForm()
        {
            string Error = "";
            byte[] SaveFileBytes = [];
            var logger = LoggingService.GetLogger();
            try
            {
                if (CopyProgram)
                {
                    try
                    {
                        ProgressLabel.Text = "Generating Save File...";
                        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

                        SaveFileBytes = SaveFileHandler.GetBytes(Program.GenerateSaveFile(ProgramUtils.GetVersion()));
                    }
                    catch (Exception ex)
                    {
                        Error = $"Exception while generating save file: {ex}";
                    }
                }

                ProgressLabel.Text = "Sending to Server... (may take a minute depending on program size)";
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

                // The sent message joins the user's text, any save-file error (empty if none) and
                // the machine data with CRLF breaks.
                var newMessage = $"{Message}\r\n{Error}\r\n{EnvironmentUtils.GetMachineData()}";

                var attachments =
                    new List<ContactFileAttachment>
                    {
                        new ContactFileAttachment
                        {
                            // The log file is always attached, base64-encoded like every
                            // attachment.
                            FileName = "logs.txt",
                            Data = Convert.ToBase64String(LoggingService.GetLogFileData())
                        }
                    };
                if (CopyProgram)
                {
                    attachments.Add(new ContactFileAttachment
                    {
                        FileName = $"{Program.ProgramName}{WhiteLabel.FileExtension}",
                        Data = Convert.ToBase64String(SaveFileBytes)
                    });
                }

                var resp = await SubmitContactForm(
                    Name,
                    Email,
                    newMessage,
                    $"{Name} - {WhiteLabel.ProductName} Support Request",
                    attachments
                );

                LoadingPanel.IsVisible = false;
                // A non-success status is logged and shows the error panel. Exceptions thrown by
                // the request or while building attachments reach the catch below instead.
                if (resp.IsSuccessStatusCode is true)
                {
                    SuccessPanel.IsVisible = true;
                }
                else
                {
                    logger.Error($"Contact Form Server returned bad code: {resp.StatusCode}", resp);
                    ErrorPanel.IsVisible = true;
                }
                Error = null;
                SaveFileBytes = null;
            }
            catch (Exception ex)
            {
                LoadingPanel.IsVisible = false;
                ErrorPanel.IsVisible = true;
                logger.Error(ex, "Failed submitting contact form");
            }
            finally
            {
                // The close button was disabled when the upload started and is turned back on here
                // after any outcome.
                CloseBtn.IsEnabled = true;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
