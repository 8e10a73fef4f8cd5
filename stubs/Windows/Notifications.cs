// Stand-in for the WinRT Windows.UI.Notifications types: a toast is shown as a balloon of a notification-area icon.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        internal XmlDocument Content { get; }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier()
        {
            return new ToastNotifier();
        }
    }

    public sealed class ToastNotifier
    {
        private const int ShowMilliseconds = 5000;

        /// <summary>The toast's first text element is the title, the others the message.</summary>
        public void Show(ToastNotification notification)
        {
            string[] texts = notification.Content.Document.GetElementsByTagName("text").Cast<global::System.Xml.XmlNode>().Select(n => n.InnerText).ToArray();
            string title = texts.FirstOrDefault() ?? string.Empty;
            string message = string.Join(Environment.NewLine, texts.Skip(1));
            var icon = new NotifyIcon { Icon = SystemIcons.Information, Visible = true };
            icon.BalloonTipClosed += (sender, args) => icon.Dispose();
            icon.ShowBalloonTip(ShowMilliseconds, title, string.IsNullOrEmpty(message) ? title : message, ToolTipIcon.Info);
            var timer = new Timer { Interval = ShowMilliseconds * 2 };
            timer.Tick += (sender, args) => { timer.Dispose(); icon.Dispose(); };
            timer.Start();
        }
    }
}
