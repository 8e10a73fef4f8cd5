// Stand-in for the MahApps.Metro package (1.x API shape): the window and controls the program names, drawn as plain WPF controls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>The program's window base; the dialogs of MahApps.Metro.Controls.Dialogs open over it.</summary>
    public class MetroWindow : Window
    {
    }

    /// <summary>A panel that is shown while IsOpen is set, and closes itself after AutoCloseInterval milliseconds when IsAutoCloseEnabled.</summary>
    public class Flyout : HeaderedContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(Flyout),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((Flyout)d).UpdateState()));
        public static readonly DependencyProperty IsAutoCloseEnabledProperty = DependencyProperty.Register(nameof(IsAutoCloseEnabled), typeof(bool), typeof(Flyout),
            new PropertyMetadata(false, (d, e) => ((Flyout)d).UpdateState()));
        public static readonly DependencyProperty AutoCloseIntervalProperty = DependencyProperty.Register(nameof(AutoCloseInterval), typeof(long), typeof(Flyout),
            new PropertyMetadata(5000L, (d, e) => ((Flyout)d).UpdateState()));

        private readonly DispatcherTimer autoCloseTimer;

        public Flyout()
        {
            Visibility = Visibility.Collapsed;
            autoCloseTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher);
            autoCloseTimer.Tick += (sender, args) => { autoCloseTimer.Stop(); IsOpen = false; };
        }

        public bool IsOpen { get { return (bool)GetValue(IsOpenProperty); } set { SetValue(IsOpenProperty, value); } }
        public bool IsAutoCloseEnabled { get { return (bool)GetValue(IsAutoCloseEnabledProperty); } set { SetValue(IsAutoCloseEnabledProperty, value); } }
        public long AutoCloseInterval { get { return (long)GetValue(AutoCloseIntervalProperty); } set { SetValue(AutoCloseIntervalProperty, value); } }

        private void UpdateState()
        {
            Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
            autoCloseTimer.Stop();
            if (IsOpen && IsAutoCloseEnabled)
            {
                autoCloseTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1L, AutoCloseInterval));
                autoCloseTimer.Start();
            }
        }
    }

    /// <summary>An on/off switch, drawn as a check box.</summary>
    public class ToggleSwitch : CheckBox
    {
    }

    /// <summary>A busy indicator that spins (an indeterminate bar here) while IsActive is set.</summary>
    public class ProgressRing : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(true, (d, e) => ((ProgressRing)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public ProgressRing()
        {
            IsIndeterminate = true;
            MinWidth = 40;
            MinHeight = 6;
        }

        public bool IsActive { get { return (bool)GetValue(IsActiveProperty); } set { SetValue(IsActiveProperty, value); } }
    }

    /// <summary>The flat progress bar.</summary>
    public class MetroProgressBar : ProgressBar
    {
    }
}
