using System.Windows;
using System.Windows.Controls;
using SnapTray.Core;

namespace SnapTray.UI;

public sealed partial class BasketWindow
{
    /// <summary>
    /// The basket's own drag (its ids under "SnapTray.Selection") reorders: the dragged items move,
    /// in their current order, before the card under the drop point. Like Move, this is refused
    /// while busy, filtering or in the trash. Files dropped from elsewhere are imported.
    /// </summary>
    void ImportDrop(object sender, DragEventArgs e)
    {
        if (busy) return;
        e.Handled = true;
        if (e.Data.GetData("SnapTray.Selection") is string[] ids)
        {
            if (trash || Filtering) return;
            if (list.InputHitTest(e.GetPosition(list)) is not DependencyObject source || ItemsControl.ContainerFromElement(list, source) is not ListBoxItem { Tag: CaptureItem target }) return;
            var moving = ids.ToHashSet();
            if (moving.Contains(target.Id)) return;
            var active = app.Store.Items.Where(i => !i.DeletedUtc.HasValue).Select(i => i.Id).ToList();
            var order = active.Where(id => !moving.Contains(id)).ToList();
            order.InsertRange(order.IndexOf(target.Id), active.Where(moving.Contains));
            try { app.Store.Reorder(order); Refresh(); } catch (Exception ex) { Theme.Error(this, ex); }
        }
        else if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0) { trash = false; search.Clear(); ImportFiles(files); }
    }
}
