/*
 * Wraps one file entry as a checkable row, giving its name, path and formatted size, plus an
 * observable checked flag for selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObneTix.App.Models;

namespace ObneTix.App.ViewModels;

/// <summary>「按类型选择」对话框中的一行：文件 + 是否勾选。</summary>
public sealed partial class PickFileViewModel : ObservableObject
{
    public required FileEntry Entry { get; init; }
    [ObservableProperty] private bool _isChecked;

    public string Name => Entry.Name;
    public string Path => Entry.Path;
    public long Size => Entry.Size;
    public string SizeText => Fmt.Size(Entry.Size);
}
