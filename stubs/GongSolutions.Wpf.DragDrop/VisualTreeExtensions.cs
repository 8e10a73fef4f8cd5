// Stand-in for the GongSolutions.Wpf.DragDrop package's utilities: finding the element around a point of the visual tree.
using System.Windows;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop.Utilities
{
    public static class VisualTreeExtensions
    {
        /// <summary>The element itself or its nearest visual ancestor of the given type, or null.</summary>
        public static T GetVisualAncestor<T>(this DependencyObject d) where T : class
        {
            while (d != null && !(d is T))
            {
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return d as T;
        }
    }
}
