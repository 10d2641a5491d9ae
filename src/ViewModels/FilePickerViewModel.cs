/*
 * Backs a dialog that lists a share's files and lets the user tick the ones to download. Each
 * FileEntry is wrapped in a PickFileViewModel and kept in Items. A default collection view over
 * Items supplies the filtered, sorted rows the UI shows. Every tick change runs Recount, which
 * updates the count, total size and three-state AllChecked. The _syncing flag stops those
 * programmatic AllChecked updates from being pushed back onto the items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObneTix.App.Models;

namespace ObneTix.App.ViewModels;

/// <summary>选文件窗口：列出分享里的文件，勾选要下载的那些。</summary>
public sealed partial class FilePickerViewModel : ObservableObject
{
    public FilePickerViewModel(int taskId, string sourceFingerprint,
        IEnumerable<FileEntry> files, bool truncated, string destinationDir)
    {
        TaskId = taskId;
        SourceFingerprint = sourceFingerprint;
        DestinationDir = destinationDir;
        Truncated = truncated;

        foreach (var f in files)
        {
            var item = new PickFileViewModel { Entry = f };
            // Each item reports its own tick, so the totals stay current whether a row is ticked
            // directly or through Invert or AllChecked.
            item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PickFileViewModel.IsChecked)) Recount(); };
            Items.Add(item);
        }

        View = CollectionViewSource.GetDefaultView(Items);
        // The filter is re-evaluated against the current Search on each View.Refresh. A blank or
        // whitespace-only search shows every item.
        View.Filter = o => o is PickFileViewModel i
            && (string.IsNullOrWhiteSpace(Search)
                || i.Name.Contains(Search, StringComparison.OrdinalIgnoreCase));   // 搜索只影响显示，不影响已选

        // Recount seeds the totals and AllChecked from the items' initial IsChecked values.
        ApplySort();
        Recount();
    }

    public int TaskId { get; }
    public string SourceFingerprint { get; }

    /// <summary>支持搜索的视图 —— 视图层绑这个，不直接绑 <see cref="Items"/>。</summary>
    public ICollectionView View { get; }

    /// <summary>全部条目（不随搜索、排序而变）。</summary>
    public ObservableCollection<PickFileViewModel> Items { get; } = new();

    // ── 内容 ────────────────────────────────────────────────

    [ObservableProperty] private string _destinationDir = "";

    /// <summary>分享里文件太多，这里只列前一部分。</summary>
    [ObservableProperty] private bool _truncated;

    // ── 计数（随勾选变）──────────────────────────────────────

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SummaryText)), NotifyPropertyChangedFor(nameof(CanConfirm))]
    private int _checkedCount;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SummaryText))]
    private long _checkedSize;

    /// <summary>至少勾选一个文件才能确认。</summary>
    public bool CanConfirm => CheckedCount > 0;

    public string SummaryText => CheckedCount == 0
        ? "未选择文件"
        : $"已选 {CheckedCount} 个 · {Fmt.Size(CheckedSize)}";

    /// <summary>“全选”状态：全勾 / 全不勾 / 勾了一部分。</summary>
    [ObservableProperty] private bool? _allChecked = false;

    /// <summary>程序同步 <see cref="AllChecked"/> 时防回调，避免互相触发。</summary>
    private bool _syncing;

    // ── 搜索 ────────────────────────────────────────────────

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EmptyHint))]
    private string _search = "";

    // ── 排序 ────────────────────────────────────────────────

    [ObservableProperty] private PickSort _sortBy = PickSort.Name;

    [ObservableProperty] private bool _descending;

    /// <summary>列表为空时给的提示：是搜索没搜到，还是分享里本来就没东西。</summary>
    public string EmptyHint => Items.Count == 0
        ? "这个分享里没有可下载的文件"
        : View.IsEmpty ? $"没有匹配「{Search}」的文件" : "";

    // ── 操作 ────────────────────────────────────────────────

    /// <summary>反选（只对当前可见的）。</summary>
    [RelayCommand]
    private void Invert()
    {
        _syncing = true;
        // Only rows passing the current filter are flipped. Hidden rows keep their state and still
        // count toward the totals.
        foreach (PickFileViewModel it in View)
            it.IsChecked = !it.IsChecked;
        _syncing = false;

        Recount();
    }

    /// <summary>点列标题排序：同一列再点一次切换升/降序。</summary>
    [RelayCommand]
    private void SortByName()
    {
        // Clicking the active column while it is ascending makes it descending. Any other click,
        // including a switch of column, gives ascending. For example, Name ascending goes to Name
        // descending, then back to Name ascending.
        var desc = SortBy == PickSort.Name && !Descending;
        SortBy = PickSort.Name;
        Descending = desc;
    }

    [RelayCommand]
    private void SortBySize()
    {
        var desc = SortBy == PickSort.Size && !Descending;
        SortBy = PickSort.Size;
        Descending = desc;
    }

    /// <summary>选好的文件（确认下载时用）。</summary>
    public IReadOnlyList<FileEntry> Picked =>
        Items.Where(i => i.IsChecked).Select(i => i.Entry).ToList();

    /// <summary>
    /// Clears the old ordering first, so exactly one column sorts at a time.
    /// </summary>
    private void ApplySort()
    {
        View.SortDescriptions.Clear();
        var direction = Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        View.SortDescriptions.Add(SortBy == PickSort.Name
            ? new SortDescription(nameof(PickFileViewModel.Name), direction)
            : new SortDescription(nameof(PickFileViewModel.Size), direction));
    }

    private void Recount()
    {
        var picked = Items.Where(i => i.IsChecked).ToList();
        CheckedCount = picked.Count;
        CheckedSize = picked.Sum(i => i.Entry.Size);

        _syncing = true;
        // With 5 items, 0 ticked gives false, 5 gives true and 3 gives null, the indeterminate
        // state.
        AllChecked = CheckedCount == 0 ? false : CheckedCount == Items.Count ? true : null;
        _syncing = false;
    }

    /// <summary>
    /// The view is refreshed before EmptyHint is raised, so View.IsEmpty already reflects the new
    /// filter.
    /// </summary>
    partial void OnSearchChanged(string value) { View.Refresh(); OnPropertyChanged(nameof(EmptyHint)); }
    /// <summary>
    /// SortBy and Descending each re-sort on change, so a sort command that changes both sorts
    /// twice.
    /// </summary>
    partial void OnSortByChanged(PickSort value) => ApplySort();
    partial void OnDescendingChanged(bool value) => ApplySort();

    partial void OnAllCheckedChanged(bool? value)
    {
        // Skips AllChecked updates made while _syncing is set.
        if (_syncing || value is null) return;       // 勾了一部分时是 null，别当成“全不勾”
        _syncing = true;
        // This only touches visible rows, so "select all" during a search ticks just the matches.
        foreach (PickFileViewModel it in View)
            it.IsChecked = value.Value;
        _syncing = false;

        Recount();
    }
}
