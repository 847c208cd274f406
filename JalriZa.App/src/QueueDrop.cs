/*
 * Turns a drop into a list of file paths, rejecting the whole drop if any item is not a supported
 * file.
 */
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using JalriZa.Core;

namespace JalriZa.App;

internal static class QueueDrop
{
    public static async Task<string[]> ReadPaths(DragEventArgs args)
    {
        // The deferral keeps the drop open across the await, and finally completes it even when
        // validation throws.
        var deferral = args.GetDeferral();
        try
        {
            if (!args.DataView.Contains(StandardDataFormats.StorageItems))
                throw new InvalidOperationException("請拖入本機文件。");
            var items = await args.DataView.GetStorageItemsAsync();
            if (items.Count == 0 || items.Any(f => f is not StorageFile || !FolderDiscovery.Supports(f.Path)))
                throw new InvalidOperationException("請拖入支援的文件；資料夾請使用案件管理匯入。");
            // Paths differing only in case count as duplicates.
            return items.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        finally { deferral.Complete(); }
    }
}
