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

    public sealed partial class IndexingWindow : MetroWindow
    {
        private MainViewModel viewModel;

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
            int taskCount = IndexTools.NumberOfActiveTasks;
            if (taskCount > 0)
            {
                viewModel.IsRunningIndexer = true;
                viewModel.NumRunningIndexer = StringDecoder.GetString(-694656101) + taskCount.ToString();
                string indexingLibraries = string.Empty;
                foreach (KeyValuePair<string, bool> item in IndexTools.NamesOfIndexingLibs)
                {
                    indexingLibraries = indexingLibraries + Environment.NewLine + item.Key;
                }

                viewModel.NameRunningIndexer = indexingLibraries;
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

        void OnStopClick(object sender, RoutedEventArgs e)
        {
            if (IndexTools.Indexing)
            {
                IndexTools.InterruptIndexing();
            }
        }
    }
}
