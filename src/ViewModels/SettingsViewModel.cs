using CommunityToolkit.Mvvm.ComponentModel;

namespace ObneTix.App.ViewModels;

/// <summary>设置窗口：在副本上编辑，保存时才写回运行中的设置。</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly AppSettings _live;

    public SettingsViewModel(AppSettings live)
    {
        _live = live;
        Draft = live.Clone();
    }

    /// <summary>The copy the window binds; cancelling simply drops it.</summary>
    public AppSettings Draft { get; }

    /// <summary>Normalises the draft (folder, clamps) and copies it into the live settings.</summary>
    public void Apply()
    {
        Draft.Normalize();
        _live.CopyFrom(Draft);
    }
}
