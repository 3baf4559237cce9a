/*
 * Extension methods that walk up the visual tree. GetVisualParent returns the VisualTreeHelper
 * parent only when it is a FrameworkElement, and GetVisualAncestors lazily yields parents one by
 * one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace braravex.w7p.mtsbalance
{
    static class TreeHelpers
    {
        public static IEnumerable<FrameworkElement>GetVisualAncestors(this FrameworkElement node)
        {
            var parent = node.GetVisualParent();
            // The walk stops at the first parent that is null or not a FrameworkElement, since the
            // as cast returns null.
            while (parent != null)
            {
                yield return parent;
                parent = parent.GetVisualParent();
            }
        }

        public static FrameworkElement GetVisualParent(this FrameworkElement node)
        {
            return VisualTreeHelper.GetParent(node) as FrameworkElement;
        }
        
    }
}
