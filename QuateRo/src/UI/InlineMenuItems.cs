/*
 * Expands a list into sibling menu entries. The element itself stays collapsed inside a MenuItem
 * or ContextMenu, and for each item of InlineItemsSource it inserts a MenuItem with that item as
 * DataContext into the parent's Items, right after itself. Loading hooks the parent; unloading
 * unhooks it and removes the inserted entries. A change to the source, or a new parent, rebuilds
 * the entries at once if the parent is open, and otherwise marks them dirty so they are rebuilt
 * when it next opens.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.Collections.Specialized;

namespace QuateRo.UI
{
    public class InlineMenuItems : MenuItem
    {
        /// <summary>
        /// A source implementing INotifyCollectionChanged is followed for changes; a plain IList is
        /// only read when entries are rebuilt.
        /// </summary>
        public static readonly DependencyProperty InlineItemsSourceProperty =
                DependencyProperty.Register("InlineItemsSource", typeof(IList), typeof(InlineMenuItems),
                new UIPropertyMetadata(null,
                    (s,e) => ((InlineMenuItems)s).OnInlineItemsSourceChanged(e)));

        public IList InlineItemsSource
        {
            get { return (IList)GetValue(InlineItemsSourceProperty); }
            set { SetValue(InlineItemsSourceProperty, value); }
        }

        static InlineMenuItems() {
            // Collapsed by default so the placeholder entry itself never shows in the menu.
            VisibilityProperty.OverrideMetadata(
                typeof(InlineMenuItems),
                new FrameworkPropertyMetadata(Visibility.Collapsed));
        }

        /// <summary>
        /// The entries this element inserted, so exactly these can be taken out of the parent
        /// again.
        /// </summary>
        List<MenuItem> menuItems = new List<MenuItem>();

        object parent;
        ItemCollection parentItems;
        /// <summary>
        /// True when the inserted entries may no longer match the source or the parent.
        /// </summary>
        bool areItemsDirty;
        
        public InlineMenuItems()
        {
            Loaded += Self_Loaded;
            Unloaded += Self_Unloaded;
        }

        private void Self_Loaded(object sender, RoutedEventArgs e)
        {
            var parent = this.Parent;

            // Any other logical parent throws, because only these two supply the Items and open
            // events used here.
            if (!(parent is MenuItem) && !(parent is ContextMenu))
            {
                throw new InvalidOperationException("Parent must be a MenuItem or ContextMenu");
            }

            HookParent(parent);
        }

        private void Self_Unloaded(object sender, RoutedEventArgs e)
        {
            HookParent(null);
        }

        private void HookParent(object parent)
        {
            // The same parent again is a no-op, so repeated Loaded events don't duplicate entries.
            if (parent == this.parent) { return; }

            // Entries come out of the old parent's Items before parentItems is cleared, because
            // RemoveItems works through parentItems.
            RemoveItems();
            parentItems = null;

            if (this.parent != null)
            {
                if (this.parent is ContextMenu)
                {
                    ((ContextMenu)this.parent).Opened -= parent_SubmenuOpened;
                }
                else
                {
                    ((MenuItem)this.parent).SubmenuOpened -= parent_SubmenuOpened;
                }
            }

            if (parent != null)
            {
                if (parent is ContextMenu)
                {
                    var contextMenu = parent as ContextMenu;
                    contextMenu.Opened += parent_SubmenuOpened;
                    parentItems = contextMenu.Items;
                }
                else
                {
                    var menuItem = parent as MenuItem;
                    menuItem.SubmenuOpened += parent_SubmenuOpened;
                    parentItems = menuItem.Items;
                }
            }

            this.parent = parent;
            // Rebuilt on the next open of the new parent.
            areItemsDirty = true;
        }

        private bool ParentIsOpen() {
            if (parent == null) { return false; }
            var ctxMenu = parent as ContextMenu;
            if (ctxMenu != null)
            {
                return ctxMenu.IsOpen;
            }

            // A parent that is not a ContextMenu must be a MenuItem, since Self_Loaded allows no
            // other.
            return ((MenuItem)parent).IsSubmenuOpen;
        }

        private void parent_SubmenuOpened(object sender, RoutedEventArgs e) {
            if (areItemsDirty) {
                ReloadItems();
            }
        }

        private void OnInlineItemsSourceChanged(DependencyPropertyChangedEventArgs e)
        {
            var incc = e.OldValue as INotifyCollectionChanged;
            if (incc != null)
            {
                incc.CollectionChanged -= incc_CollectionChanged;
            }

            incc = e.NewValue as INotifyCollectionChanged;
            if (incc != null)
            {
                incc.CollectionChanged += incc_CollectionChanged;
            }

            if (ParentIsOpen())
            {
                ReloadItems();
            }
            else
            {
                areItemsDirty = true;
            }
        }

        private void incc_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ParentIsOpen())
            {
                ReloadItems();
            }
            else
            {
                areItemsDirty = true;
            }
        }

        private void ReloadItems()
        {
            // Not attached to a parent, so there is nothing to insert into.
            if (parentItems == null) { return; }

            RemoveItems();

            var items = InlineItemsSource;
            if (items == null)
            {
                // A null source leaves the entries removed and areItemsDirty unchanged, so the
                // next open tries again.
                return;
            }

            // Example: with this element at index 2 and three source items, the new entries go to
            // indexes 3, 4 and 5 in source order.
            var index = parentItems.IndexOf(this);
            MenuItem newItem;
            foreach (var item in items)
            {
                newItem = new MenuItem { DataContext = item };
                UiHelpers.BindProperties(newItem, this, "Style");
                parentItems.Insert(++index, newItem);
                menuItems.Add(newItem);
            }

            areItemsDirty = false;
        }

        private void RemoveItems()
        {
            menuItems.ForEach(i => parentItems.Remove(i));
            menuItems.Clear();
        }
    }
}
