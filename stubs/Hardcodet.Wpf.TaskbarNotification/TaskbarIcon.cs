// Stand-in for the Hardcodet.Wpf.TaskbarNotification package: a WPF element that puts a Windows Forms NotifyIcon in the notification area.
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info
    }

    /// <summary>
    /// The tray icon: shown while the element is Visible, its tooltip is ToolTipText, a double click runs
    /// DoubleClickCommand and a right click opens the element's ContextMenu.
    /// </summary>
    public class TaskbarIcon : FrameworkElement
    {
        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(nameof(ToolTipText), typeof(string), typeof(TaskbarIcon),
            new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d).UpdateText((string)e.NewValue)));
        public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register(nameof(DoubleClickCommand), typeof(ICommand), typeof(TaskbarIcon));

        private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon { Icon = SystemIcons.Application };

        static TaskbarIcon()
        {
            VisibilityProperty.OverrideMetadata(typeof(TaskbarIcon), new PropertyMetadata(Visibility.Visible,
                (d, e) => ((TaskbarIcon)d).notifyIcon.Visible = (Visibility)e.NewValue == Visibility.Visible));
        }

        public TaskbarIcon()
        {
            notifyIcon.DoubleClick += (sender, args) =>
            {
                ICommand command = DoubleClickCommand;
                if (command != null && command.CanExecute(null)) command.Execute(null);
            };
            notifyIcon.MouseUp += (sender, args) =>
            {
                if (args.Button != Forms.MouseButtons.Right || ContextMenu == null) return;
                ContextMenu.DataContext = DataContext;
                ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                ContextMenu.IsOpen = true;
            };
            notifyIcon.Visible = Visibility == Visibility.Visible;
            Dispatcher.ShutdownStarted += (sender, args) => { notifyIcon.Visible = false; notifyIcon.Dispose(); };
        }

        public string ToolTipText { get { return (string)GetValue(ToolTipTextProperty); } set { SetValue(ToolTipTextProperty, value); } }
        public ICommand DoubleClickCommand { get { return (ICommand)GetValue(DoubleClickCommandProperty); } set { SetValue(DoubleClickCommandProperty, value); } }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            notifyIcon.ShowBalloonTip(5000, title ?? string.Empty, string.IsNullOrEmpty(message) ? " " : message, Forms.ToolTipIcon.Info);
        }

        private void UpdateText(string text)
        {
            // The notification area takes at most 63 characters.
            text = text ?? string.Empty;
            notifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }
    }
}
