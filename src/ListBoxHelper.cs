/*
 * Keeps a bound IList and a multi-select ListBox's SelectedItems in step both ways through an
 * attached property. Setting the property wires SelectionChanged to push added and removed items
 * into the list, and the list's CollectionChanged to select or deselect matching ListBox items.
 * Generator status changes, Loaded and an initial pass rebuild the whole selection from the list.
 * Per-ListBox state, a reentrancy flag plus the handler delegates needed for later detaching,
 * lives in private attached properties. Items are matched by reference, then Equals, then a public
 * property named Id.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan
{


    // Plain C# static helper: manage BindableSelectedItems for ListBox with MultiExtended selection.
    public static class ListBoxHelper
    {
        // DependencyProperty declaration
        public static readonly DependencyProperty BindableSelectedItemsProperty =
            DependencyProperty.RegisterAttached(
                "BindableSelectedItems",
                typeof(IList),
                typeof(ListBoxHelper),
                new PropertyMetadata(null, OnBindableSelectedItemsChanged));

        // Private attached properties to store helper state on the ListBox instance
        private static readonly DependencyProperty SuppressSyncProperty =
            DependencyProperty.RegisterAttached("SuppressSync", typeof(bool), typeof(ListBoxHelper), new PropertyMetadata(false));

        /// <summary>
        /// Holds the exact delegate subscribed to the bound collection's CollectionChanged, since a
        /// lambda can only be unsubscribed with the same instance.
        /// </summary>
        private static readonly DependencyProperty BoundCollectionChangedHandlerProperty =
            DependencyProperty.RegisterAttached("BoundCollectionChangedHandler", typeof(NotifyCollectionChangedEventHandler), typeof(ListBoxHelper), new PropertyMetadata(null));

        /// <summary>
        /// Holds the generator StatusChanged lambda for this ListBox so a later property change can
        /// detach it.
        /// </summary>
        private static readonly DependencyProperty GeneratorStatusHandlerProperty =
            DependencyProperty.RegisterAttached("GeneratorStatusHandler", typeof(EventHandler), typeof(ListBoxHelper), new PropertyMetadata(null));

        /// <summary>
        /// Holds the Loaded lambda for this ListBox for the same reason.
        /// </summary>
        private static readonly DependencyProperty LoadedHandlerProperty =
            DependencyProperty.RegisterAttached("LoadedHandler", typeof(RoutedEventHandler), typeof(ListBoxHelper), new PropertyMetadata(null));

        // Accessors
        public static IList GetBindableSelectedItems(DependencyObject obj) => (IList)obj.GetValue(BindableSelectedItemsProperty);
        /// <summary>
        /// Usable from XAML as ListBoxHelper.BindableSelectedItems; each change of value runs
        /// OnBindableSelectedItemsChanged.
        /// </summary>
        public static void SetBindableSelectedItems(DependencyObject obj, IList value) => obj.SetValue(BindableSelectedItemsProperty, value);

        private static void SetSuppressSync(DependencyObject obj, bool value) => obj.SetValue(SuppressSyncProperty, value);
        private static bool GetSuppressSync(DependencyObject obj) => (bool)obj.GetValue(SuppressSyncProperty);

        private static void SetBoundCollectionChangedHandler(DependencyObject obj, NotifyCollectionChangedEventHandler value) => obj.SetValue(BoundCollectionChangedHandlerProperty, value);
        private static NotifyCollectionChangedEventHandler GetBoundCollectionChangedHandler(DependencyObject obj) => (NotifyCollectionChangedEventHandler)obj.GetValue(BoundCollectionChangedHandlerProperty);

        private static void SetGeneratorStatusHandler(DependencyObject obj, EventHandler value) => obj.SetValue(GeneratorStatusHandlerProperty, value);
        private static EventHandler GetGeneratorStatusHandler(DependencyObject obj) => (EventHandler)obj.GetValue(GeneratorStatusHandlerProperty);

        private static void SetLoadedHandler(DependencyObject obj, RoutedEventHandler value) => obj.SetValue(LoadedHandlerProperty, value);
        private static RoutedEventHandler GetLoadedHandler(DependencyObject obj) => (RoutedEventHandler)obj.GetValue(LoadedHandlerProperty);

        // Called when BindableSelectedItems provided/changed on a ListBox
        private static void OnBindableSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only ListBox targets are wired; on any other element the value is stored but nothing
            // happens.
            if (!(d is ListBox listBox))
                return;

            // Detach previous hooks/handlers if any
            listBox.SelectionChanged -= ListBox_SelectionChanged;
            // Removing before adding keeps a single subscription when the property is set again;
            // removing a handler that is not attached does nothing.
            listBox.Unloaded -= ListBox_Unloaded;

            // Unhook old CollectionChanged
            if (e.OldValue is INotifyCollectionChanged oldNotify)
            {
                // The delegate comes from the ListBox's stored state because OldValue alone does
                // not give the subscribed instance.
                var oldHandler = GetBoundCollectionChangedHandler(listBox);
                if (oldHandler != null)
                {
                    oldNotify.CollectionChanged -= oldHandler;
                    SetBoundCollectionChangedHandler(listBox, null);
                }
            }

            // Unhook previous generator status (if any)
            var prevGen = GetGeneratorStatusHandler(listBox);
            // Generator and Loaded handlers are fresh lambdas closing over this ListBox, so the
            // stored instances are the only way to detach them.
            if (prevGen != null)
            {
                listBox.ItemContainerGenerator.StatusChanged -= prevGen;
                SetGeneratorStatusHandler(listBox, null);
            }
            // detach previous Loaded handler if any
            var prevLoaded = GetLoadedHandler(listBox);
            if (prevLoaded != null)
            {
                listBox.Loaded -= prevLoaded;
                SetLoadedHandler(listBox, null);
            }
            // Attach new selection and collection hooks
            listBox.SelectionChanged += ListBox_SelectionChanged;
            listBox.Unloaded += ListBox_Unloaded;

            if (e.NewValue is INotifyCollectionChanged newNotify)
            {
                // The lambda captures the ListBox because CollectionChanged only reports the
                // collection as sender.
                var handler = new NotifyCollectionChangedEventHandler((s, args) => BoundCollection_CollectionChanged(listBox, s, args));
                SetBoundCollectionChangedHandler(listBox, handler);
                newNotify.CollectionChanged += handler;
            }

            // Attach generator status + loaded to sync initially and as UI changes
            var genHandler = new EventHandler((s, args) => SyncSelectedItemsToListBox(listBox));
            SetGeneratorStatusHandler(listBox, genHandler);
            // StatusChanged fires as item containers are regenerated, such as after the Items
            // change, so bound items that had no match earlier get selected once they appear.
            listBox.ItemContainerGenerator.StatusChanged += genHandler;

            var loadedHandler = new RoutedEventHandler((s, args) =>
            {
                // Reattach the collection handler that Unloaded detached.
                var storedHandler = GetBoundCollectionChangedHandler(listBox);
                // Unloaded removed this subscription; the -= before += prevents a double
                // subscription if Loaded fires without a preceding Unloaded.
                if (storedHandler != null && GetBindableSelectedItems(listBox) is INotifyCollectionChanged loadedNotify)
                {
                    loadedNotify.CollectionChanged -= storedHandler;
                    loadedNotify.CollectionChanged += storedHandler;
                }
                // Resyncs as well, since the bound list may have changed while the collection
                // handler was detached.
                SyncSelectedItemsToListBox(listBox);
            });
            SetLoadedHandler(listBox, loadedHandler);
            listBox.Loaded += loadedHandler;

            // Initial sync
            SyncSelectedItemsToListBox(listBox);
        }

        /// <summary>
        /// Only the collection subscription is dropped; SelectionChanged, generator and Loaded
        /// handlers stay on the ListBox itself.
        /// </summary>
        private static void ListBox_Unloaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is ListBox listBox))
                return;

            // Detach so the bound collection does not keep this ListBox alive; Loaded reattaches.
            var handler = GetBoundCollectionChangedHandler(listBox);
            if (handler != null && GetBindableSelectedItems(listBox) is INotifyCollectionChanged notify)
                notify.CollectionChanged -= handler;
        }

        private static void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ListBox listBox))
                return;

            var bound = GetBindableSelectedItems(listBox);
            if (bound == null)
                return;

            // The flag is set while this helper edits either side, so the event raised by its own
            // edit is ignored instead of bouncing back.
            if (GetSuppressSync(listBox))
                return;

            try
            {
                SetSuppressSync(listBox, true);
                foreach (var it in e.RemovedItems.Cast<object>().ToList())
                {
                    // Removal uses the bound list's own matching instance, so an object equal to
                    // the ListBox item only by Id is still removed.
                    var match = FindMatchingItemInCollection(bound, it);
                    if (match != null)
                        bound.Remove(match);
                }

                // Additions run after removals and skip anything already matched, so this path
                // does not add a second copy of an item.
                foreach (var it in e.AddedItems.Cast<object>().ToList())
                {
                    // Kiểm tra đã có trong collection chưa
                    var exists = FindMatchingItemInCollection(bound, it) != null;
                    if (!exists)
                    {
                        // The ListBox's own item object is added, not an Id-equal object from
                        // elsewhere.
                        bound.Add(it); 
                    }
                }
            }
            finally
            {
                // The flag is cleared even if Remove or Add throws, for example on a read-only or
                // fixed-size list.
                SetSuppressSync(listBox, false);
            }
        }

        /// <summary>
        /// Mirrors a change in the bound list onto the ListBox selection, translating each item to
        /// the ListBox's matching item.
        /// </summary>
        private static void BoundCollection_CollectionChanged(ListBox listBox, object sender, NotifyCollectionChangedEventArgs e)
        {
            if (listBox == null) return;
            if (GetSuppressSync(listBox)) return;

            try
            {
                SetSuppressSync(listBox, true);

                // Reset carries no item lists, so the selection is rebuilt from the whole bound
                // list; the return skips the per-item steps but still runs finally.
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    listBox.SelectedItems.Clear();
                    var boundReset = GetBindableSelectedItems(listBox);
                    if (boundReset != null)
                    {
                        foreach (var source in boundReset)
                        {
                            var match = FindMatchingItemInListBox(listBox, source);
                            if (match != null) listBox.SelectedItems.Add(match);
                        }
                    }
                    return;
                }

                // A Replace or Move sets both OldItems and NewItems, so the deselection runs first
                // and the new item ends up selected.
                if (e.OldItems != null)
                {
                    foreach (var old in e.OldItems.Cast<object>().ToList())
                    {
                        var match = FindMatchingItemInListBox(listBox, old);
                        if (match != null && listBox.SelectedItems.Contains(match))
                            listBox.SelectedItems.Remove(match);
                    }
                }

                if (e.NewItems != null)
                {
                    foreach (var added in e.NewItems.Cast<object>().ToList())
                    {
                        var match = FindMatchingItemInListBox(listBox, added);
                        // The Contains check keeps a match from being added twice when the bound
                        // list holds two objects with the same Id.
                        if (match != null && !listBox.SelectedItems.Contains(match))
                            listBox.SelectedItems.Add(match);
                    }
                }
            }
            finally
            {
                SetSuppressSync(listBox, false);
            }
        }

        // Synchronize from bound collection -> ListBox.SelectedItems (used initially and when generator ready)
        private static void SyncSelectedItemsToListBox(ListBox listBox)
        {
            if (listBox == null) return;
            var bound = GetBindableSelectedItems(listBox);
            if (bound == null) return;
            // Skipped while another sync from this helper is already in progress.
            if (GetSuppressSync(listBox)) return;

            try
            {
                SetSuppressSync(listBox, true);
                // Clearing first makes the selection exactly the bound items that have a match,
                // e.g. bound {A, B} with only A in Items selects just A.
                listBox.SelectedItems.Clear();

                foreach (var source in bound)
                {
                    var match = FindMatchingItemInListBox(listBox, source);
                    if (match != null)
                        listBox.SelectedItems.Add(match);
                }
            }
            finally
            {
                SetSuppressSync(listBox, false);
            }
        }

        // Find an item inside ListBox.Items that corresponds to itemFromBound (by reference or equality or Id)
        private static object FindMatchingItemInListBox(ListBox listBox, object itemFromBound)
        {
            // Returns the ListBox's own item for a bound item, or null when none matches;
            // unmatched bound items are simply left unselected.
            if (itemFromBound == null) return null;

            // Thử reference trực tiếp
            foreach (var li in listBox.Items)
            {
                if (li == itemFromBound) return li;
            }

            // Thử so sánh Equals trực tiếp
            foreach (var li in listBox.Items)
            {
                if (object.Equals(li, itemFromBound)) return li;
            }

            // Thử so sánh theo ID
            var id = GetIdValue(itemFromBound);
            if (id != null)
            {
                foreach (var li in listBox.Items)
                {
                    var liId = GetIdValue(li);
                    // Equals on boxed values compares type too, so an int Id of 5 matches another
                    // int 5 but not a long 5.
                    if (liId != null && id.Equals(liId)) return li;
                }
            }

            return null;
        }

        // Find item in IList that corresponds to itemFromListBox
        private static object FindMatchingItemInCollection(IList collection, object itemFromListBox)
        {
            // Same three-stage match as FindMatchingItemInListBox, but searching the bound list
            // for an item that came from the ListBox.
            if (collection == null || itemFromListBox == null) return null;

            // Thử reference trực tiếp
            foreach (var src in collection)
            {
                if (src == itemFromListBox) return src;
            }

            // Thử Equals trực tiếp
            foreach (var src in collection)
            {
                if (object.Equals(src, itemFromListBox)) return src;
            }

            // Thử theo ID
            var id = GetIdValue(itemFromListBox);
            if (id != null)
            {
                foreach (var src in collection)
                {
                    var srcId = GetIdValue(src);
                    if (srcId != null && id.Equals(srcId)) return src;
                }
            }

            return null;
        }


        // Attempt to find an "Id" property via reflection (first public property named "Id")
        private static object GetIdValue(object obj)
        {
            if (obj == null) return null;
            var t = obj.GetType();
            // prefer property named "Id" (case-insensitive)
            var p = t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                     .FirstOrDefault(x => string.Equals(x.Name, "Id", StringComparison.OrdinalIgnoreCase));
            // The name match ignores case, so ID or id also count; with no such property the item
            // can only match by reference or Equals.
            if (p == null) return null;
            // A throwing getter counts as having no Id, so one bad item cannot break the sync.
            try { return p.GetValue(obj, null); }
            catch { return null; }
        }
    }

}
