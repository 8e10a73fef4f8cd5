// Stand-in for the LoadingIndicators.WPF package: a busy indicator shown while IsActive is set, drawn as the MahApps.Metro stand-in's ProgressRing.
using MahApps.Metro.Controls;

namespace LoadingIndicators.WPF
{
    public class LoadingIndicator : ProgressRing
    {
    }
}
