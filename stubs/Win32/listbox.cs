// Managed half of the Win32 stand-in (see win32.c): LB_SETITEMHEIGHT done on Mono's own ListBox,
// which keeps its item heights in a private table keyed by the item (not by the index, as Windows
// does) and lays itself out in the private LayoutListBox. win32.c calls Set through Mono's
// embedding API.
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

static class ListBoxItemHeight {
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    static Hashtable Heights(ListBox box) =>
        (Hashtable)typeof(ListBox).GetField("item_heights", Private).GetValue(box);

    static void Set(IntPtr window, int index, int height) {
        var box = Control.FromHandle(window) as ListBox;
        if (box == null || index < 0 || index >= box.Items.Count) return;
        // Windows forgets a height with its item, and all of them when the list is emptied, so
        // that the item at that index is measured again; Mono keeps them with the item object.
        // Removing first keeps a single subscription per list box.
        var itemsChanged = typeof(ListBox.ObjectCollection).GetEvent("UIACollectionChanged", Private);
        var forget = new object[] { new CollectionChangeEventHandler(Forget) };
        itemsChanged.GetRemoveMethod(true).Invoke(box.Items, forget);
        itemsChanged.GetAddMethod(true).Invoke(box.Items, forget);
        Heights(box)[box.Items[index]] = height;
        typeof(ListBox).GetMethod("LayoutListBox", Private).Invoke(box, null);
        box.Invalidate();
    }

    static void Forget(object box, CollectionChangeEventArgs change) {
        if (change.Action == CollectionChangeAction.Refresh) Heights((ListBox)box).Clear();
        if (change.Action == CollectionChangeAction.Remove) Heights((ListBox)box).Remove(change.Element);
    }
}
