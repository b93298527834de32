using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;

namespace Priderel.Windows.Native;

/// <summary>The Windows share sheet for one file, over a window of ours.</summary>
public static class ShareSheet
{
    /// <summary>False when the file cannot be read or the sheet cannot be shown.</summary>
    public static async Task<bool> ShowAsync(nint window, string path)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            var manager = DataTransferManagerInterop.GetForWindow(window);
            // The sheet asks once per showing; the handler leaves with the answer, so a later share offers its own file only.
            TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? fill = null;
            fill = (sender, e) =>
            {
                sender.DataRequested -= fill;
                e.Request.Data.Properties.Title = file.Name;
                e.Request.Data.SetStorageItems(new[] { file });
            };
            manager.DataRequested += fill;
            DataTransferManagerInterop.ShowShareUIForWindow(window);
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return false;
        }
    }
}
