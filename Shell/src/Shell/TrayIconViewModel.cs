/*
 * View model for the notification-area icon: it exposes the icon's visibility, its tooltip text
 * and commands to show, hide and exit. Setters store the new value at once, but they raise
 * PropertyChanged later through the application dispatcher, so listeners are told on the UI thread
 * even when a setter runs on another thread. The show and hide commands read MainWindow2.IsShown
 * to decide whether they can run.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Shell
{
    public sealed class TrayIconViewModel : INotifyPropertyChanged
    {
        private Visibility showNotifyIcon;
        private string toolTipText;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The event is copied to a local first, so a handler removed on another thread between
            // the null check and the call cannot cause a NullReferenceException.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public Visibility ShowNotifyIcon
        {
            get { return showNotifyIcon; }
            set
            {
                // An unchanged value raises no notification, so repeated equal assignments queue
                // no dispatcher work.
                if (showNotifyIcon != value)
                {
                    showNotifyIcon = value;
                    // BeginInvoke queues the notification and returns, so the setter does not wait
                    // for bindings to update; Application.Current must exist when the setter runs.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                                                          {
                                                                              OnPropertyChanged(StringDecoder.GetString(-694623851));
                                                                          }));
                }
            }
        }

        public string ttext
        {
            get { return toolTipText; }
            set
            {
                if (toolTipText != value)
                {
                    toolTipText = value;
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                                                          {
                                                                              // Bindings update only if this raised name matches
                                                                              // the property name they bind to.
                                                                              OnPropertyChanged(StringDecoder.GetString(-694623858));
                                                                          }));
                }
            }
        }

        public ICommand ShowWindowCommand
        {
            get
            {
                // Each get builds a new command whose CanExecute reads IsShown when queried, so
                // show is enabled only while the window is hidden and hide only while it is shown.
                return new DelegateCommand
                {
                    CanExecuteFunc = () => !MainWindow2.IsShown,
                    CommandAction  = () => Application.Current.MainWindow.Show()
                };
            }
        }

        public ICommand HideWindowCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => MainWindow2.IsShown,
                    CommandAction  = () => Application.Current.MainWindow.Hide()
                };
            }
        }

        public ICommand ExitApplicationCommand
        {
            get { return new DelegateCommand { CommandAction = () => { Application.Current.Shutdown(); } }; }
        }
    }
}
