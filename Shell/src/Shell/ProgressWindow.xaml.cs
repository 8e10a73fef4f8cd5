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

    public sealed partial class ProgressWindow : MetroWindow, IProgressWindow
    {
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
    }
}
