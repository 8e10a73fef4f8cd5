// Stand-in for the GongSolutions.Wpf.DragDrop package: attached properties that let an items control hand its items to a drop handler, over WPF's own drag and drop.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using GongSolutions.Wpf.DragDrop.Utilities;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>What is being dragged.</summary>
    public interface IDropInfo
    {
        /// <summary>The dragged item (or list of items) from a drag source, or the raw data object of an outside drag such as files.</summary>
        object Data { get; }
        /// <summary>Set by the handler in DragOver; None refuses the drop.</summary>
        DragDropEffects Effects { get; set; }
    }

    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    internal sealed class DropInfo : IDropInfo
    {
        public DropInfo(DragEventArgs e)
        {
            Data = e.Data.GetDataPresent(DragDrop.DataFormat) ? e.Data.GetData(DragDrop.DataFormat) : e.Data;
            Effects = DragDropEffects.None;
        }

        public object Data { get; }
        public DragDropEffects Effects { get; set; }
    }

    public static class DragDrop
    {
        internal const string DataFormat = "GongSolutions.Wpf.DragDrop";

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop),
            new PropertyMetadata(false, OnIsDragSourceChanged));
        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop),
            new PropertyMetadata(false, OnIsDropTargetChanged));
        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));
        private static readonly DependencyProperty DragStartProperty = DependencyProperty.RegisterAttached("DragStart", typeof(Point?), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement target) { return (bool)target.GetValue(IsDragSourceProperty); }
        public static void SetIsDragSource(UIElement target, bool value) { target.SetValue(IsDragSourceProperty, value); }
        public static bool GetIsDropTarget(UIElement target) { return (bool)target.GetValue(IsDropTargetProperty); }
        public static void SetIsDropTarget(UIElement target, bool value) { target.SetValue(IsDropTargetProperty, value); }
        public static IDropTarget GetDropHandler(UIElement target) { return (IDropTarget)target.GetValue(DropHandlerProperty); }
        public static void SetDropHandler(UIElement target, IDropTarget value) { target.SetValue(DropHandlerProperty, value); }

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= DragSourceOnMouseDown;
            element.PreviewMouseMove -= DragSourceOnMouseMove;
            if (!(bool)e.NewValue) return;
            element.PreviewMouseLeftButtonDown += DragSourceOnMouseDown;
            element.PreviewMouseMove += DragSourceOnMouseMove;
        }

        private static void DragSourceOnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var element = (UIElement)sender;
            element.SetValue(DragStartProperty, (e.OriginalSource as DependencyObject)?.GetVisualAncestor<ListBoxItem>() == null ? (Point?)null : e.GetPosition(element));
        }

        private static void DragSourceOnMouseMove(object sender, MouseEventArgs e)
        {
            var element = (UIElement)sender;
            var start = (Point?)element.GetValue(DragStartProperty);
            if (start == null || e.LeftButton != MouseButtonState.Pressed) return;
            Vector moved = e.GetPosition(element) - start.Value;
            if (System.Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && System.Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            element.SetValue(DragStartProperty, null);
            var listBox = sender as ListBox;
            if (listBox == null || listBox.SelectedItems.Count == 0) return;
            // One selected item travels as itself, several as a list.
            object data = listBox.SelectedItems.Count == 1 ? listBox.SelectedItem : new ArrayList(listBox.SelectedItems);
            System.Windows.DragDrop.DoDragDrop(listBox, new DataObject(DataFormat, data), DragDropEffects.Copy | DragDropEffects.Move);
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.AllowDrop = (bool)e.NewValue;
            element.PreviewDragEnter -= DropTargetOnDragOver;
            element.PreviewDragOver -= DropTargetOnDragOver;
            element.PreviewDrop -= DropTargetOnDrop;
            if (!(bool)e.NewValue) return;
            element.PreviewDragEnter += DropTargetOnDragOver;
            element.PreviewDragOver += DropTargetOnDragOver;
            element.PreviewDrop += DropTargetOnDrop;
        }

        private static void DropTargetOnDragOver(object sender, DragEventArgs e)
        {
            IDropTarget handler = GetDropHandler((UIElement)sender);
            if (handler == null) return;
            var dropInfo = new DropInfo(e);
            handler.DragOver(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = true;
        }

        private static void DropTargetOnDrop(object sender, DragEventArgs e)
        {
            IDropTarget handler = GetDropHandler((UIElement)sender);
            if (handler == null) return;
            var dropInfo = new DropInfo(e);
            handler.DragOver(dropInfo);
            if (dropInfo.Effects != DragDropEffects.None) handler.Drop(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = true;
        }
    }
}
