using CommunityToolkit.Mvvm.ComponentModel;
using ObneTix.App.Models;

namespace ObneTix.App.ViewModels;

/// <summary>分享里只有一个文件时的确认：文件本身 + 本次下载目录。</summary>
public sealed partial class SingleFileConfirmViewModel : ObservableObject
{
    public required int TaskId { get; init; }
    public required string SourceFingerprint { get; init; }
    public required FileEntry File { get; init; }

    /// <summary>Starts at the default download folder; the window may change it.</summary>
    [ObservableProperty] private string _destinationDir = "";
}
