// Stand-in for the LoadingIndicators.WPF package: a busy indicator, drawn as an indeterminate progress bar, shown while IsActive is set.
using System.Windows;
using System.Windows.Controls;

namespace LoadingIndicators.WPF
{
    public class LoadingIndicator : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(LoadingIndicator),
            new PropertyMetadata(true, (d, e) => ((LoadingIndicator)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public LoadingIndicator()
        {
            IsIndeterminate = true;
            MinWidth = 40;
            MinHeight = 6;
        }

        public bool IsActive { get { return (bool)GetValue(IsActiveProperty); } set { SetValue(IsActiveProperty, value); } }
    }
}
