/*
 * Runs one inventory audit session in a WPF screen: it loads resumable and historical sessions
 * through mediator queries, starts or resumes a session, records scans, loads the session's
 * difference report, and offers several ways to finish. The finishing paths are matched approval,
 * individual-shortage settlement, stock synchronization, closing with differences, cancelling an
 * invalid audit, and finalizing. The finishing and settlement commands act on shared state set by
 * earlier steps: the current session id, the cloned session row version, the latest difference
 * report and the server's match flag. Most computed Can* properties read that state, and the
 * Notify* helpers raise their change events by hand. After a successful commit the shared state is
 * cleared and the session lists are reloaded. When a commit result cannot be confirmed, a flag is
 * latched that this class never clears, and the actions gated on it stay disabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Application.Features.InventoryAudit.Queries;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.ViewModels;

public partial class InventoryAuditViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The mediator carries every query and command to the application layer. The scale service
    /// pushes weights through an event subscribed in the constructor and removed in Dispose.
    /// </summary>
    private readonly IMediator _mediator;
    private readonly IScaleService _scaleService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// The optional collaborators below may be null. A null prompt or service disables the paths
    /// whose Can* checks require it. For example, approval needs either single-shop mode or a
    /// credential prompt.
    /// </summary>
    private readonly IInventoryAuditApprovalCredentialPrompt? _approvalCredentialPrompt;
    private readonly IInventoryAuditApprovalCredentialStore? _approvalCredentialStore;
    private readonly IInventoryAuditApprovalService? _approvalService;
    private readonly IInventoryAuditSettlementConfirmationPrompt? _settlementConfirmationPrompt;
    private readonly IInventoryAuditMissingRecoveryPrompt? _missingRecoveryPrompt;
    private readonly IInventoryAuditClosePrompt? _closePrompt;
    /// <summary>
    /// The last loaded difference report. It is set to null before every reload so approval never
    /// rests on an older read. Checks also compare its SessionId with the current or selected
    /// session.
    /// </summary>
    private InventoryAuditDifferenceReport? _differenceReport;
    /// <summary>
    /// True only while LoadDifferencesAsync is awaiting the query. CanCompleteAudit is false during
    /// that window.
    /// </summary>
    private bool _isRefreshingDifferences;
    /// <summary>
    /// The command fields are created lazily with ??=. The notify helpers use ?. on these fields,
    /// so a command the view never bound is not created just to be notified.
    /// </summary>
    private AsyncRelayCommand? _closeWithDifferencesCommand;
    private AsyncRelayCommand? _restoreFoundItemCommand;
    /// <summary>
    /// Set when a found-item recovery ends with an unknown result. It blocks only
    /// CanRestoreFoundItem, and nothing in this class resets it.
    /// </summary>
    private bool _recoveryOutcomeUnknown;
    private RelayCommand? _continueCountCommand;
    private AsyncRelayCommand? _refreshDifferencesCommand;
    private AsyncRelayCommand? _settleSelectedShortageCommand;
    private AsyncRelayCommand? _reviewAndFinishAuditCommand;
    private AsyncRelayCommand? _finalizeAndApproveAuditCommand;
    private AsyncRelayCommand? _synchronizeStockCommand;
    /// <summary>
    /// Latched by MarkCommitOutcomeUnknown and never reset here. While it is true, starting,
    /// scanning, approving, settling, synchronizing and closing are all disabled.
    /// </summary>
    private bool _commitOutcomeUnknown;
    /// <summary>
    /// Stays false until the open-sessions query has succeeded. A failed load therefore leaves
    /// CanStartAudit false instead of reading as "no open session".
    /// </summary>
    private bool _openAuditsLoaded;
    /// <summary>
    /// A private clone of the session's eight-byte row version. It is sent back with completion,
    /// settlement and cancel commands. Checks treat any other length, or null, as unusable.
    /// </summary>
    private byte[]? _expectedSessionRowVersion;
    /// <summary>
    /// The server's IsMatchedForApproval for the current session. It is refreshed on resume and
    /// progress refresh, and it is required in addition to the report's IsFullyMatched.
    /// </summary>
    private bool _sessionMatchedForApproval;
    /// <summary>
    /// The number of the session this screen last finished. AuditSessionStatusMessage shows it
    /// first when no audit is running. It is cleared by selecting, resuming or starting a session.
    /// </summary>
    private string? _lastCompletedSessionNumber;
    private OpenInventoryAudit? _selectedOpenAudit;
    private OpenInventoryAudit? _selectedHistoricalAudit;
    private InventoryAuditDifferenceRow? _selectedDifference;
    private string _auditItemName = string.Empty;
    private string _auditItemBarcode = string.Empty;
    private int _expectedPieces;
    private decimal _expectedWeight;
    private bool _isBulkAuditItem;
    private string _saveStatus = "لم يبدأ الجرد";
    private bool _isReviewStageVisible;

    /// <summary>
    /// Gates incoming scale readings. A weight is accepted only during a running audit whose
    /// current item is marked as weight-measured.
    /// </summary>
    public bool AcceptsScaleWeight => IsAuditInProgress && IsWeightMeasured;

    /// <summary>
    /// The generated IsAuditInProgress property raises changes for every dependent listed below.
    /// The partial hook that follows adds the settlement-related notifications.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInteract))]
    [NotifyPropertyChangedFor(nameof(CanResumeAudit))]
    [NotifyPropertyChangedFor(nameof(CanStartAudit))]
    [NotifyPropertyChangedFor(nameof(CanCompleteAudit))]
    [NotifyPropertyChangedFor(nameof(CanReviewAndFinishAudit))]
    [NotifyPropertyChangedFor(nameof(CompleteApprovalStatusMessage))]
    [NotifyPropertyChangedFor(nameof(AuditSessionStatusMessage))]
    [NotifyPropertyChangedFor(nameof(CanLeaveAudit))]
    [NotifyPropertyChangedFor(nameof(AcceptsScaleWeight))]
    [NotifyCanExecuteChangedFor(nameof(StartAuditCommand))]
    [NotifyCanExecuteChangedFor(nameof(PreviewBarcodeCommand))]
    [NotifyCanExecuteChangedFor(nameof(ScanBarcodeCommand))]
    [NotifyCanExecuteChangedFor(nameof(CompleteAuditCommand))]
    [NotifyCanExecuteChangedFor(nameof(FinalizeAndApproveAuditCommand))]
    [NotifyPropertyChangedFor(nameof(CanFinalizeAndApproveAudit))]
    [NotifyCanExecuteChangedFor(nameof(ReviewAndFinishAuditCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshDifferencesCommand))]
    private bool _isAuditInProgress;

    /// <summary>
    /// The attributes cannot list everything that depends on this flag, so the settlement helper
    /// re-raises the review and settlement properties.
    /// </summary>
    partial void OnIsAuditInProgressChanged(bool value) => NotifySettlementStateChanged();

    /// <summary>
    /// Editing the barcode re-evaluates both scan commands, because each needs a non-blank input
    /// or, for scanning, a previewed barcode.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviewBarcodeCommand))]
    [NotifyCanExecuteChangedFor(nameof(ScanBarcodeCommand))]
    private string _barcodeInput = string.Empty;

    /// <summary>
    /// The name, barcode and expected figures below describe the item last previewed.
    /// PreviewBarcodeAsync fills them from the server, and a successful save clears the name and
    /// barcode.
    /// </summary>
    public string AuditItemName
    {
        get => _auditItemName;
        private set => SetProperty(ref _auditItemName, value);
    }

    public string AuditItemBarcode
    {
        get => _auditItemBarcode;
        private set => SetProperty(ref _auditItemBarcode, value);
    }

    /// <summary>العدد الدفتري لموجودات السطر عند تجميد اللقطة.</summary>
    public int ExpectedPieces
    {
        get => _expectedPieces;
        private set => SetProperty(ref _expectedPieces, value);
    }

    /// <summary>الوزن الدفتري لموجودات السطر عند تجميد اللقطة.</summary>
    public decimal ExpectedWeight
    {
        get => _expectedWeight;
        private set => SetProperty(ref _expectedWeight, value);
    }

    /// <summary>
    /// الاعتماد النهائي يحتاج جلسة قائمة؛ لا يعتمد على المعاينة الظاهرة فقط.
    /// </summary>
    public bool CanFinalizeAndApproveAudit =>
        CanInteract && _currentSessionId.HasValue && IsAuditInProgress && !IsBusy && !_commitOutcomeUnknown && CanApproveAudit;

    /// <summary>
    /// A hand-written property: on a real change it re-evaluates ScanBarcodeCommand, whose
    /// CanExecute requires a bulk item.
    /// </summary>
    public bool IsBulkAuditItem
    {
        get => _isBulkAuditItem;
        private set
        {
            if (SetProperty(ref _isBulkAuditItem, value))
                ScanBarcodeCommand?.NotifyCanExecuteChanged();
        }
    }

    [ObservableProperty] 
    [NotifyPropertyChangedFor(nameof(AcceptsScaleWeight))]
    private bool _isBulkMode;

    /// <summary>
    /// The raw text of the counted pieces for a tray. ScanBarcodeAsync parses it with
    /// InventoryAuditCountParser and rejects any text the parser refuses.
    /// </summary>
    [ObservableProperty] 
    private string _scannedPiecesInput = "1";

    [ObservableProperty] 
    private decimal _scannedWeight;

    /// <summary>
    /// Sent as IsWeightMeasured in the scan command. Preview sets it for bulk items, and a single
    /// piece always sends false.
    /// </summary>
    [ObservableProperty] 
    [NotifyPropertyChangedFor(nameof(AcceptsScaleWeight))]
    private bool _isWeightMeasured;

    [ObservableProperty] 
    private int _scannedPieces = 1;

    /// <summary>
    /// ملخص مباشر للنتيجة؛ لا يظهر قبل مراجعة الجرد.
    /// </summary>
    public string DifferenceSummary
    {
        // Three cases. With no report yet, it asks for a review. With a report that has no rows,
        // it says an empty audit cannot be finished. Otherwise it formats the report's expected,
        // scanned, matched, shortage, surplus and variance-line counts.
        get
        {
            if (_differenceReport == null)
                return "تظهر النتيجة بعد مراجعة الجرد.";

            return _differenceReport.Rows.Count == 0
                ? "لا توجد مواد قابلة للمراجعة. لا يمكن إنهاء الجرد الفارغ."
                : $"المتوقع {_differenceReport.ExpectedPieces}، الممسوح {_differenceReport.ScannedPieces} ضمن اللقطة. " +
                  $"المطابق بالعدد {_differenceReport.MatchedPieces}، الناقص {_differenceReport.ShortagePieces}، الزائد {_differenceReport.SurplusPieces}. " +
                  $"بنود الفروقات: {_differenceReport.VarianceLines}.";
        }
    }

    /// <summary>
    /// IsBusy has the same dependents as IsAuditInProgress, because almost every action is disabled
    /// while a mediator call is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviewBarcodeCommand))]
    [NotifyCanExecuteChangedFor(nameof(ScanBarcodeCommand))]
    [NotifyCanExecuteChangedFor(nameof(CompleteAuditCommand))]
    [NotifyCanExecuteChangedFor(nameof(FinalizeAndApproveAuditCommand))]
    [NotifyPropertyChangedFor(nameof(CanFinalizeAndApproveAudit))]
    [NotifyCanExecuteChangedFor(nameof(ReviewAndFinishAuditCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshDifferencesCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartAuditCommand))]
    [NotifyPropertyChangedFor(nameof(CanInteract))]
    [NotifyPropertyChangedFor(nameof(CanResumeAudit))]
    [NotifyPropertyChangedFor(nameof(CanStartAudit))]
    [NotifyPropertyChangedFor(nameof(CanCompleteAudit))]
    [NotifyPropertyChangedFor(nameof(CanReviewAndFinishAudit))]
    [NotifyPropertyChangedFor(nameof(CompleteApprovalStatusMessage))]
    [NotifyPropertyChangedFor(nameof(AuditSessionStatusMessage))]
    [NotifyPropertyChangedFor(nameof(CanLeaveAudit))]
    private bool _isBusy;

    partial void OnIsBusyChanged(bool value) => NotifySettlementStateChanged();

    [ObservableProperty]
    private decimal _currentScaleWeight;

    /// <summary>
    /// Scan and preview need a running audit, no call in flight, and no unknown commit result.
    /// </summary>
    public bool CanInteract => IsAuditInProgress && !IsBusy && !_commitOutcomeUnknown;

    public bool CanLeaveAudit => !IsBusy;

    /// <summary>
    /// سجل جلسة أُغلقت أو حُذفت سابقاً لكنه غير قابل للاستئناف (لقطة قديمة أو baseline غير موثّق).
    /// لا يُستخدم لإعادة الفتح؛ السجل مؤرشف، وجلسة موثّقة جديدة هي الصحيحة.
    /// </summary>
    public OpenInventoryAudit? SelectedHistoricalAudit
    {
        // A historical session is archived and cannot be resumed. Selecting one only changes the
        // status text and whether the settlement, sync and history-review actions are available.
        get => _selectedHistoricalAudit;
        set
        {
            if (!SetProperty(ref _selectedHistoricalAudit, value)) return;
            OnPropertyChanged(nameof(AuditSessionStatusMessage));
            NotifySettlementStateChanged();
        }
    }

    public OpenInventoryAudit? SelectedOpenAudit
    {
        get => _selectedOpenAudit;
        set
        {
            // A new selection drops the "completed" status. While no audit is running, the header
            // counters mirror the selected session. While one is running, the live counters are
            // left alone.
            if (!SetProperty(ref _selectedOpenAudit, value)) return;
            _lastCompletedSessionNumber = null;
            OnPropertyChanged(nameof(CanResumeAudit));

            if (!IsAuditInProgress)
            {
                // With a null selection the header falls back to an empty number and zero counts.
                SessionNumber = value?.SessionNumber ?? string.Empty;
                ExpectedAuditPieces = value?.ExpectedPieces ?? 0;
                ScannedAuditPieces = value?.ScannedPieces ?? 0;
                OnPropertyChanged(nameof(SessionNumber));
                OnPropertyChanged(nameof(ExpectedAuditPieces));
                OnPropertyChanged(nameof(ScannedAuditPieces));
                OnPropertyChanged(nameof(RemainingAuditPieces));
            }

            NotifyApprovalStateChanged();
            OnPropertyChanged(nameof(AuditSessionStatusMessage));
        }
    }

    public string SaveStatus
    {
        get => _saveStatus;
        private set => SetProperty(ref _saveStatus, value);
    }

    /// <summary>
    /// حالة تحديد نتيجة الحفظ بعد انقطاع الاتصال أثناء الإرسال؛ لا تتحول إلى إخفاق منسوب كذباً.
    /// </summary>
    public bool IsCommitOutcomeUnknown => _commitOutcomeUnknown;

    /// <summary>
    /// لا يبدأ جرداً آخر إن كان هناك جلسة مفتوحة، أو تعذّر يقين من قراءة الجلسات المفتوحة.
    /// </summary>
    public bool CanStartAudit => !IsBusy
        && _openAuditsLoaded
        && !_commitOutcomeUnknown
        && !_currentSessionId.HasValue
        && OpenAudits.Count == 0;

    /// <summary>
    /// الاعتماد لا يُقبل من واجهة ظاهرة فقط: يجب وجود صلاحية اعتماد، لقطة حديثة وجلسة قائمة،
    /// وأن عرض الفروقات قائم للجلسة نفسها.
    /// </summary>
    public bool CanCompleteAudit =>
        ((_approvalService?.IsSingleShopMode ?? false) || _approvalCredentialPrompt != null) &&
        _currentSessionId.HasValue &&
        _sessionMatchedForApproval &&
        _differenceReport is { IsFullyMatched: true } &&
        _differenceReport.SessionId == _currentSessionId &&
        !_isRefreshingDifferences &&
        _expectedSessionRowVersion is { Length: 8 } &&
        !IsBusy &&
        !_commitOutcomeUnknown &&
        IsAuditInProgress &&
        CanApproveAudit;

    /// <summary>
    /// Checked in priority order when idle: last completed session, selected open session,
    /// historical session with archived differences, other historical session, then a message based
    /// on how many open sessions there are.
    /// </summary>
    public string AuditSessionStatusMessage
    {
        get
        {
            if (!IsAuditInProgress)
            {
                if (_lastCompletedSessionNumber != null)
                    return $"حالة الجلسة: مكتملة — {_lastCompletedSessionNumber}.";

                if (SelectedOpenAudit is not null)
                    return $"حالة الجلسة: معلّقة ومحفوظة — {SelectedOpenAudit.SessionNumber}. يمكن استئنافها.";

                if (SelectedHistoricalAudit is { HasArchivedDifferences: true })
                    return SelectedHistoricalAudit.DisplayLabel;

                if (SelectedHistoricalAudit is not null)
                    return $"جلسة تاريخية غير قابلة للاستئناف — {SelectedHistoricalAudit.SessionNumber}.";

                // Example: no open sessions but three historical ones gives the "start a new
                // audit" hint. Two open sessions gives the count-based "choose one" text.
                return OpenAudits.Count switch
                {
                    0 when HistoricalAudits.Count > 0 => "توجد جلسات تاريخية غير قابلة للاستئناف؛ ابدأ جرداً جديداً.",
                    0 => "لا توجد جلسة نشطة.",
                    1 => "توجد جلسة معلّقة محفوظة ويمكن استئنافها. الجلسات المكتملة لا تظهر في قائمة الاستئناف.",
                    _ => $"توجد {OpenAudits.Count} جلسات معلّقة؛ اختر جلسة لاستئنافها. الجلسات المكتملة لا تظهر في قائمة الاستئناف."
                };
            }

            return $"حالة الجلسة: قيد التنفيذ — {SessionNumber}.";
        }
    }

    /// <summary>
    /// إرشاد الاعتماد يُحسب من الحالة الحالية للجلسة.
    /// </summary>
    public string CompleteApprovalStatusMessage => GetCompleteApprovalGuidance();

    /// <summary>
    /// Computed on each read by GetSettlementApprovalGuidance, so callers must raise its change
    /// event whenever the inputs change.
    /// </summary>
    public string SettlementApprovalStatusMessage => GetSettlementApprovalGuidance();

    /// <summary>
    /// Changing the selected row re-evaluates settlement and found-item recovery, since both depend
    /// on the selected row.
    /// </summary>
    public InventoryAuditDifferenceRow? SelectedDifference
    {
        get => _selectedDifference;
        set
        {
            if (SetProperty(ref _selectedDifference, value))
                NotifySettlementStateChanged();
        }
    }

    /// <summary>
    /// التسوية متاحة فقط لنقص قطعة مفردة مؤهلة ضمن جلسة موثّقة لم تتغير فيها حركة المخزون.
    /// </summary>
    public bool CanSettleSelectedShortage =>
        ((_approvalService?.IsSingleShopMode ?? false) || _approvalCredentialPrompt != null)
        && _settlementConfirmationPrompt != null
        && !IsBusy
        && !_commitOutcomeUnknown
        && _expectedSessionRowVersion is { Length: 8 }
        && CanApproveAudit
        && _differenceReport is { ChangeTrackingVerified: true, HasStockMovement: false } report
        && ((IsAuditInProgress && report.SessionId == _currentSessionId)
            || (report.Status == InventoryAuditSessionStatus.PendingSettlement
                && report.SessionId == SelectedHistoricalAudit?.SessionId))
        && report.SnapshotVersion >= 2
        && report.Rows.Count > 0
        && report.Rows.All(x => !x.IsPostSnapshot && x.IsSnapshotTrusted && !x.HasStockMovement && !x.CurrentItemMissing)
        && SelectedDifference is { IsBulkItem: false, ExpectedPieces: 1, ScannedPieces: 0 } row
        && row.LineStatus == AuditLineStatus.Pending
        && row.IsSnapshotTrusted
        && !row.IsPostSnapshot
        && !row.HasStockMovement
        && !row.CurrentItemMissing
        && row.ReviewValueIQD is > 0
        && row.AuditLineId.HasValue
        && report.Rows.Count(x => x.DisplayStatus != "مطابق") > 0
        && report.Rows.Where(x => x.DisplayStatus != "مطابق").All(IsIndividualShortage)
        && report.Rows.Any(x => ReferenceEquals(x, row)
        || (x.AuditLineId.HasValue && row.AuditLineId.HasValue && x.AuditLineId.Value == row.AuditLineId.Value));

    /// <summary>
    /// Only a session the server marks as trusted for resume can be resumed, and only when no audit
    /// is already running.
    /// </summary>
    public bool CanResumeAudit =>
        !IsBusy && SelectedOpenAudit?.IsTrustedForResume == true && !IsAuditInProgress;

    /// <summary>
    /// إقفال خطأ التشغيل مقيد بوجود فرق عملياتي مؤكد: إما حركة على مشمولية اللقطة أو تعذر إثبات حالتها.
    /// </summary>
    public bool CanCancelInvalidAudit =>
        CanUseAudit() &&
        (_approvalService?.IsSingleShopMode ?? false) &&
        _currentSessionId.HasValue && IsAuditInProgress && !IsReviewStageVisible && !IsBusy && !_commitOutcomeUnknown &&
        _expectedSessionRowVersion is { Length: 8 } &&
        _differenceReport is { SnapshotVersion: >= 2 } report &&
        report.SessionId == _currentSessionId &&
        (report.HasStockMovement || !report.ChangeTrackingVerified);

    /// <summary>
    /// The review needs a report for the current session with snapshot version 2 or higher. The
    /// report's change tracking must also be verified, unless single-shop mode is on.
    /// </summary>
    public bool CanReviewAndFinishAudit =>
        CanUseAudit() &&
        _currentSessionId.HasValue && IsAuditInProgress && !IsBusy && !_commitOutcomeUnknown &&
        _differenceReport is { SnapshotVersion: >= 2 } &&
        _differenceReport.SessionId == _currentSessionId &&
        (_differenceReport.ChangeTrackingVerified
         || (_approvalService?.IsSingleShopMode ?? false));

    /// <summary>
    /// Works either for the running session or for a selected historical session pending
    /// settlement. The report must allow synchronization and carry an eight-byte row version.
    /// </summary>
    public bool CanSynchronizeStock =>
        CanUseAudit() &&
        IsReviewStageVisible && !IsBusy && !_commitOutcomeUnknown &&
        (IsAuditInProgress || SelectedHistoricalAudit?.Status == InventoryAuditSessionStatus.PendingSettlement) &&
        (_approvalService?.IsSingleShopMode ?? false) &&
        _differenceReport?.CanSynchronizeStock == true &&
        _differenceReport.SessionRowVersion is { Length: 8 } &&
        (_differenceReport.SessionId == _currentSessionId ||
         _differenceReport.SessionId == SelectedHistoricalAudit?.SessionId);

    /// <summary>
    /// Closing with differences is limited to single-shop mode, the running session, and a report
    /// that allows archiving the differences.
    /// </summary>
    public bool CanCloseWithDifferences =>
        CanUseAudit() &&
        IsReviewStageVisible && IsAuditInProgress && !IsBusy && !_commitOutcomeUnknown &&
        (_approvalService?.IsSingleShopMode ?? false) &&
        _differenceReport?.CanArchiveDifferences == true &&
        _differenceReport.SessionRowVersion is { Length: 8 } &&
        _differenceReport.SessionId == _currentSessionId;

    /// <summary>
    /// The review action area stays shown during an audit, and also afterwards while a sync or
    /// close is still possible.
    /// </summary>
    public bool IsReviewActionsVisible => IsAuditInProgress || CanSynchronizeStock || CanCloseWithDifferences;

    /// <summary>
    /// History review is available only when idle and when the selected historical session has
    /// archived differences.
    /// </summary>
    public bool CanReviewHistoricalAudit =>
        CanUseAudit() &&
        !IsBusy && !IsAuditInProgress && !_commitOutcomeUnknown &&
        SelectedHistoricalAudit?.HasArchivedDifferences == true;

    /// <summary>
    /// Recovery needs a selected non-bulk row flagged FoundMissingItem with exactly one scanned
    /// piece. It also needs single-shop mode, or an admin user with a credential prompt.
    /// </summary>
    public bool CanRestoreFoundItem =>
        CanUseAudit() &&
        IsReviewStageVisible &&
        !IsBusy && !_commitOutcomeUnknown && !_recoveryOutcomeUnknown &&
        _missingRecoveryPrompt != null &&
        ((_approvalService?.IsSingleShopMode ?? false)
         || (_currentUserService.IsAdmin && _approvalCredentialPrompt != null)) &&
        SelectedDifference is { FoundMissingItem: true, IsBulkItem: false, ScannedPieces: 1 } row &&
        row.AuditLineId.HasValue;

    /// <summary>
    /// On a real change the setter re-raises settlement state, since sync, close and recovery all
    /// require the review stage to be visible.
    /// </summary>
    public bool IsReviewStageVisible
    {
        get => _isReviewStageVisible;
        private set
        {
            if (SetProperty(ref _isReviewStageVisible, value))
                NotifySettlementStateChanged();
        }
    }

    /// <summary>
    /// Completed sessions show either a saved-count message or, once the stock is synchronized, the
    /// pending-accounting and unapplied counts. Unmatched sessions show a choice that depends on
    /// change tracking and stock movement.
    /// </summary>
    public string ReviewOutcomeMessage
    {
        get
        {
            if (_differenceReport is null)
                return "اضغط مراجعة وإنهاء لاحتساب النتيجة بأمان.";
            if (_differenceReport.Status == InventoryAuditSessionStatus.PendingSettlement)
                return "مكتمل مع فروقات — بانتظار التسوية.";
            if (_differenceReport.Status == InventoryAuditSessionStatus.Completed)
            {
                if (!_differenceReport.StockSynchronized)
                    return "تمت التسوية. هذه نتيجة العد المحفوظة.";

                return "حُدّث المخزون. " +
                       $"العدد المعلّق محاسبياً {_differenceReport.AccountingPendingPieces}، والفروقات التي تتطلب مراجعة {_differenceReport.UnappliedLines}.";
            }
            if (!_differenceReport.IsFullyMatched || !_sessionMatchedForApproval)
            {
                if (_differenceReport.Rows.Count == 0)
                    return "لا توجد بيانات قابلة للمراجعة؛ لا يمكن إنهاء هذا الجرد.";
                // Verified tracking with no stock movement gives the "update stock or continue"
                // hint. Any other case shows the report's own SafetyMessage.
                return _differenceReport.ChangeTrackingVerified
                    && !_differenceReport.HasStockMovement
                    ? "يمكن تحديث المخزون بالنقص العددي المؤهل أو متابعة العد."
                    : _differenceReport.SafetyMessage;
            }

            return "الجرد مطابق ويمكن إغلاقه.";
        }
    }

    /// <summary>
    /// These counters are plain auto-properties, so each assignment below is followed by explicit
    /// OnPropertyChanged calls.
    /// </summary>
    public int ExpectedAuditPieces { get; private set; }
    public int ScannedAuditPieces { get; private set; }
    /// <summary>
    /// Clamped at zero. For example, 10 expected and 12 scanned gives 0 remaining, not -2.
    /// </summary>
    public int RemainingAuditPieces => Math.Max(0, ExpectedAuditPieces - ScannedAuditPieces);
    public ObservableCollection<string> AuditLogs { get; } = new();
    public ObservableCollection<InventoryAuditDifferenceRow> AuditDifferences { get; } = new();
    public ObservableCollection<OpenInventoryAudit> OpenAudits { get; } = new();
    public ObservableCollection<OpenInventoryAudit> HistoricalAudits { get; } = new();

    /// <summary>
    /// The id of the session this screen is working on. It is set by start or resume and cleared by
    /// every successful finishing path. Nearly every command checks it.
    /// </summary>
    private Guid? _currentSessionId;
    private bool _disposed;

    public string SessionNumber { get; private set; } = string.Empty;

    /// <summary>
    /// Reloading the differences needs a current session, a running audit, no call in flight, no
    /// unknown result, and a usable user id.
    /// </summary>
    public IAsyncRelayCommand RefreshDifferencesCommand => _refreshDifferencesCommand ??= new AsyncRelayCommand(
        RefreshDifferencesAsync,
        () => _currentSessionId.HasValue && IsAuditInProgress && !IsBusy && !_commitOutcomeUnknown && CanUseAudit());

    public IAsyncRelayCommand SettleSelectedShortageCommand => _settleSelectedShortageCommand ??= new AsyncRelayCommand(
        SettleSelectedShortageAsync,
        () => CanSettleSelectedShortage);

    public IAsyncRelayCommand FinalizeAndApproveAuditCommand => _finalizeAndApproveAuditCommand ??= new AsyncRelayCommand(
        FinalizeAndApproveAuditAsync,
        () => CanFinalizeAndApproveAudit);

    public IAsyncRelayCommand ReviewAndFinishAuditCommand => _reviewAndFinishAuditCommand ??= new AsyncRelayCommand(
        ReviewAndFinishAuditAsync,
        () => CanReviewAndFinishAudit);

    public IAsyncRelayCommand SynchronizeStockCommand => _synchronizeStockCommand ??= new AsyncRelayCommand(
        SynchronizeStockAsync,
        () => CanSynchronizeStock);

    public IAsyncRelayCommand CloseWithDifferencesCommand => _closeWithDifferencesCommand ??= new AsyncRelayCommand(
        CloseWithDifferencesAsync,
        () => CanCloseWithDifferences);

    public IAsyncRelayCommand RestoreFoundItemCommand => _restoreFoundItemCommand ??= new AsyncRelayCommand(
        RestoreFoundItemAsync,
        () => CanRestoreFoundItem);

    /// <summary>
    /// Only the mediator, the scale service and the current-user service are required. The other
    /// parameters default to null and turn features off, as described at the fields.
    /// </summary>
    public InventoryAuditViewModel(
        IMediator mediator,
        IScaleService scaleService,
        ICurrentUserService currentUserService,
        IInventoryAuditApprovalCredentialPrompt? approvalCredentialPrompt = null,
        IInventoryAuditSettlementConfirmationPrompt? settlementConfirmationPrompt = null,
        IInventoryAuditClosePrompt? closePrompt = null,
        IInventoryAuditApprovalCredentialStore? approvalCredentialStore = null,
        IInventoryAuditApprovalService? approvalService = null,
        IInventoryAuditMissingRecoveryPrompt? missingRecoveryPrompt = null)
    {
        _mediator = mediator;
        _scaleService = scaleService;
        _currentUserService = currentUserService;
        _approvalCredentialPrompt = approvalCredentialPrompt;
        _approvalCredentialStore = approvalCredentialStore;
        _approvalService = approvalService;
        _missingRecoveryPrompt = missingRecoveryPrompt;
        _settlementConfirmationPrompt = settlementConfirmationPrompt;
        _closePrompt = closePrompt;
        // The subscription lives as long as this view model and is removed in Dispose.
        _scaleService.OnWeightReceived += ScaleService_OnWeightReceived;
    }

    /// <summary>
    /// The start command re-checks the user id on top of CanStartAudit, which does not check it
    /// itself.
    /// </summary>
    private bool CanExecuteStartAudit() => CanStartAudit && CanUseAudit();

    private bool CanExecutePreviewBarcode() =>
        CanInteract && _currentSessionId.HasValue && !string.IsNullOrWhiteSpace(BarcodeInput) && CanUseAudit();

    /// <summary>
    /// Tray scans are allowed after a preview has filled AuditItemBarcode even if the input box was
    /// cleared. ScanBarcodeAsync itself still returns early when BarcodeInput is blank.
    /// </summary>
    private bool CanExecuteScanBarcode() =>
        CanInteract && _currentSessionId.HasValue && IsBulkAuditItem &&
        (!string.IsNullOrWhiteSpace(BarcodeInput) || !string.IsNullOrWhiteSpace(AuditItemBarcode)) &&
        CanUseAudit();

    /// <summary>
    /// Approval needs a usable user id, plus either single-shop mode or an admin user.
    /// </summary>
    private bool CanApproveAudit =>
        CanUseAudit() && ((_approvalService?.IsSingleShopMode ?? false) || _currentUserService.IsAdmin);

    /// <summary>
    /// The user id must parse as a non-empty GUID. A login name or Guid.Empty disables every audit
    /// action that calls this.
    /// </summary>
    private bool CanUseAudit() =>
        Guid.TryParse(_currentUserService.UserId, out var userId) && userId != Guid.Empty;

    /// <summary>
    /// Prefers the loaded report and falls back to the selected open session. With neither, the
    /// version is 0, which counts as the legacy case.
    /// </summary>
    private int CurrentSnapshotVersion =>
        _differenceReport is { } report
            ? report.SnapshotVersion
            : SelectedOpenAudit?.SnapshotVersion ?? 0;

    private bool CurrentBaselineVerified =>
        _differenceReport is { } report
            ? report.ChangeTrackingVerified
            : SelectedOpenAudit?.HasChangeTrackingBaseline ?? false;

    /// <summary>
    /// Loads the session lists with starting blocked. The second NotifyCanStartAuditChanged
    /// re-enables Start only once the query succeeds. On failure the flag stays false and the
    /// status explains the error.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            IsBusy = true;
            // حظر البدء إلى حين القراءة: لا نخترع «لا توجد جلسة» من فشل استعلام.
            _openAuditsLoaded = false;
            NotifyCanStartAuditChanged();
            OpenAudits.Clear();
            HistoricalAudits.Clear();
            // The lists are cleared just above, so a failed query leaves them empty instead of
            // stale. ReplaceSessionLists also re-selects the sessions.
            ReplaceSessionLists(await _mediator.Send(new GetOpenInventoryAuditsQuery()));
            _openAuditsLoaded = true;
            NotifyCanStartAuditChanged();
            OnPropertyChanged(nameof(CanStartAudit));
            OnPropertyChanged(nameof(AuditSessionStatusMessage));
            OnPropertyChanged(nameof(CompleteApprovalStatusMessage));
            OnPropertyChanged(nameof(SettlementApprovalStatusMessage));
            // Example: two open sessions gives "choose the right session", and exactly one gives
            // "a saved audit can be resumed".
            SaveStatus = OpenAudits.Count switch
            {
                > 1 => "يوجد أكثر من جرد مفتوح؛ اختر الجلسة الصحيحة.",
                1 => "يوجد جرد محفوظ ويمكن استئنافه.",
                _ => "لا يوجد جرد مفتوح."
            };
        }
        catch (Exception ex)
        {
            SaveStatus = "تعذر تحميل الجلسات: " + Helpers.UserErrorMessages.From(ex, "InventoryAudit.Load");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Splits the sessions by IsTrustedForResume. Trusted sessions go to OpenAudits and the rest go
    /// to HistoricalAudits.
    /// </summary>
    private void ReplaceSessionLists(IEnumerable<OpenInventoryAudit> sessions)
    {
        OpenAudits.Clear();
        HistoricalAudits.Clear();

        foreach (var session in sessions)
        {
            if (session.IsTrustedForResume)
                OpenAudits.Add(session);
            else
                HistoricalAudits.Add(session);
        }

        // تُختار الجلسة الوحيدة تلقائياً؛ عند تعدد الجلسات يختار المستخدم صراحةً.
        SelectedOpenAudit = OpenAudits.Count == 1 ? OpenAudits[0] : null;
        // The first historical session, if any, is always preselected, so the status and
        // history-review state have something to show.
        SelectedHistoricalAudit = HistoricalAudits.FirstOrDefault();
        OnPropertyChanged(nameof(CanStartAudit));
        OnPropertyChanged(nameof(AuditSessionStatusMessage));
    }

    /// <summary>
    /// استئناف الجلسة لا ينشئ لقطة جديدة. يعيد القراءة من الخادم للتأكد من أن الجلسة ما زالت مفتوحة
    /// وقابلة للاستئناف، كي لا يستعيد العرض جلسة أُغلقت في نافذة مختلفة.
    /// </summary>
    public async Task ResumeSelectedAuditAsync()
    {
        // Resuming reloads the open sessions from the server instead of trusting the cached
        // selection. Failures, including the "no longer open" exception, propagate to the caller,
        // because there is no catch here.
        if (!CanUseAudit() || SelectedOpenAudit == null || IsBusy || IsAuditInProgress)
        {
            return;
        }

        try
        {
            IsBusy = true;
            var refreshed = await _mediator.Send(new GetOpenInventoryAuditsQuery());
            var fresh = refreshed.FirstOrDefault(x =>
                x.SessionId == SelectedOpenAudit.SessionId && x.IsTrustedForResume);
            if (fresh == null)
                throw new InvalidOperationException("الجلسة لم تعد مفتوحة، ولا يمكن استئنافها.");

            _lastCompletedSessionNumber = null;
            IsReviewStageVisible = false;
            _currentSessionId = fresh.SessionId;
            // The row version is cloned, so later changes to the session object cannot alter the
            // value sent back to the server.
            _expectedSessionRowVersion = fresh.RowVersion is { Length: 8 } rowVersion
                ? (byte[])rowVersion.Clone()
                : null;
            _sessionMatchedForApproval = fresh.IsMatchedForApproval;
            // The differences load before IsAuditInProgress is set. LoadDifferencesAsync needs
            // only _currentSessionId.
            await LoadDifferencesAsync();
            NotifyApprovalStateChanged();
            OnPropertyChanged(nameof(CanStartAudit));
            SessionNumber = fresh.SessionNumber;
            ExpectedAuditPieces = fresh.ExpectedPieces;
            ScannedAuditPieces = fresh.ScannedPieces;
            OnPropertyChanged(nameof(SessionNumber));
            OnPropertyChanged(nameof(ExpectedAuditPieces));
            OnPropertyChanged(nameof(ScannedAuditPieces));
            OnPropertyChanged(nameof(RemainingAuditPieces));
            OnPropertyChanged(nameof(AuditSessionStatusMessage));
            // Setting this last enables scanning only after the counters and report are in place.
            IsAuditInProgress = true;
            _reviewAndFinishAuditCommand?.NotifyCanExecuteChanged();
            SaveStatus = "تم استئناف الجرد المحفوظ";
            LogMessage($"تم استئناف الجرد {SessionNumber} دون إنشاء لقطة جديدة.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Closing is refused while a call is running and always allowed when no audit is running.
    /// Otherwise it asks for confirmation, using the injected prompt if one exists and a message
    /// box otherwise.
    /// </summary>
    public bool ConfirmClose()
    {
        if (IsBusy) return false;
        if (!IsAuditInProgress) return true;

        // The active window becomes the owner of the dialog. With no active window, the message
        // box is shown without an owner.
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        // الجرد محفوظ ويمكن العودة إليه؛ لا يُعرض كمنتهٍ.
        if (_closePrompt is not null)
            return _closePrompt.ConfirmLeave(owner);

        return owner is null
            ? MessageBox.Show("الجرد محفوظ ويمكنك استئنافه لاحقاً. هل تريد المغادرة؟",
                "مغادرة الجرد", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
            : MessageBox.Show(owner, "الجرد محفوظ ويمكنك استئنافه لاحقاً. هل تريد المغادرة؟",
                "مغادرة الجرد", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// When the store's Load result deconstructs into a login and password, those are used without
    /// prompting. Otherwise the prompt is asked, and a missing prompt yields null.
    /// </summary>
    private InventoryAuditApprovalCredentials? RequestApprovalCredentials(Window? owner)
    {
        if (_approvalCredentialStore?.Load() is var (login, password))
            return new InventoryAuditApprovalCredentials(login, password);

        return _approvalCredentialPrompt?.RequestCredentials(owner);
    }

    /// <summary>
    /// Only IO and access errors from clearing the store are swallowed, so a failed cleanup does
    /// not replace the result message. Any other exception propagates.
    /// </summary>
    private void ClearCachedApprovalCredentials()
    {
        try { _approvalCredentialStore?.Clear(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { /* لا يحجب السجل نتيجة الجرد */ }
    }

    /// <summary>
    /// Shows the review stage, reloads the differences, and then either chains into
    /// CompleteAuditAsync or explains why it stopped. IsBusy is released first, because
    /// CanCompleteAudit requires it to be false.
    /// </summary>
    private async Task ReviewAndFinishAuditAsync()
    {
        if (!CanReviewAndFinishAudit || !_currentSessionId.HasValue) return;

        IsReviewStageVisible = true;
        try
        {
            IsBusy = true;
            SaveStatus = "جارٍ تحديث نتيجة الجرد...";
            await LoadDifferencesAsync();
            OnPropertyChanged(nameof(ReviewOutcomeMessage));
        }
        finally
        {
            IsBusy = false;
        }
        // CompleteAuditAsync repeats its own checks and reloads the differences again before
        // committing.
        if (_differenceReport?.IsFullyMatched == true && _sessionMatchedForApproval &&
            ((_approvalService?.IsSingleShopMode ?? false) || _approvalCredentialPrompt != null) && CanCompleteAudit)
            await CompleteAuditAsync();
        else
        {
            // Three outcomes: a failed reload, a matched report that still cannot be approved (for
            // example, a non-admin user), or a report with differences to review.
            SaveStatus = _differenceReport is null
                ? "تعذر تحديث النتيجة؛ لم يُنهَ الجرد."
                : _differenceReport.IsFullyMatched && _sessionMatchedForApproval
                    ? "الجرد مطابق؛ راجع إمكانية اعتماده."
                    : "راجع الملخص وأسباب الفروقات قبل تحديث المخزون أو متابعة العد.";
            OnPropertyChanged(nameof(ReviewOutcomeMessage));
        }
    }

    /// <summary>
    /// Synchronizes stock from the reviewed report after a confirmation prompt. A default
    /// InventoryAuditClosePrompt is created when none was injected. Declining returns through
    /// finally without any change.
    /// </summary>
    private async Task SynchronizeStockAsync()
    {
        if (!CanSynchronizeStock || _differenceReport?.SessionRowVersion is not { Length: 8 } sessionVersion)
            return;

        // The report is captured once, so the session id stays fixed even though _differenceReport
        // is replaced later.
        var report = _differenceReport;
        var synced = false;
        IsBusy = true;
        try
        {
            var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            var message = DifferenceSummary + "\n\n" +
                "سيُسجّل النقص العددي المؤهل في المفقودات، ويشمل الأصناف غير الممسوحة ضمن اللقطة. يبقى تقييم نقص الصواني معلقاً وتظهر الفروقات الأخرى للمراجعة. هل تؤكد الإنهاء؟";
            if (!(_closePrompt ?? new InventoryAuditClosePrompt()).ConfirmStockUpdate(owner, message)) return;

            var receipt = await _mediator.Send(new SynchronizeInventoryAuditStockCommand(report.SessionId, sessionVersion));
            // Marks the point after which the stock change has happened. The catch below uses it
            // to choose the message.
            synced = true;
            _lastCompletedSessionNumber = SessionNumber;
            // The session is finished on the server, so the local session, row version and match
            // flag are cleared before the saved result is reloaded.
            _currentSessionId = null;
            _expectedSessionRowVersion = null;
            _sessionMatchedForApproval = false;
            IsAuditInProgress = false;
            SelectedDifference = null;

            // تُجلب النتيجة المحفوظة بعد التحديث.
            _differenceReport = await _mediator.Send(
                new GetInventoryAuditDifferencesQuery(report.SessionId, ForSettlementReview: false));
            // The displayed rows are replaced with the saved post-sync result for the same session
            // id.
            AuditDifferences.Clear();
            foreach (var row in _differenceReport.Rows)
                AuditDifferences.Add(row);
            // InitializeAsync reloads both session lists. It toggles IsBusy itself and leaves it
            // false when it returns.
            await InitializeAsync();
            // Selects the just-synchronized session in the history list, so its saved result stays
            // linked to the status text.
            SelectedHistoricalAudit = HistoricalAudits.FirstOrDefault(x => x.SessionId == report.SessionId);
            SaveStatus = $"حُدّث المخزون وسُجّلت {receipt.AppliedPieces} قطعة مفقودة. " +
                $"معلّقة محاسبياً {receipt.AccountingPendingPieces}، وفروقات تتطلب مراجعة {receipt.UnappliedLines}.";
            OnPropertyChanged(nameof(ReviewOutcomeMessage));
            OnPropertyChanged(nameof(AuditSessionStatusMessage));
        }
        catch (InventoryAuditCommitOutcomeUnknownException)
        {
            MarkCommitOutcomeUnknown();
            SaveStatus = "نتيجة تحديث المخزون غير مؤكدة. أعد فتح الجرد وتحقق من النتيجة قبل إعادة المحاولة.";
        }
        catch (Exception ex)
        {
            // The synced flag tells the two failure points apart. It is still false only if the
            // sync command itself failed. Once it is true, the stock was already updated and only
            // the reload failed.
            SaveStatus = !synced
                ? Helpers.UserErrorMessages.From(ex, "InventoryAudit.StockSync")
                : "حُدّث المخزون. أعد فتح شاشة الجرد لعرض النتيجة المحفوظة.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The checks are repeated here, and the row version comes from the report, not from
    /// _expectedSessionRowVersion.
    /// </summary>
    private async Task CloseWithDifferencesAsync()
    {
        // تفويض الإقفال يُفحص هنا أولاً، لا بمجرد تعطيل الزر.
        if (!CanCloseWithDifferences ||
            _differenceReport?.SessionRowVersion is not { Length: 8 } sessionVersion)
            return;

        var report = _differenceReport;
        IsBusy = true;
        try
        {
            // Sends the report's row version with the close command.
            await _mediator.Send(new CloseInventoryAuditWithDifferencesCommand(
                report.SessionId,
                sessionVersion));
            // After a successful close, all running-session state is dropped and the review stage
            // is hidden before the session lists are reloaded.
            _currentSessionId = null;
            _expectedSessionRowVersion = null;
            _sessionMatchedForApproval = false;
            _differenceReport = null;
            SelectedDifference = null;
            AuditDifferences.Clear();
            IsAuditInProgress = false;
            IsReviewStageVisible = false;
            await InitializeAsync();
            // الإقفال يحيل الجلسة فوراً إلى السجلات: تظهر في قائمة التاريخ مباشرةً.
            SelectedHistoricalAudit = HistoricalAudits.FirstOrDefault(x => x.SessionId == report.SessionId);
            // The status text states that the session is completed with differences and awaiting
            // settlement.
            SaveStatus = "مكتمل مع فروقات — بانتظار التسوية.";
        }
        catch (InventoryAuditCommitOutcomeUnknownException)
        {
            MarkCommitOutcomeUnknown();
            SaveStatus = "تعذر تأكيد حفظ النتيجة. أعد فتح شاشة الجرد للتحقق قبل المحاولة مجدداً.";
        }
        catch (Exception ex)
        {
            SaveStatus = Helpers.UserErrorMessages.From(ex, "InventoryAudit.CloseCount");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Loads the saved report for the selected historical session without making it current. This
    /// can enable the settlement and sync branches that accept a PendingSettlement historical
    /// session.
    /// </summary>
    public async Task ReviewHistoricalAuditAsync()
    {
        if (!CanReviewHistoricalAudit || SelectedHistoricalAudit is not { } audit) return;
        IsBusy = true;
        try
        {
            var report = await _mediator.Send(new GetInventoryAuditDifferencesQuery(audit.SessionId, ForSettlementReview: false));
            _differenceReport = report;
            // Stores the report's row version as returned, with no clone and no length check. The
            // Can* checks then validate its length.
            _expectedSessionRowVersion = report.SessionRowVersion;
            SelectedDifference = null;
            AuditDifferences.Clear();
            foreach (var row in report.Rows)
                AuditDifferences.Add(row);
            // The review stage is shown so the archived rows appear.
            IsReviewStageVisible = true;
            SaveStatus = report.Status == InventoryAuditSessionStatus.PendingSettlement
                ? "مكتمل مع فروقات — بانتظار التسوية."
                : "نتيجة العد المحفوظة.";
        }
        catch (Exception ex)
        {
            SaveStatus = Helpers.UserErrorMessages.From(ex, "InventoryAudit.History");
        }
        finally
        {
            // The finally block always releases busy and refreshes the approval state, even on
            // failure, so buttons reflect whatever report is now loaded.
            IsBusy = false;
            NotifyApprovalStateChanged();
            OnPropertyChanged(nameof(ReviewOutcomeMessage));
        }
    }

    /// <summary>
    /// يسترجع قطعة سُجّلت مفقودة ثم وُجدت أثناء الجرد عبر مسار الاسترجاع، ثم يعيد جلب فروقات الجلسة.
    /// </summary>
    private async Task RestoreFoundItemAsync()
    {
        // Recovery needs the report and the selected line's AuditLineId. Both are captured before
        // any await.
        if (!CanRestoreFoundItem || _differenceReport is not { } report ||
            SelectedDifference?.AuditLineId is not { } lineId)
            return;

        IsBusy = true;
        try
        {
            var item = await _mediator.Send(new GetFoundInventoryAuditItemQuery(report.SessionId, lineId));
            // The workflow handles prompting and the recovery command. A null receipt ends here
            // with no view change, and finally still runs.
            var receipt = await InventoryAuditMissingRecoveryWorkflow.RecoverAsync(
                _mediator, item, _missingRecoveryPrompt, _approvalCredentialPrompt,
                _approvalService?.IsSingleShopMode ?? false, report.SessionNumber);
            if (receipt is null) return;
            var restored = InventoryAuditMissingRecoveryWorkflow.SuccessMessage(receipt);
            SelectedDifference = null;
            // A separate try keeps a successful recovery from being reported as failed when only
            // the refresh afterwards throws.
            try
            {
                _differenceReport = await _mediator.Send(
                    new GetInventoryAuditDifferencesQuery(report.SessionId, ForSettlementReview: false));
                // The restore changes the session, so the new row version replaces the old one.
                _expectedSessionRowVersion = _differenceReport.SessionRowVersion;
                AuditDifferences.Clear();
                foreach (var row in _differenceReport.Rows)
                    AuditDifferences.Add(row);
                SaveStatus = restored;
            }
            catch (Exception refreshEx)
            {
                // If the refresh fails, the report and rows are dropped, so no action can use the
                // pre-recovery report.
                _differenceReport = null;
                AuditDifferences.Clear();
                SaveStatus = restored +
                    " تعذّر تحديث العرض. " + Helpers.UserErrorMessages.From(refreshEx, "InventoryAudit.RefreshAfterRecovery");
            }
        }
        catch (InventoryAuditCommitOutcomeUnknownException)
        {
            // Only recovery is latched as unknown here. The general commit flag is left untouched.
            _recoveryOutcomeUnknown = true;
            SaveStatus = "نتيجة الاسترجاع غير مؤكدة. أعد فتح الشاشة وتحقق من حالة القطعة قبل أي محاولة.";
        }
        catch (Exception ex)
        {
            SaveStatus = Helpers.UserErrorMessages.From(ex, "InventoryAudit.RecoverFoundItem");
        }
        finally
        {
            IsBusy = false;
            NotifyApprovalStateChanged();
            OnPropertyChanged(nameof(ReviewOutcomeMessage));
        }
    }

    /// <summary>
    /// يمسح الملخص قبل إعادة القراءة من الخادم كي لا يبقى اعتماد مبني على قراءة قديمة.
    /// </summary>
    private async Task<bool> RefreshProgressAsync()
    {
        // The report is cleared and the approval state re-raised before any await, so approval is
        // disabled during the reload.
        _differenceReport = null;
        AuditDifferences.Clear();
        NotifyApprovalStateChanged();
        try
        {
            // Finds the current session among the open sessions. If it is missing, the method
            // returns false without reloading anything.
            var sessions = await _mediator.Send(new GetOpenInventoryAuditsQuery());
            var current = sessions.FirstOrDefault(x =>
                _currentSessionId.HasValue && x.SessionId == _currentSessionId.Value);
            if (current == null) return false;

            SessionNumber = current.SessionNumber;
            // The row version is cloned only when it is eight bytes long. Any other length leaves
            // null, which disables approval and settlement.
            _expectedSessionRowVersion = current.RowVersion is { Length: 8 } rowVersion
                ? (byte[])current.RowVersion.Clone()
                : null;
            _sessionMatchedForApproval = current.IsMatchedForApproval;
            ExpectedAuditPieces = current.ExpectedPieces;
            ScannedAuditPieces = current.ScannedPieces;
            OnPropertyChanged(nameof(SessionNumber));
            OnPropertyChanged(nameof(ExpectedAuditPieces));
            OnPropertyChanged(nameof(ScannedAuditPieces));
            OnPropertyChanged(nameof(RemainingAuditPieces));
            NotifyApprovalStateChanged();
            // The differences load last, so the report reflects the counters and row version just
            // read.
            await LoadDifferencesAsync();
            return true;
        }
        catch { return false; /* إدراك الحالة لا يمنع المستخدم من العمل */ }
    }

    /// <summary>
    /// Lets the refresh command reload the differences without the busy flag or the review-stage
    /// changes.
    /// </summary>
    private async Task RefreshDifferencesAsync()
    {
        if (!_currentSessionId.HasValue || !CanUseAudit() || _commitOutcomeUnknown) return;
        await LoadDifferencesAsync();
    }

    /// <summary>
    /// Cancellation needs the report to show stock movement or unverified change tracking, and only
    /// works in single-shop mode while the review stage is hidden.
    /// </summary>
    public async Task CancelInvalidAuditAsync()
    {
        if (!CanCancelInvalidAudit || _currentSessionId is not { } sessionId)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The number is captured before the state is cleared, so the final status can still
            // name the cancelled session.
            var sessionNumber = SessionNumber;
            // The stored row version goes with the cancel command.
            await _mediator.Send(new CancelInvalidInventoryAuditCommand(
                sessionId,
                _expectedSessionRowVersion));
            _currentSessionId = null;
            _expectedSessionRowVersion = null;
            _sessionMatchedForApproval = false;
            _differenceReport = null;
            IsReviewStageVisible = false;
            SelectedDifference = null;
            AuditDifferences.Clear();
            IsAuditInProgress = false;
            // After cancelling, the lists are reloaded so Start can become available again.
            await InitializeAsync();
            SaveStatus = $"أُغلق الجرد {sessionNumber} دون اعتماد. يمكنك بدء جرد جديد.";
            LogMessage(SaveStatus);
        }
        catch (InventoryAuditCommitOutcomeUnknownException)
        {
            MarkCommitOutcomeUnknown();
            SaveStatus = "تعذر تأكيد إغلاق الجرد. أعد فتح شاشة الجرد للتحقق من حالته قبل المحاولة مجدداً.";
        }
        catch (Exception ex)
        {
            SaveStatus = Helpers.UserErrorMessages.From(ex, "InventoryAudit.CancelInvalid");
            LogMessage(SaveStatus);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Replaces the report for the current session. It returns with no change when there is no
    /// session.
    /// </summary>
    private async Task LoadDifferencesAsync()
    {
        if (!_currentSessionId.HasValue) return;

        // The old report and rows are cleared first, so a failed or interrupted load never leaves
        // stale data to approve against.
        _differenceReport = null;
        AuditDifferences.Clear();

        // نتيجة عرض قديمة بعد فشل أو سباق لا تُستخدم سنداً للاعتماد.
        _isRefreshingDifferences = true;
        OnPropertyChanged(nameof(DifferenceSummary));
        NotifyApprovalStateChanged();
        try
        {
            // Requests the normal review, not the settlement review.
            var report = await _mediator.Send(new GetInventoryAuditDifferencesQuery(
                _currentSessionId.Value,
                ForSettlementReview: false));
            _differenceReport = report;
            // The row version is refreshed from every successful report, so later commands send
            // the latest value.
            _expectedSessionRowVersion = report.SessionRowVersion is { Length: 8 } rowVersion
                ? (byte[])report.SessionRowVersion.Clone()
                : null;
            AuditDifferences.Clear();
            foreach (var row in report.Rows)
                AuditDifferences.Add(row);
            var priorLineId = _selectedDifference?.AuditLineId;
            SelectedDifference = priorLineId is { } lineId
                ? report.Rows.FirstOrDefault(x => x.AuditLineId == lineId)
                : null;
        }
        catch (Exception ex)
        {
            // On failure the review stage is hidden and the status says approval stays blocked.
            _differenceReport = null;
            IsReviewStageVisible = false;
            AuditDifferences.Clear();
            SaveStatus = "تعذر التحقق من الفروقات؛ بقي الاعتماد محجوباً. " + Helpers.UserErrorMessages.From(ex, "InventoryAudit.Differences");
        }
        finally
        {
            // Always clears the refreshing flag and re-raises state, including after a failure.
            _isRefreshingDifferences = false;
            OnPropertyChanged(nameof(DifferenceSummary));
            NotifyApprovalStateChanged();
            NotifySettlementStateChanged();
        }
    }

    /// <summary>
    /// Settles one individual shortage. The report is re-read first and every eligibility rule is
    /// re-checked against the fresh data before asking for a note or credentials.
    /// </summary>
    private async Task SettleSelectedShortageAsync(CancellationToken cancellationToken)
    {
        if (!CanSettleSelectedShortage ||
            _differenceReport is not { } report ||
            SelectedDifference?.AuditLineId is not { } lineId) return;

        var sessionId = report.SessionId;
        var sessionNumber = report.SessionNumber;
        try
        {
            IsBusy = true;
            SaveStatus = "جارٍ تحديث فروقات الجلسة والتحقق من المخزون...";
            // When no audit is running, the request asks for the settlement review. This is the
            // path for a historical session pending settlement.
            report = await _mediator.Send(new GetInventoryAuditDifferencesQuery(
                sessionId,
                ForSettlementReview: !IsAuditInProgress), cancellationToken);
            var selected = report.Rows.FirstOrDefault(x => x.AuditLineId == lineId);
            var differences = report.Rows.Where(x => x.DisplayStatus != "مطابق").ToArray();
            // Every non-matching row in the fresh report must be an individual shortage, and the
            // selected line must still qualify. For example, one surplus row anywhere aborts the
            // settlement.
            if (!IsEligibleIndividualShortage(report, selected) ||
                differences.Length == 0 ||
                differences.Any(x => !IsIndividualShortage(x)) ||
                report.SessionRowVersion is not { Length: 8 })
            {
                SaveStatus = "تغيرت بيانات الجرد أو تعذر التحقق منها؛ لم تبدأ التسوية.";
                LogMessage(SaveStatus);
                return;
            }
            var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            // The prompt is not null here, because CanSettleSelectedShortage requires it. A blank
            // or whitespace note cancels.
            var note = _settlementConfirmationPrompt!.RequestConfirmation(owner, differences);
            if (string.IsNullOrWhiteSpace(note)) return;

            // Credentials are requested only outside single-shop mode. The using declaration
            // disposes them when the method exits.
            var credentials = _approvalService?.IsSingleShopMode ?? false ? null : RequestApprovalCredentials(owner);
            using var _ = credentials;
            if (!(_approvalService?.IsSingleShopMode ?? false) && credentials is null)
            {
                SaveStatus = "لم يتم إنهاء الجرد؛ الجلسة محفوظة ويمكن مراجعتها لاحقاً.";
                return;
            }

            // A new settlement id is generated for each attempt and sent to the server.
            var settlementId = Guid.NewGuid();
            SaveStatus = "جارٍ حفظ التسوية والتحقق من نتيجتها...";
            // معرّف الموظف من الجلسة فقط؛ اسم المستخدم ليس معرّفاً.
            var approverEmployeeId = Guid.TryParse(_currentUserService.UserId, out var parsedApproverId) ? parsedApproverId : Guid.Empty;
            // Sends the fresh report's row version and the trimmed note. Without credentials, the
            // login is sent as empty and the password as null.
            var receipt = await _mediator.Send(
                new SettleIndividualInventoryAuditShortageCommand(
                    sessionId,
                    lineId,
                    settlementId,
                    report.SessionRowVersion,
                    approverEmployeeId,
                    note.Trim(),
                    credentials?.SqlLogin ?? string.Empty,
                    credentials?.Password),
                cancellationToken);
            // On success the session is removed locally. The open-session list is then reloaded
            // with Start held off until the reload completes.
            IsAuditInProgress = false;
            IsReviewStageVisible = false;
            _lastCompletedSessionNumber = sessionNumber;
            _currentSessionId = null;
            _expectedSessionRowVersion = null;
            _sessionMatchedForApproval = false;
            _differenceReport = null;
            SelectedDifference = null;
            AuditDifferences.Clear();
            var resolved = OpenAudits.FirstOrDefault(x => x.SessionId == sessionId);
            if (resolved is not null) OpenAudits.Remove(resolved);
            _openAuditsLoaded = false;
            ReplaceSessionLists(await _mediator.Send(new GetOpenInventoryAuditsQuery(), cancellationToken));
            _openAuditsLoaded = true;
            OnPropertyChanged(nameof(CanStartAudit));
            OnPropertyChanged(nameof(AuditSessionStatusMessage));
            // The N format prints the GUIDs without hyphens, and N0 prints the amount with no
            // decimals.
            SaveStatus = $"اكتملت التسوية ذرياً. رقم التسوية {receipt.SettlementId:N}، القيد {receipt.JournalEntryId:N}، القيمة {receipt.AmountIQD:N0} د.ع.";
            LogMessage(SaveStatus);
        }
        catch (InventoryAuditCommitOutcomeUnknownException)
        {
            MarkCommitOutcomeUnknown();
            SaveStatus = "تعذر تأكيد نتيجة التسوية. لا تعاودها؛ أعد تحميل الجلسة وتحقق من سجل التسوية أولاً.";
            LogMessage(SaveStatus);
        }
        catch (InventoryAuditCommitOutcomeNotCommittedException)
        {
            // تأكدت إعادة القراءة أن التسوية لم تُرحّل؛ بقيت الجلسة مفتوحة والفروقات قائمة.
            SaveStatus = "أكدت إعادة القراءة أن التسوية لم تُرحّل. حدّث الجلسة قبل محاولة جديدة.";
            LogMessage(SaveStatus);
        }
        catch (Exception ex)
        {
            // An access error also clears any cached approval credentials.
            if (ex is UnauthorizedAccessException) ClearCachedApprovalCredentials();
            SaveStatus = Helpers.UserErrorMessages.From(ex, "InventoryAudit.Settlement");
            LogMessage(SaveStatus);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// A report-level check. It requires verified tracking, no stock movement, snapshot version 2
    /// or higher, only trusted pre-snapshot rows, and a selected row that is an individual
    /// shortage.
    /// </summary>
    private static bool IsEligibleIndividualShortage(
        InventoryAuditDifferenceReport report,
        InventoryAuditDifferenceRow? selected)
        => report.ChangeTrackingVerified &&
           !report.HasStockMovement &&
           report.SnapshotVersion >= 2 &&
           report.Rows.Count > 0 &&
           report.Rows.All(x =>
               !x.IsPostSnapshot && x.IsSnapshotTrusted && !x.HasStockMovement && !x.CurrentItemMissing) &&
           selected is not null &&
           IsIndividualShortage(selected) &&
           report.Rows.Any(x =>
               x.AuditLineId == selected.AuditLineId ||
               ReferenceEquals(x, selected));

    /// <summary>
    /// Example: a non-bulk row with 1 expected, 0 scanned, Pending status, positive review value
    /// and a line id qualifies. A tray row, or a row with 1 scanned, does not.
    /// </summary>
    private static bool IsIndividualShortage(InventoryAuditDifferenceRow row)
        => row is { IsBulkItem: false, ExpectedPieces: 1, ScannedPieces: 0 } &&
           row.LineStatus == AuditLineStatus.Pending &&
           row.IsSnapshotTrusted &&
           !row.IsPostSnapshot &&
           !row.HasStockMovement &&
           !row.CurrentItemMissing &&
           row.ReviewValueIQD is > 0 &&
           row.AuditLineId.HasValue;

    /// <summary>
    /// Runs once. It unsubscribes from the scale and starts the disconnect without awaiting it.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _scaleService.OnWeightReceived -= ScaleService_OnWeightReceived;
            _ = _scaleService.DisconnectAsync();
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// The reading may arrive off the UI thread, so the dispatcher applies it. It updates both the
    /// display value and the weight that a tray scan will send.
    /// </summary>
    private void ScaleService_OnWeightReceived(decimal weight)
    {
        // لا تُقبل قراءة الميزان إلا أثناء جرد قائم بوزن مقاس.
        if (AcceptsScaleWeight)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentScaleWeight = weight;
                ScannedWeight = weight;
            });
        }
    }

    /// <summary>
    /// Starts a new session. On success it marks the audit as running, then refreshes progress to
    /// fill in the number, counters and report.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteStartAudit))]
    private async Task StartAuditAsync()
    {
        if (!CanStartAudit || !CanUseAudit()) return;
        try
        {
            IsBusy = true;
            SaveStatus = "جارٍ الحفظ...";
            var startRequest = new StartInventoryAuditCommand { Notes = "بدء جرد المخزون" };
            // The returned id becomes the current session before the progress refresh reads it.
            var sessionId = await _mediator.Send(startRequest);
            _currentSessionId = sessionId;
            _lastCompletedSessionNumber = null;
            IsReviewStageVisible = false;
            IsAuditInProgress = true;
            _reviewAndFinishAuditCommand?.NotifyCanExecuteChanged();
            // A false result means only the summary refresh failed. The session itself already
            // exists.
            var verified = await RefreshProgressAsync();
            // الجلسة محفوظة على الخادم حتى إن تعذر تحديث الملخص بعدها.
            SaveStatus = verified ? "تم حفظ الجرد" : "تم حفظ الجرد؛ تعذر تحديث الملخص";
            LogMessage("تم بدء جلسة جرد جديدة بنجاح. يرجى البدء بالمسح الضوئي للقطع أو وزن الصواني.");
        }
        catch (Exception ex)
        {
            if (ex is InventoryAuditCommitOutcomeUnknownException)
            {
                MarkCommitOutcomeUnknown();
                SaveStatus = "انقطع الاتصال أثناء حفظ العملية. قد تكون البيانات حُفظت بالفعل. يُرجى إعادة تحميل الجرد والتحقق من آخر نتيجة قبل المحاولة مجدداً.";
                LogMessage(SaveStatus);
                return;
            }

            SaveStatus = "تعذر بدء الجرد";
            LogMessage("تعذر بدء الجرد: " + Helpers.UserErrorMessages.From(ex, "InventoryAudit.Start"));
            // Other failures reload the session lists so Start reflects the server.
            await InitializeAsync();
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Looks up the scanned barcode. A single piece is saved at once, while a tray only loads its
    /// expected figures for count and weight entry.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecutePreviewBarcode))]
    private async Task PreviewBarcodeAsync()
    {
        if (IsBusy || _commitOutcomeUnknown || !_currentSessionId.HasValue || string.IsNullOrWhiteSpace(BarcodeInput)) return;
        // Separates lookup failures from save failures, so only the save failure changes the
        // status.
        var saveStarted = false;
        try
        {
            IsBusy = true;
            var info = await _mediator.Send(new GetAuditItemInfoQuery(_currentSessionId.Value, BarcodeInput.Trim()));
            // The input is replaced by the barcode the server returned.
            BarcodeInput = info.Barcode;
            AuditItemName = info.ProductName;
            AuditItemBarcode = info.Barcode;
            ExpectedPieces = info.ExpectedPieces;
            ExpectedWeight = info.ExpectedWeight;
            IsBulkAuditItem = info.IsBulkItem;
            // Trays start with the expected count and weight already filled in, ready to be
            // corrected.
            ScannedPiecesInput = info.IsBulkItem ? info.ExpectedPieces.ToString(System.Globalization.CultureInfo.CurrentCulture) : "1";
            ScannedPieces = info.IsBulkItem ? info.ExpectedPieces : 1;
            // القطعة الواحدة: الوزن الأصلي يُرسل كما هو ولا يُعتبر وزناً مقاساً من الميزان.
            ScannedWeight = info.IsBulkItem ? info.ExpectedWeight : 0m;
            IsWeightMeasured = info.IsBulkItem;
            if (!info.IsBulkItem)
            {
                SaveStatus = "جارٍ الحفظ...";
                saveStarted = true;
                // A single piece sends one piece with its expected weight, marked as not measured.
                var scanRequest = new ScanAuditItemCommand
                {
                    SessionId = _currentSessionId.Value,
                    Barcode = info.Barcode,
                    ScannedPieces = 1,
                    ScannedWeight = info.ExpectedWeight,
                    IsWeightMeasured = false
                };
                await _mediator.Send(scanRequest);
                var verified = await RefreshProgressAsync();
                SaveStatus = verified ? "تم حفظ الجرد" : "تم حفظ الجرد؛ تعذر تحديث الملخص";
                LogMessage($"تم إثبات وجود القطعة: {info.ProductName} ({info.Barcode})");
                // Cleared only after a successful save, so a failed save keeps the input for a
                // retry.
                BarcodeInput = string.Empty; AuditItemName = string.Empty; AuditItemBarcode = string.Empty;
            }
            else LogMessage($"الصينية: {info.ProductName} — المتوقع {info.ExpectedPieces} قطعة. أدخل العدد الفعلي ثم سجّل الجرد.");
        }
        catch (Exception ex)
        {
            if (ex is InventoryAuditCommitOutcomeUnknownException)
            {
                MarkCommitOutcomeUnknown();
                SaveStatus = "انقطع الاتصال أثناء حفظ العملية. قد تكون البيانات حُفظت بالفعل. يُرجى إعادة تحميل الجرد والتحقق من آخر نتيجة قبل المحاولة مجدداً.";
                LogMessage(SaveStatus);
                return;
            }

            if (saveStarted) SaveStatus = "تعذر الحفظ — لم تُعتمد العملية الأخيرة";
            LogMessage("تعذر قراءة بيانات المادة: " + Helpers.UserErrorMessages.From(ex, "InventoryAudit.Preview"));
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Saves a tray count after validation. Each rejection logs a message, sets the status and
    /// shows a right-to-left warning box when an application is running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteScanBarcode))]
    private async Task ScanBarcodeAsync()
    {
        if (IsBusy || _commitOutcomeUnknown || !_currentSessionId.HasValue ||
            !IsBulkAuditItem || string.IsNullOrWhiteSpace(BarcodeInput)) return;
        // The counted pieces come from the text input, not from ScannedPieces.
        if (!InventoryAuditCountParser.TryParse(ScannedPiecesInput, out var parsedScannedPieces))
        {
            LogMessage("عدد القطع يجب أن يكون عدداً صحيحاً غير سالب.");
            return;
        }

        // رفض كمية تتجاوز الكمية الأصلية للصينية
        if (parsedScannedPieces > ExpectedPieces)
        {
            // Example: a tray expecting 12 pieces rejects 13 before any save.
            string msg = $"الكمية المدخلة ({parsedScannedPieces}) أكبر من الكمية الأصلية للصينية ({ExpectedPieces} قطعة). تم رفض الحفظ، يرجى إدخال كمية صحيحة.";
            LogMessage(msg);
            SaveStatus = msg;
            if (System.Windows.Application.Current != null)
                MessageBox.Show(System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive), msg, "تنبيه - كمية غير مقبولة", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);
            return;
        }

        // التحقق من وزن الصينية
        if (ExpectedWeight > 0 && ScannedWeight > ExpectedWeight)
        {
            // Applies only when an expected weight exists. Example: expected 100 g, entered 101 g,
            // rejected.
            string msg = $"الوزن المدخل ({ScannedWeight:N2} غ) أكبر من الوزن الأصلي المسجل للصينية ({ExpectedWeight:N2} غ). تم رفض الحفظ، يرجى إدخال وزن صحيح.";
            LogMessage(msg);
            SaveStatus = msg;
            if (System.Windows.Application.Current != null)
                MessageBox.Show(System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive), msg, "تنبيه - وزن غير مقبول", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);
            return;
        }

        // طلب التأكد من كتابة الوزن عند النقص
        if (parsedScannedPieces < ExpectedPieces && parsedScannedPieces > 0 && ExpectedWeight > 0 && ScannedWeight >= ExpectedWeight)
        {
            // Example: expected 12 pieces at 100 g, counted 10 with 100 g. The weight must fall
            // below 100 g when pieces are missing.
            string msg = $"يوجد نقص في عدد قطع الصينية ({ExpectedPieces - parsedScannedPieces} قطعة مفقودة)، فلا يمكن أن يكون الوزن المدخل ({ScannedWeight:N2} غ) مساوياً أو أكبر من الوزن الكلي الأصلي ({ExpectedWeight:N2} غ). يرجى كتابة الوزن الفعلي للقطع المتبقية.";
            LogMessage(msg);
            SaveStatus = msg;
            if (System.Windows.Application.Current != null)
                MessageBox.Show(System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive), msg, "تنبيه - وزن غير دقيق", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);
            return;
        }

        // إذا كانت الكمية نقصاً ولكن الوزن لم يُدخل (أو 0)
        if (parsedScannedPieces < ExpectedPieces && parsedScannedPieces > 0 && ScannedWeight <= 0)
        {
            // A partial shortage also needs a positive weight. Zero pieces skips both of these
            // checks, because each requires more than 0 pieces.
            string msg = "عند وجود نقص في الصينية، يرجى كتابة الوزن الفعلي للقطع الموجودة.";
            LogMessage(msg);
            SaveStatus = msg;
            if (System.Windows.Application.Current != null)
                MessageBox.Show(System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive), msg, "تنبيه - الوزن مطلوب", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);
            return;
        }

        // An empty tray is always sent with weight 0, whatever was entered or read from the scale.
        if (parsedScannedPieces == 0)
        {
            ScannedWeight = 0m;
        }

        try
        {
            IsBusy = true;
            SaveStatus = "جارٍ الحفظ...";
            // The typed barcode is used when present, and the previewed barcode otherwise.
            var request = new ScanAuditItemCommand
            {
                SessionId = _currentSessionId.Value,
                Barcode = string.IsNullOrWhiteSpace(BarcodeInput) ? AuditItemBarcode : BarcodeInput,
                ScannedWeight = ScannedWeight,
                ScannedPieces = parsedScannedPieces,
                IsWeightMeasured = IsWeightMeasured
            };
            await _mediator.Send(request);
            var verified = await RefreshProgressAsync();
            SaveStatus = verified ? "تم حفظ الجرد" : "تم حفظ الجرد؛ تعذر تحديث الملخص";
            // Logged before the input is cleared, so the message shows the saved barcode.
            LogMessage($"تم جرد العنصر: {BarcodeInput}");
            BarcodeInput = string.Empty;
            AuditItemName = string.Empty;
            AuditItemBarcode = string.Empty;
            IsBulkAuditItem = false;
            ScannedWeight = 0m;
            ScannedPieces = 1;
            ScannedPiecesInput = "1";
            IsWeightMeasured = false;
        }
        catch (Exception ex)
        {
            if (ex is InventoryAuditCommitOutcomeUnknownException)
            {
                MarkCommitOutcomeUnknown();
                SaveStatus = "انقطع الاتصال أثناء حفظ العملية. قد تكون البيانات حُفظت بالفعل. يُرجى إعادة تحميل الجرد والتحقق من آخر نتيجة قبل المحاولة مجدداً.";
                LogMessage(SaveStatus);
                return;
            }

            SaveStatus = "تعذر الحفظ — لم تُعتمد العملية الأخيرة";
            LogMessage("تعذر مسح القطعة: " + Helpers.UserErrorMessages.From(ex, "InventoryAudit.Scan"));
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Only reports whether the scale is connected. Readings themselves arrive through the weight
    /// event.
    /// </summary>
    [RelayCommand]
    private void ReadScale()
    {
        if (_scaleService.IsConnected) LogMessage("الميزان متصل، يرجى انتظار القراءة التلقائية...");
        else LogMessage("الميزان غير متصل.");
    }

    /// <summary>
    /// Approves a fully matched session. The differences are reloaded and the match is re-checked
    /// before any credentials are requested.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCompleteAudit))]
    private async Task CompleteAuditAsync()
    {
        // يعاد الفحص هنا لأن الاعتماد قد يُستدعى مباشرة بعد المراجعة.
        if (!CanCompleteAudit || _commitOutcomeUnknown || !_currentSessionId.HasValue || !IsAuditInProgress) return;
        try
        {
            IsBusy = true;
            SaveStatus = "جارٍ تحديث الفروقات والتحقق قبل الاعتماد...";

            await LoadDifferencesAsync();
            // The fresh report must be fully matched, belong to the current session, and agree
            // with the server match flag, and an eight-byte row version must be present.
            if (_differenceReport is {  IsFullyMatched: true } &&
                _differenceReport.SessionId == _currentSessionId &&
                _sessionMatchedForApproval &&

                _expectedSessionRowVersion is { Length: 8 } expectedRowVersion)
            {
                var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                // Outside single-shop mode the credentials are requested, and the using
                // declaration disposes them at the end of this block.
                using var credentials = (_approvalService?.IsSingleShopMode ?? false)
                    ? null
                    : RequestApprovalCredentials(owner);
                // Without credentials the method returns and the session stays open.
                if (_approvalService?.IsSingleShopMode != true && credentials is null)
                {
                    return;
                }

                SaveStatus = "جارٍ التحقق والاعتماد...";
                var completedSessionId = _currentSessionId.Value;
                // A clone is sent, so the stored field can be cleared below without affecting the
                // command.
                var rowVersion = (byte[])_expectedSessionRowVersion.Clone();
                // يُرسل معرّف الموظف لا اسم الدخول؛ اسم الدخول لا يتحول إلى GUID.
                var approverEmployeeId = Guid.TryParse(_currentUserService.UserId, out var parsedApproverId)
                    ? parsedApproverId
                    : Guid.Empty;
                // The user id is sent as the approver when it parses as a GUID, otherwise
                // Guid.Empty. The SQL login and password come from the credentials.
                await _mediator.Send(new CompleteInventoryAuditCommand
                {
                    SessionId = completedSessionId,
                    ExpectedSessionRowVersion = rowVersion,
                    ApproverEmployeeId = approverEmployeeId,
                    ApprovalSqlLogin = credentials?.SqlLogin ?? string.Empty,
                    ApprovalSqlPassword = credentials?.Password
                });
                // Success clears the running-session state and removes the session from the open
                // list without querying the server.
                IsAuditInProgress = false;
                _lastCompletedSessionNumber = SessionNumber;
                _currentSessionId = null;
                _expectedSessionRowVersion = null;
                _sessionMatchedForApproval = false;
                _differenceReport = null;
                AuditDifferences.Clear();
                NotifyApprovalStateChanged();
                OnPropertyChanged(nameof(AuditSessionStatusMessage));

                // إزالة الجلسة المعتمدة من قائمة الجلسات المفتوحة محلياً.
                var sessionToRemove = OpenAudits.FirstOrDefault(x => x.SessionId == completedSessionId);
                if (sessionToRemove != null) OpenAudits.Remove(sessionToRemove);
                if (SelectedOpenAudit?.SessionId == completedSessionId) SelectedOpenAudit = null;
                OnPropertyChanged(nameof(CanStartAudit));

                SaveStatus = "اكتمل اعتماد الجرد";
                LogMessage("اكتمل اعتماد الجرد.");
            }
            else
            {
                // قد تكون البيانات تغيرت أثناء التحقق أو تعذر إثبات الاتساق؛ الجلسة تبقى مفتوحة ولا تعتمد.
                SaveStatus = "تغيرت نتيجة الجرد أو تعذر التحقق منها؛ بقيت الجلسة مفتوحة ولم يبدأ الاعتماد.";
                LogMessage(SaveStatus);
            }
        }
        catch (InventoryAuditCommitOutcomeUnknownException)
        {
            MarkCommitOutcomeUnknown();
            SaveStatus = "انقطع الاتصال أثناء حفظ العملية. قد تكون البيانات حُفظت بالفعل. يُرجى إعادة تحميل الجرد والتحقق من آخر نتيجة قبل المحاولة مجدداً.";
            LogMessage(SaveStatus);
        }
        catch (InventoryAuditCompletionBlockedException blocked)
        {
            // تغيّرت البيانات أو اللقطة: تظل الجلسة مفتوحة ويُعاد تحميل الفروقات.
            await LoadDifferencesAsync();
            // Any blocked-completion exception reloads the differences first, then shows the
            // exception's message.
            SaveStatus = blocked.Message;
            LogMessage(blocked.Message);
        }
        catch (UnauthorizedAccessException)
        {
            // Rejected credentials are cleared from the store.
            ClearCachedApprovalCredentials();
            SaveStatus = "تعذر التحقق من حساب الاعتماد؛ بقيت الجلسة مفتوحة.";
            LogMessage(SaveStatus);
        }
        catch (InventoryAuditCommitOutcomeNotCommittedException)
        {
            // تأكد أن الاعتماد لم يُرحّل؛ بقيت الجلسة مفتوحة.
            SaveStatus = "لم نتأكد من حفظ الاعتماد؛ بقي الجرد مفتوحاً. أعد تحميل الجلسة قبل أي محاولة أخرى.";
            LogMessage(SaveStatus);
        }
        catch (Exception ex)
        {
            SaveStatus = "تعذر اعتماد الجرد — بقيت الجلسة مفتوحة";
            LogMessage("تعذر إنهاء الجرد: " + Helpers.UserErrorMessages.From(ex, "InventoryAudit.Finish"));
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Finalizes the running session after showing expected, scanned and unscanned counts. Unlike
    /// CompleteAuditAsync, it needs no matched report or row version.
    /// </summary>
    public async Task FinalizeAndApproveAuditAsync()
    {
        if (!CanFinalizeAndApproveAudit || !_currentSessionId.HasValue || !IsAuditInProgress) return;
        // The local counters are used unless the expected count is 0.
        var expectedSnapshotCount = ExpectedAuditPieces;
        var scannedRegisteredCount = ScannedAuditPieces;
        // A zero count is recomputed from the report's rows. Query failures are ignored, and the
        // local values stay.
        if (expectedSnapshotCount == 0 && _currentSessionId.HasValue)
        {
            try
            {
                var currentReport = await _mediator.Send(new GetInventoryAuditDifferencesQuery(
                    _currentSessionId.Value,
                    ForSettlementReview: false));
                if (currentReport is { Rows.Count: > 0 } r)
                {
                    // Example: rows expecting 3, 5 and 2 pieces with 3, 4 and 2 scanned give 10
                    // expected and 9 scanned.
                    expectedSnapshotCount = r.Rows.Sum(row => row.ExpectedPieces);
                    scannedRegisteredCount = r.Rows.Sum(row => row.ScannedPieces);

                    ExpectedAuditPieces = expectedSnapshotCount;
                    ScannedAuditPieces = scannedRegisteredCount;
                    OnPropertyChanged(nameof(ExpectedAuditPieces));
                    OnPropertyChanged(nameof(ScannedAuditPieces));
                    OnPropertyChanged(nameof(RemainingAuditPieces));
                }
            }
            catch
            {
                // نستخدم العدادات المحلية في حال تعذر التحميل
            }
        }

        // Example: 40 expected and 37 scanned shows 3 pieces to be marked missing. Clamped at
        // zero.
        var unscannedCount = Math.Max(0, expectedSnapshotCount - scannedRegisteredCount);
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        var confirmationMessage = $"تأكيد إنهاء واعتماد الجرد:\n\n" +
                                  $"• إجمالي القطع المتوقعة: {expectedSnapshotCount}\n" +
                                  $"• القطع الممسوحة (الموجودة في المخزن): {scannedRegisteredCount}\n" +
                                  $"• القطع غير الممسوحة (ستتحول إلى مفقود): {unscannedCount}\n\n" +
                                  $"هل أنت متأكد من اعتماد هذا الجرد وتحديث المخزون الآن؟";

        // Uses the injected prompt, otherwise a message box that defaults to No. Without an
        // application object, the confirmation counts as given.
        bool confirm = _closePrompt is not null 
            ? _closePrompt.ConfirmStockUpdate(owner, confirmationMessage)
            : System.Windows.Application.Current == null || MessageBox.Show(
                confirmationMessage,
                "اعتماد الجرد وتحديث المخزون",
                MessageBoxButton.YesNo, 
                MessageBoxImage.Question,
                MessageBoxResult.No, 
                System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign) == MessageBoxResult.Yes;

        if (!confirm) return;

        try
        {
            IsBusy = true;
            SaveStatus = "جارٍ اعتماد الجرد وتحديث المخزون...";

            // The command carries only the session id.
            var result = await _mediator.Send(new FinalizeInventoryAuditCommand(_currentSessionId.Value));

            // After success the session and counters are reset before the result summary is shown.
            IsAuditInProgress = false;
            _lastCompletedSessionNumber = SessionNumber;
            _currentSessionId = null;
            _expectedSessionRowVersion = null;
            _sessionMatchedForApproval = false;
            _differenceReport = null;
            AuditDifferences.Clear();
            ExpectedAuditPieces = 0;
            ScannedAuditPieces = 0;
            OnPropertyChanged(nameof(ExpectedAuditPieces));
            OnPropertyChanged(nameof(ScannedAuditPieces));
            OnPropertyChanged(nameof(RemainingAuditPieces));

            SaveStatus = "اكتمل اعتماد الجرد وتحديث المخزون بنجاح";
            LogMessage($"اكتمل اعتماد الجرد بنجاح: تم تثبيت الموجودات ({result.TotalItemsScanned})، وتحويل {result.MissingItemsCount} قطعة إلى مفقود، وتحديث {result.TraysWithShortageCount} صينية بها نقص.");

            if (System.Windows.Application.Current != null)
            {
                MessageBox.Show(
                    $"اكتمل اعتماد الجرد بنجاح!\n\n" +
                    $"• القطع الموجودة: {result.TotalItemsScanned}\n" +
                    $"• القطع المفقودة: {result.MissingItemsCount}\n" +
                    $"• الصواني بنقص: {result.TraysWithShortageCount}",
                    "تم اعتماد الجرد",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    MessageBoxResult.OK,
                    System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);
            }

            // Reloads the session lists from the server after finalizing.
            var openSessions = await _mediator.Send(new GetOpenInventoryAuditsQuery());
            ReplaceSessionLists(openSessions);

            NotifyApprovalStateChanged();
            OnPropertyChanged(nameof(CanFinalizeAndApproveAudit));
            OnPropertyChanged(nameof(AuditSessionStatusMessage));
            OnPropertyChanged(nameof(CanStartAudit));
        }
        catch (Exception ex)
        {
            // Every failure is reported here. The unknown-result flag is never set on this path.
            SaveStatus = "تعذر اعتماد الجرد";
            LogMessage("تعذر اعتماد الجرد: " + Helpers.UserErrorMessages.From(ex, "InventoryAudit.Finalize"));
            if (System.Windows.Application.Current != null)
            {
                string detailed = ex.InnerException != null
                    ? $"{ex.Message}\n({ex.InnerException.Message})"
                    : ex.Message;
                MessageBox.Show($"تعذر اعتماد الجرد: {detailed}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Entries are inserted at index 0, so the newest appears first. The dispatcher is used when
    /// one exists.
    /// </summary>
    private void LogMessage(string message)
    {
        // يُسجَّل على خيط الواجهة إن وُجد، وإلا مباشرةً.
        if (System.Windows.Application.Current?.Dispatcher is not null)
            System.Windows.Application.Current.Dispatcher.Invoke(() => AuditLogs.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}"));
        else
            AuditLogs.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
    }

    /// <summary>
    /// Applies when the snapshot version is below 2 or the baseline is unverified, and is empty
    /// otherwise.
    /// </summary>
    private string GetLegacySessionExplanation()
        => CurrentSnapshotVersion < 2 || !CurrentBaselineVerified
            ? "جلسة قديمة غير صالحة للاستئناف أو الاعتماد. ابدأ جرداً جديداً؛ لم تتغير بيانات الجلسة القديمة."
            : string.Empty;

    /// <summary>
    /// Returns the first failing condition as guidance, checked in order: unknown result, busy,
    /// idle, permission, report presence, snapshot validity, stock movement, empty report,
    /// differences, row version, then an approval route.
    /// </summary>
    private string GetCompleteApprovalGuidance()
    {
        if (_commitOutcomeUnknown) return "جارٍ التحقق من النتيجة. لا تكرر المحاولة الآن.";
        if (IsBusy) return "جارٍ حفظ الجرد.";
        if (!IsAuditInProgress)
            return SelectedOpenAudit is null
                ? "اختر جلسة معلّقة واستأنفها أولاً؛ المكتملة لا تظهر في قائمة الاستئناف."
                : SelectedOpenAudit.IsTrustedForResume ? "استأنف الجلسة لعرض نتيجتها." : GetLegacySessionExplanation();
        if (!CanApproveAudit) return "تحقق من تسجيل الدخول وإعداد اعتماد الجرد.";
        if (_differenceReport is null) return "اضغط «مراجعة وإنهاء» لتحديث النتيجة.";
        if (_differenceReport.SnapshotVersion < 2 || !_differenceReport.ChangeTrackingVerified)
            return "تعذر التحقق من الجرد؛ ابدأ جلسة جديدة.";
        if (_differenceReport.HasStockMovement) return "تغير المخزون أثناء الجرد؛ يلزم جرد جديد.";
        if (_differenceReport.Rows.Count == 0) return "لا يمكن إنهاء جرد فارغ.";
        if (!_differenceReport.IsFullyMatched || !_sessionMatchedForApproval)
            return "توجد فروقات؛ راجعها أدناه.";
        if (_expectedSessionRowVersion is not { Length: 8 }) return "تعذر تحديث حالة الجلسة.";
        return _approvalService?.IsSingleShopMode == true || _approvalCredentialPrompt != null
            ? "الجرد مطابق ويمكن اعتماده."
            : "الاعتماد غير متاح حالياً.";
    }

    /// <summary>
    /// Follows the same pattern for settlement. Any non-matching row that is not an individual
    /// shortage blocks it before a row selection is asked for.
    /// </summary>
    private string GetSettlementApprovalGuidance()
    {
        if (_commitOutcomeUnknown) return "جارٍ التحقق من النتيجة. لا تكرر المحاولة الآن.";
        if (IsBusy) return "جارٍ حفظ الجرد.";
        if (_differenceReport?.Status == InventoryAuditSessionStatus.Completed) return "التسوية مسجلة؛ نتيجة العد الأصلية محفوظة.";
        if (!IsAuditInProgress && _differenceReport?.Status != InventoryAuditSessionStatus.PendingSettlement)
            return SelectedOpenAudit is null
                ? "اختر جلسة معلّقة واستأنفها أولاً؛ المكتملة لا تظهر في قائمة الاستئناف."
                : SelectedOpenAudit.IsTrustedForResume ? "استأنف الجلسة لعرض الفروقات." : GetLegacySessionExplanation();
        if (!CanApproveAudit) return "تحقق من تسجيل الدخول وإعداد التسوية.";
        if (_differenceReport is null) return "راجع نتيجة الجرد أولاً.";
        if (_differenceReport.SnapshotVersion < 2 || !_differenceReport.ChangeTrackingVerified)
            return "تعذر التحقق من الجرد؛ لا يمكن التسوية.";
        if (_differenceReport.HasStockMovement ||
            _differenceReport.Rows.Any(x => x.IsPostSnapshot || !x.IsSnapshotTrusted || x.CurrentItemMissing || x.HasStockMovement))
            return "تغيرت بيانات المخزون؛ لا يمكن التسوية.";
        if (_differenceReport.Rows.Where(x => x.DisplayStatus != "مطابق").Any(x => !IsIndividualShortage(x)))
            return "توجد فروقات لا يمكن تسويتها بأمان.";
        if (SelectedDifference is null) return "حدد قطعة ناقصة مؤهلة من القائمة.";
        if ((_approvalService?.IsSingleShopMode != true && _approvalCredentialPrompt == null) || _settlementConfirmationPrompt == null)
            return "التسوية غير متاحة حالياً.";
        if (_expectedSessionRowVersion is not { Length: 8 }) return "تعذر تحديث حالة الجلسة.";
        return "أكد التسوية لإتمامها.";
    }

    /// <summary>
    /// Raises both the property and the command state, because the start button binds to the
    /// command.
    /// </summary>
    private void NotifyCanStartAuditChanged()
    {
        OnPropertyChanged(nameof(CanStartAudit));
        StartAuditCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Gathers the notifications for every computed approval property and command, since these are
    /// not raised automatically. It ends by raising the settlement group.
    /// </summary>
    private void NotifyApprovalStateChanged()
    {
        // يجمع إشعارات حالة الاعتماد في مكان واحد.
        OnPropertyChanged(nameof(CanCompleteAudit));
        OnPropertyChanged(nameof(CanReviewAndFinishAudit));
        OnPropertyChanged(nameof(CompleteApprovalStatusMessage));
        OnPropertyChanged(nameof(AuditSessionStatusMessage));
        OnPropertyChanged(nameof(DifferenceSummary));
        CompleteAuditCommand?.NotifyCanExecuteChanged();
        _finalizeAndApproveAuditCommand?.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanFinalizeAndApproveAudit));
        _reviewAndFinishAuditCommand?.NotifyCanExecuteChanged();
        _refreshDifferencesCommand?.NotifyCanExecuteChanged();
        NotifySettlementStateChanged();
    }

    /// <summary>
    /// Latches the unknown result and re-raises every property and command that checks it, so the
    /// view disables them at once.
    /// </summary>
    private void MarkCommitOutcomeUnknown()
    {
        _commitOutcomeUnknown = true;
        OnPropertyChanged(nameof(IsCommitOutcomeUnknown));
        OnPropertyChanged(nameof(CanStartAudit));
        OnPropertyChanged(nameof(CanInteract));
        OnPropertyChanged(nameof(CanCompleteAudit));
        OnPropertyChanged(nameof(CanReviewAndFinishAudit));
        OnPropertyChanged(nameof(CanCancelInvalidAudit));
        OnPropertyChanged(nameof(CompleteApprovalStatusMessage));
        OnPropertyChanged(nameof(SettlementApprovalStatusMessage));
        OnPropertyChanged(nameof(AuditSessionStatusMessage));
        OnPropertyChanged(nameof(DifferenceSummary));
        StartAuditCommand?.NotifyCanExecuteChanged();
        PreviewBarcodeCommand?.NotifyCanExecuteChanged();
        ScanBarcodeCommand?.NotifyCanExecuteChanged();
        CompleteAuditCommand?.NotifyCanExecuteChanged();
        _finalizeAndApproveAuditCommand?.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanFinalizeAndApproveAudit));
        _refreshDifferencesCommand?.NotifyCanExecuteChanged();
        _settleSelectedShortageCommand?.NotifyCanExecuteChanged();
        _reviewAndFinishAuditCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Raises the settlement, review-action and recovery state. Commands not created yet are
    /// skipped through ?..
    /// </summary>
    private void NotifySettlementStateChanged()
    {
        OnPropertyChanged(nameof(CanSettleSelectedShortage));
        OnPropertyChanged(nameof(CanCancelInvalidAudit));
        OnPropertyChanged(nameof(CanCloseWithDifferences));
        OnPropertyChanged(nameof(CanSynchronizeStock));
        OnPropertyChanged(nameof(IsReviewActionsVisible));
        _synchronizeStockCommand?.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanReviewHistoricalAudit));
        OnPropertyChanged(nameof(CanRestoreFoundItem));

        OnPropertyChanged(nameof(SettlementApprovalStatusMessage));
        OnPropertyChanged(nameof(CanLeaveAudit));
        _settleSelectedShortageCommand?.NotifyCanExecuteChanged();
        _closeWithDifferencesCommand?.NotifyCanExecuteChanged();
        _restoreFoundItemCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Hides the review stage, which returns to scanning. It does nothing while idle or busy.
    /// </summary>
    public IRelayCommand ContinueCountCommand => _continueCountCommand ??= new RelayCommand(() =>
    {
        if (!IsAuditInProgress || IsBusy) return;
        // «متابعة العد» تعيد الشاشة إلى وضع العمل.
        IsReviewStageVisible = false;
        SaveStatus = "يمكنك متابعة العد.";
    });
}
