namespace Shell
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Effects;
    using System.Windows.Threading;
    using System.Text;
    using System.Windows.Markup;

    using Allanex;
    using Allanex.Client;

    using MahApps.Metro.Controls;

    public sealed class IndexingWindow : MetroWindow, IComponentConnector
    {
        private MainViewModel viewModel;

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.dialogWindow = ((IndexingWindow)(target));
                    this.dialogWindow.Closing += new System.ComponentModel.CancelEventHandler(this.OnWindowClosing);
                    return;
                case 2:
                    this.statusPanel = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 3:
                    this.indicatorViewbox = ((System.Windows.Controls.Viewbox)(target));
                    return;
                case 4:
                    this.loadingIndicator = ((LoadingIndicators.WPF.LoadingIndicator)(target));
                    return;
                case 5:
                    this.statusLabel = ((System.Windows.Controls.Label)(target));
                    return;
                case 6:
                    this.stopButton = ((System.Windows.Controls.Button)(target));
                    this.stopButton.Click += new System.Windows.RoutedEventHandler(this.OnStopClick);
                    return;
                case 7:
                    this.contentGrid = ((System.Windows.Controls.Grid)(target));
                    return;
                case 8:
                    this.libraryList = ((System.Windows.Controls.ListBox)(target));
                    return;
                case 9:
                    this.nameList = ((System.Windows.Controls.ListBox)(target));
                    return;
                default:
                    this.contentLoaded = true;
                    return;
            }
        }

        internal IndexingWindow dialogWindow;

        internal StackPanel statusPanel;

        internal Viewbox indicatorViewbox;

        internal LoadingIndicators.WPF.LoadingIndicator loadingIndicator;

        internal System.Windows.Controls.Label statusLabel;

        internal Button stopButton;

        internal System.Windows.Controls.Grid contentGrid;

        internal ListBox libraryList;

        internal ListBox nameList;

        private bool contentLoaded;

        public IndexingWindow(MainViewModel model)
        {
            viewModel = model;
            DataContext = model;
            InitializeComponent();
            DispatcherTimer dispatcherTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.DataBind, delegate(object sender, EventArgs e)
            {
            }, base.Dispatcher);
            dispatcherTimer.Tick += delegate(object sender, EventArgs e)
            {
                RefreshIndexerStatus();
            };
        }

        public void RefreshIndexerStatus()
        {
            int num = IndexTools.NumberOfActiveTasks;
            if (num > 0)
            {
                viewModel.IsRunningIndexer = true;
                viewModel.NumRunningIndexer = StringDecoder.GetString(-694656101) + num.ToString();
                string text = string.Empty;
                foreach (KeyValuePair<string, bool> item in IndexTools.NamesOfIndexingLibs)
                {
                    text = text + Environment.NewLine + item.Key;
                }

                viewModel.NameRunningIndexer = text;
            }
            else
            {
                viewModel.IsRunningIndexer = false;
            }
        }

        void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            base.Hide();
            args.Cancel = true;
        }

        void OnStopClick(object obj, RoutedEventArgs eventArg)
        {
            if (IndexTools.Indexing)
            {
                IndexTools.InterruptIndexing();
            }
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
            Uri resourceLocator = new Uri(StringDecoder.GetString(-694656120), UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }
    }
}
