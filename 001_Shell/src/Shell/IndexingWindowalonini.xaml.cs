namespace Shell
{
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Markup;

    using MahApps.Metro.Controls;

    using LoadingIndicators.WPF;

    using Application = System.Windows.Application;
    using System.Windows.Controls;

    public sealed class ProgressWindow : MetroWindow, ap, IComponentConnector
    {
        internal TextBlock messageText;
        internal MetroProgressBar progressBar;
        internal TextBlock statusText;

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.messageText = (TextBlock)target;
                    break;
                case 2:
                    this.progressBar = (MetroProgressBar)target;
                    break;
                case 3:
                    this.statusText = (TextBlock)target;
                    break;
                default:
                    this.contentLoaded = true;
                    break;
            }
        }

        private bool contentLoaded;

        public ProgressWindow()
        {
            InitializeComponent();
        }

        public void SetMessage(string message)
        {
            base.Dispatcher.Invoke(delegate
            {
                messageText.Text = message;
            });
            return;
        }

        public void CloseWindow()
        {
            base.Dispatcher.Invoke(Close);
            return;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (contentLoaded)
            {
                return;
            }

            contentLoaded = true;
            Uri resourceLocator = new Uri(StringDecoder.GetString(-694663466), UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }
    }
}
