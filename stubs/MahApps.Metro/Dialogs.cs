// Stand-in for the dialogs of the MahApps.Metro package (1.x API shape): each dialog is a small window over its owner that hands back what was chosen.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MetroDialogColorScheme
    {
        Theme,
        Accented
    }

    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative,
        AffirmativeAndNegativeAndSingleAuxiliary
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative,
        FirstAuxiliary
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";
        public string NegativeButtonText { get; set; } = "Cancel";
        public string FirstAuxiliaryButtonText { get; set; } = "Cancel";
        public bool AnimateShow { get; set; } = true;
        public bool AnimateHide { get; set; } = true;
        public MetroDialogColorScheme ColorScheme { get; set; } = MetroDialogColorScheme.Theme;
        public MessageDialogResult DefaultButtonFocus { get; set; } = MessageDialogResult.Affirmative;
        public string DefaultText { get; set; } = string.Empty;
    }

    public class LoginDialogSettings : MetroDialogSettings
    {
        public bool ShouldHideUsername { get; set; }
        public bool EnablePasswordPreview { get; set; }
    }

    public class LoginDialogData
    {
        public string Password { get; internal set; }
    }

    /// <summary>Content shown as a dialog through ShowMetroDialogAsync; a subclass supplies its own controls.</summary>
    public class BaseMetroDialog : ContentControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(BaseMetroDialog));

        public string Title { get { return (string)GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }

        /// <summary>Completes once the dialog has left the screen.</summary>
        public Task WaitUntilUnloadedAsync()
        {
            var unloaded = new TaskCompletionSource<object>();
            Dispatcher.Invoke(() =>
            {
                if (!IsLoaded && Window.GetWindow(this) == null)
                {
                    unloaded.TrySetResult(null);
                    return;
                }
                Unloaded += (sender, args) => unloaded.TrySetResult(null);
            });
            return unloaded.Task;
        }
    }

    /// <summary>Drives an open progress dialog from any thread.</summary>
    public class ProgressDialogController
    {
        private readonly DialogWindow dialog;

        internal ProgressDialogController(DialogWindow dialog)
        {
            this.dialog = dialog;
        }

        public bool IsCanceled { get; internal set; }

        public void SetIndeterminate()
        {
            dialog.Dispatcher.Invoke(() => dialog.Progress.IsIndeterminate = true);
        }

        public void SetMessage(string message)
        {
            dialog.Dispatcher.Invoke(() => dialog.MessageText.Text = message);
        }

        public void SetTitle(string title)
        {
            dialog.Dispatcher.Invoke(() => dialog.Title = title);
        }

        public void SetCancelable(bool value)
        {
            dialog.Dispatcher.Invoke(() => dialog.NegativeButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed);
        }

        public Task CloseAsync()
        {
            dialog.Dispatcher.Invoke(() =>
            {
                dialog.ClosedByOwner = true;
                dialog.Close();
            });
            return Task.FromResult(0);
        }
    }

    public static class DialogManager
    {
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            return window.Dispatcher.Invoke(() =>
            {
                settings = settings ?? new MetroDialogSettings();
                var dialog = new DialogWindow(window, title, message, settings);
                dialog.AddButton(settings.AffirmativeButtonText, MessageDialogResult.Affirmative);
                if (style != MessageDialogStyle.Affirmative)
                    dialog.AddButton(settings.NegativeButtonText, MessageDialogResult.Negative);
                if (style == MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary)
                    dialog.AddButton(settings.FirstAuxiliaryButtonText, MessageDialogResult.FirstAuxiliary);
                dialog.ShowDialog();
                return Task.FromResult(dialog.Result);
            });
        }

        /// <summary>Hands back the text entered, or null when the dialog was cancelled.</summary>
        public static Task<string> ShowInputAsync(this MetroWindow window, string title, string message, MetroDialogSettings settings = null)
        {
            return window.Dispatcher.Invoke(() =>
            {
                settings = settings ?? new MetroDialogSettings();
                var dialog = new DialogWindow(window, title, message, settings);
                var input = new TextBox { Text = settings.DefaultText ?? string.Empty, Margin = new Thickness(0, 8, 0, 0) };
                dialog.Body.Children.Add(input);
                dialog.AddButton(settings.AffirmativeButtonText, MessageDialogResult.Affirmative);
                dialog.AddButton(settings.NegativeButtonText, MessageDialogResult.Negative);
                dialog.Loaded += (sender, args) => input.Focus();
                dialog.ShowDialog();
                return Task.FromResult(dialog.Result == MessageDialogResult.Affirmative ? input.Text : null);
            });
        }

        /// <summary>Asks for the password only (the program always sets ShouldHideUsername) and hands it back, or null when the dialog was cancelled.</summary>
        public static Task<LoginDialogData> ShowLoginAsync(this MetroWindow window, string title, string message, LoginDialogSettings settings = null)
        {
            return window.Dispatcher.Invoke(() =>
            {
                settings = settings ?? new LoginDialogSettings();
                var dialog = new DialogWindow(window, title, message, settings);
                var password = new PasswordBox { Margin = new Thickness(0, 8, 0, 0) };
                var preview = new TextBox { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
                dialog.Body.Children.Add(password);
                dialog.Body.Children.Add(preview);
                if (settings.EnablePasswordPreview)
                {
                    var show = new CheckBox { Content = "Show password", Margin = new Thickness(0, 4, 0, 0) };
                    show.Checked += (sender, args) => { preview.Text = password.Password; preview.Visibility = Visibility.Visible; password.Visibility = Visibility.Collapsed; };
                    show.Unchecked += (sender, args) => { password.Password = preview.Text; password.Visibility = Visibility.Visible; preview.Visibility = Visibility.Collapsed; };
                    dialog.Body.Children.Add(show);
                }
                dialog.AddButton(settings.AffirmativeButtonText, MessageDialogResult.Affirmative);
                dialog.AddButton(settings.NegativeButtonText, MessageDialogResult.Negative);
                dialog.Loaded += (sender, args) => password.Focus();
                dialog.ShowDialog();
                if (dialog.Result != MessageDialogResult.Affirmative) return Task.FromResult<LoginDialogData>(null);
                return Task.FromResult(new LoginDialogData
                {
                    Password = preview.Visibility == Visibility.Visible ? preview.Text : password.Password
                });
            });
        }

        /// <summary>Opens a progress dialog and hands back its controller at once; the dialog stays until CloseAsync.</summary>
        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            return window.Dispatcher.Invoke(() =>
            {
                settings = settings ?? new MetroDialogSettings();
                var dialog = new DialogWindow(window, title, message, settings);
                dialog.Progress.Visibility = Visibility.Visible;
                var controller = new ProgressDialogController(dialog);
                dialog.AddButton(settings.NegativeButtonText, MessageDialogResult.Negative);
                dialog.NegativeButton.Visibility = isCancelable ? Visibility.Visible : Visibility.Collapsed;
                dialog.NegativeButton.Click += (sender, args) => controller.IsCanceled = true;
                // Only the controller closes the dialog; the window's own close button counts as cancel.
                dialog.Closing += (sender, args) =>
                {
                    if (dialog.ClosedByOwner) return;
                    args.Cancel = true;
                    if (dialog.NegativeButton.Visibility == Visibility.Visible) controller.IsCanceled = true;
                };
                dialog.Show();
                return Task.FromResult(controller);
            });
        }

        /// <summary>Shows the dialog's content in a window over the given one.</summary>
        public static Task ShowMetroDialogAsync(this MetroWindow window, BaseMetroDialog dialog, MetroDialogSettings settings = null)
        {
            window.Dispatcher.Invoke(() =>
            {
                var host = new DialogWindow(window, dialog.Title, null, settings ?? new MetroDialogSettings());
                host.Body.Children.Clear();
                host.Body.Children.Add(dialog);
                host.Show();
            });
            return Task.FromResult(0);
        }

        public static Task HideMetroDialogAsync(this MetroWindow window, BaseMetroDialog dialog, MetroDialogSettings settings = null)
        {
            window.Dispatcher.Invoke(() =>
            {
                var host = Window.GetWindow(dialog) as DialogWindow;
                if (host == null) return;
                host.Body.Children.Remove(dialog);
                host.Close();
            });
            return Task.FromResult(0);
        }
    }

    /// <summary>The window every dialog is shown in: a title, a message, room for input and a row of buttons.</summary>
    internal sealed class DialogWindow : Window
    {
        private readonly MetroDialogSettings settings;
        private readonly StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };

        internal readonly StackPanel Body = new StackPanel();
        internal readonly TextBlock MessageText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        internal readonly ProgressBar Progress = new ProgressBar { Height = 6, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        internal Button NegativeButton;
        internal MessageDialogResult Result = MessageDialogResult.Negative;
        internal bool ClosedByOwner;

        internal DialogWindow(MetroWindow owner, string title, string message, MetroDialogSettings settings)
        {
            this.settings = settings;
            if (owner != null && owner.IsLoaded)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            Title = title ?? string.Empty;
            MessageText.Text = message ?? string.Empty;
            SizeToContent = SizeToContent.Height;
            Width = 480;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            if (settings.ColorScheme == MetroDialogColorScheme.Accented)
            {
                Background = SystemColors.HighlightBrush;
                Foreground = SystemColors.HighlightTextBrush;
            }
            Body.Children.Add(MessageText);
            Body.Children.Add(Progress);
            var layout = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            layout.Children.Add(buttons);
            layout.Children.Add(Body);
            Content = layout;
            if (settings.AnimateShow)
            {
                Opacity = 0;
                Loaded += (sender, args) => BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            }
        }

        internal void AddButton(string text, MessageDialogResult result)
        {
            var button = new Button { Content = text, MinWidth = 80, Margin = new Thickness(6, 0, 0, 0) };
            if (result == settings.DefaultButtonFocus)
            {
                button.IsDefault = true;
                Loaded += (sender, args) => button.Focus();
            }
            if (result == MessageDialogResult.Negative)
            {
                button.IsCancel = true;
                NegativeButton = button;
            }
            button.Click += (sender, args) =>
            {
                Result = result;
                // A progress dialog stays open until its controller closes it.
                if (Progress.Visibility != Visibility.Visible) Close();
            };
            buttons.Children.Add(button);
        }
    }
}
