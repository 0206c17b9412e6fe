/*
 * Declares a disposable, titled, indexed set of image items, with remove and rename operations
 * each paired with a flag.
 */
namespace ImgView.Core;

internal interface IImageSource : IDisposable
{
    string Title { get; }
    int Count { get; }
    ImageItem this[int index] { get; }
    bool SupportsRemove { get; }
    void RemoveAt(int index);
    bool SupportsRename { get; }
    void Rename(int index, string newFullPath);
}
