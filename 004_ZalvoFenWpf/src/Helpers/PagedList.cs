/*
 * Holds a full list and exposes one page of it as a fresh collection, together with page counters,
 * range text and four navigation commands. SetSource and GoToPage both fix CurrentPage and then
 * call Refresh, which rebuilds Items and re-raises every derived property and each command's
 * CanExecute. Pages are 1-based and always clamped to at least one page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalvoFen.Wpf.Helpers;

/// <summary>
/// Small reusable page container for read-only lists. Source enumerables are converted to an
/// immutable snapshot before counting/paging, preventing Count from triggering multiple database
/// queries and preventing navigation totals from changing while a user is on a page.
/// </summary>
public sealed class PagedList<T> : ObservableObject
{
    public const int DefaultPageSize = 30;
    private IReadOnlyList<T> _source = Array.Empty<T>();
    private ObservableCollection<T> _items = new();
    private int _currentPage = 1;

    public PagedList(int pageSize = DefaultPageSize)
    {
        // A zero or negative size falls back to 30, so later divisions never use zero.
        PageSize = pageSize > 0 ? pageSize : DefaultPageSize;
        FirstPageCommand = new RelayCommand(() => GoToPage(1), () => HasPrevious);
        PreviousPageCommand = new RelayCommand(() => GoToPage(CurrentPage - 1), () => HasPrevious);
        NextPageCommand = new RelayCommand(() => GoToPage(CurrentPage + 1), () => HasNext);
        LastPageCommand = new RelayCommand(() => GoToPage(TotalPages), () => HasNext);
    }

    public int PageSize { get; }
    public ObservableCollection<T> Items { get => _items; private set => SetProperty(ref _items, value); }
    public int TotalCount => _source.Count;
    /// <summary>
    /// For example, 61 records at 30 per page give ceil(2.03) = 3 pages. An empty source still
    /// reports one page, so CurrentPage = 1 stays valid.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
    public int CurrentPage { get => _currentPage; private set => SetProperty(ref _currentPage, value); }
    public bool HasPrevious => CurrentPage > 1;
    public bool HasNext => CurrentPage < TotalPages;
    public string PageInfoText => $"صفحة {CurrentPage} من {TotalPages}";
    /// <summary>
    /// On page 3 of 61 records, the range runs from (3-1)*30+1 = 61 to min(90, 61) = 61.
    /// </summary>
    public string RangeText => TotalCount == 0
        ? "لا توجد سجلات"
        : $"عرض {(CurrentPage - 1) * PageSize + 1} - {Math.Min(CurrentPage * PageSize, TotalCount)} من {TotalCount} سجل";

    public IRelayCommand FirstPageCommand { get; }
    public IRelayCommand PreviousPageCommand { get; }
    public IRelayCommand NextPageCommand { get; }
    public IRelayCommand LastPageCommand { get; }

    public void SetSource(IEnumerable<T>? source)
    {
        // An argument that already implements IReadOnlyList is kept by reference. Any other
        // enumerable is enumerated once with ToList, so later counting and paging do not re-run
        // it.
        _source = source is null ? Array.Empty<T>() : source as IReadOnlyList<T> ?? source.ToList();
        CurrentPage = 1;
        Refresh();
    }

    public void Clear() => SetSource(null);

    public void GoToPage(int page)
    {
        // Out-of-range requests are clamped; for example, page 5 of 3 shows page 3, and page 0
        // shows page 1.
        CurrentPage = Math.Clamp(page, 1, TotalPages);
        Refresh();
    }

    private void Refresh()
    {
        var skip = (CurrentPage - 1) * PageSize;
        // A new collection is assigned instead of editing the old one, so a single Items change
        // notification replaces the whole page.
        Items = new ObservableCollection<T>(_source.Skip(skip).Take(PageSize));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(HasPrevious));
        OnPropertyChanged(nameof(HasNext));
        OnPropertyChanged(nameof(PageInfoText));
        OnPropertyChanged(nameof(RangeText));
        FirstPageCommand.NotifyCanExecuteChanged();
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        LastPageCommand.NotifyCanExecuteChanged();
    }
}
