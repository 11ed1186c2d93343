/*
 * Lets mouse-wheel scrolling pass from an inner control to the nearest enclosing ScrollViewer once
 * the inner one has nothing left to scroll. Setting Enabled to true subscribes the element's
 * PreviewMouseWheel, and false unsubscribes it. Because that event tunnels through the element for
 * wheel input over any descendant, one setting covers the whole subtree. When the inner viewer
 * cannot move in the wheel's direction, the handler consumes the event and raises MouseWheel on
 * the outer ScrollViewer instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PrinterRepairAssistant.Utils
{
    /// <summary>
    /// 滚轮透传到外层 ScrollViewer：
    /// 内层（如无滚动须的日志 TextBox）忽略滚轮并由父级继续冒泡。
    /// 附加属性会作用于子树，避免易漏什么新控件。
    /// </summary>
    public static class WheelForward
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached(
                "Enabled",
                typeof(bool),
                typeof(WheelForward),
                new PropertyMetadata(false, OnEnabledChanged));

        public static void SetEnabled(DependencyObject element, bool value)
        {
            element.SetValue(EnabledProperty, value);
        }

        public static bool GetEnabled(DependencyObject element)
        {
            return (bool)element.GetValue(EnabledProperty);
        }

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement el = d as UIElement;
            // Only UIElements carry the wheel event, so other objects are ignored.
            if (el == null)
                return;
            if ((bool)e.NewValue)
                el.PreviewMouseWheel += OnPreviewMouseWheel;
            else
                el.PreviewMouseWheel -= OnPreviewMouseWheel;
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            UIElement el = sender as UIElement;
            // Skips events already handled by an earlier preview handler.
            if (el == null || e.Handled)
                return;

            ScrollViewer inner = el as ScrollViewer ?? FindChild<ScrollViewer>(el);
            // While the element or its first descendant ScrollViewer can still move, the event is
            // left alone and scrolls normally.
            if (inner != null && CanScroll(inner, e.Delta))
                return;

            ScrollViewer outer = FindParent<ScrollViewer>(el);
            if (outer == null || outer == inner)
                return;

            // Marking the preview handled stops the inner control's own wheel handling. The new
            // MouseWheel event makes the outer ScrollViewer scroll by the same delta.
            e.Handled = true;
            outer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = el
            });
        }

        private static bool CanScroll(ScrollViewer sv, int delta)
        {
            if (sv.ScrollableHeight <= 0)
                return false;
            // A negative delta scrolls down. The 0.5 margin absorbs fractional offsets: with
            // ScrollableHeight 200 and offset 199.8, scrolling down reports false and the wheel is
            // forwarded.
            if (delta <= 0)
                return sv.VerticalOffset < sv.ScrollableHeight - 0.5;
            return sv.VerticalOffset > 0.5;
        }

        private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;
            int n = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                // Searches depth-first in visual child order and returns the first match.
                T hit = child as T ?? FindChild<T>(child);
                if (hit != null)
                    return hit;
            }
            return null;
        }

        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject p = child;
            while (p != null)
            {
                // Starts from the parent, so the element itself is never returned.
                p = VisualTreeHelper.GetParent(p);
                T hit = p as T;
                if (hit != null)
                    return hit;
            }
            return null;
        }
    }
}
