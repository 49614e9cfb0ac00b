/*
 * Walks the WPF visual tree in several ways: a node's direct children, all descendants
 * depth-first, the bindings set on FrameworkElements beneath a root, and the nearest ancestor of a
 * given type. The enumerations are lazy iterators, so the tree is read only as the caller consumes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BrabeLia.Scope.ScopeApp.Helpers {
    // http://blogs.msdn.com/b/wpfsdk/archive/2006/10/26/uncommon-wpf-control-practices--manipulating-rows-and-cells-in-a-datagrid.aspx
    public static class DependencyObjectExtensions {
        public static IEnumerable<DependencyObject> GetVisualChildren(this DependencyObject parent) {
            // Children are fetched by index from 0 to GetChildrenCount minus 1; a node without
            // visual children yields an empty sequence.
            return Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(parent))
                    .Select(i => VisualTreeHelper.GetChild(parent, i));
        }

        public static IEnumerable<DependencyObject> GetVisualDescendants(this DependencyObject root) {
            return root.GetVisualDescendants(_ => true);
        }

        /// <summary>
        /// The root is always yielded, even if the predicate would reject it. A rejected child's
        /// whole subtree is skipped. Children are pushed in order, so later siblings come out of
        /// the stack before earlier ones.
        /// </summary>
        public static IEnumerable<DependencyObject> GetVisualDescendants(this DependencyObject root, Func<DependencyObject, bool> predicate) {
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Any()) {
                DependencyObject current = stack.Pop();
                yield return current;
                foreach (DependencyObject child in current.GetVisualChildren().Where(predicate)) {
                    stack.Push(child);
                }
            }
        }

        public static IEnumerable<BindingExpression> GetAllBindings(this DependencyObject root) {
            // Since the predicate prunes subtrees, elements below a non-FrameworkElement node are
            // never searched.
            var visuals = root.GetVisualDescendants(n => n is FrameworkElement);
            foreach (var visual in visuals) {
                var props = visual.GetLocalValueEnumerator();
                while (props.MoveNext()) {
                    var property = props.Current.Property;
                    if (BindingOperations.IsDataBound(visual, property)) {
                        // A data-bound local value that is not a BindingExpression yields null
                        // here.
                        yield return props.Current.Value as BindingExpression;
                    }
                }
            }
        }

        /// <summary>
        /// The element itself is tested first, so it is returned if it is already a T; null when no
        /// ancestor matches.
        /// </summary>
        public static T FindVisualParent<T>(this DependencyObject element) where T : DependencyObject {
            while (element != null) {
                var parent = element as T;
                if (parent != null) {
                    return parent;
                }
                element = VisualTreeHelper.GetParent(element);
            }
            return null;
        }
    }
}
