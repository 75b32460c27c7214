/*
 * Holds the elements declared as its XAML content as logical children only, without adding them to
 * the visual tree or laying them out. Its Children collection keeps the logical tree in step: each
 * insert, remove, replace or clear on the collection adds or removes the matching logical child of
 * the owning container. LogicalChildren enumerates that same collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Windows.Markup;
using System.Collections;

namespace QuateRo.UI
{
    [ContentProperty("Children")]
    public class LogicalContainer : FrameworkElement
    {
        public LogicalContainer() {
            Children = new FrameworkElementCollection(this);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public FrameworkElementCollection Children { get; private set; }

        protected override IEnumerator LogicalChildren {
            get {
                return Children.GetEnumerator();
            }
        }

        /// <summary>
        /// Accepts any non-null object; OnValidate rejects null before the list changes.
        /// </summary>
        public class FrameworkElementCollection : System.Collections.CollectionBase {
            LogicalContainer container;

            internal FrameworkElementCollection(LogicalContainer container) {
                this.container = container;
            }

            public object this[int index] {
                get {
                    return List[index];
                }
                set {
                    List[index] = value;
                }
            }

            public int Add(object element) {
                return List.Add(element);
            }

            public bool Contains(object element) {
                return List.Contains(element);
            }

            public int IndexOf(object element) {
                return List.IndexOf(element);
            }

            public void Remove(object element) {
                List.Remove(element);
            }

            protected override void OnValidate(object value) {
                if (value == null) {
                    throw new ArgumentNullException();
                }
            }

            /// <summary>
            /// Assigning the same instance back to its slot leaves the logical tree untouched
            /// instead of removing and re-adding it.
            /// </summary>
            protected override void OnSet(int index, object oldValue, object newValue) {
                if (!Object.ReferenceEquals(oldValue, newValue)) {
                    container.RemoveLogicalChild(oldValue);
                    container.AddLogicalChild(newValue);
                }
            }

            protected override void OnRemove(int index, object value) {
                container.RemoveLogicalChild(value);
            }

            /// <summary>
            /// CollectionBase runs these hooks before the list changes, so an exception here leaves
            /// the list as it was.
            /// </summary>
            protected override void OnInsert(int index, object value) {
                container.AddLogicalChild(value);
            }

            /// <summary>
            /// Called before the list is emptied, so InnerList still holds every element to detach.
            /// </summary>
            protected override void OnClear() {
                for (int i = 0; i < Count; i++) {
                    container.RemoveLogicalChild(InnerList[i]);
                }
            }
        }
    }
}
