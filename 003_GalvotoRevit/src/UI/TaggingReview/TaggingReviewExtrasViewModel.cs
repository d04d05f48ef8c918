/*
 * Backs the feedback prompt shown after a tagging run that has a telemetry event id, and stamps
 * the review entries on save. Each user action (rating toggle, reason toggle, note submit) builds
 * the next immutable feedback record and passes it to QueueFeedbackSave, which starts
 * SaveFeedbackAsync without awaiting it. That method shows the new state before the service call
 * and marks saving, which locks edits and the note input. If the call throws, it rolls back to the
 * prior feedback and draft. Only feedback the service accepted is copied into _persistedFeedback,
 * and Save writes that value into the model it hands to the session's SaveState callback.
 */
using System.Windows.Input;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Review;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.TaggingReview;

/// <summary>
/// Holds the run feedback prompt of the tagging review: the thumbs
/// up / down rating, the negative-feedback reasons and the optional
/// "other" note, and saves resolved entry state back to the session.
/// </summary>
public sealed class TaggingReviewExtrasViewModel : ObservableObject
{
    #region Fields

    /// <summary>
    /// Maximum length of the other-note draft; the OtherNoteDraft setter cuts longer input to this
    /// many characters, and the count text shows the limit.
    /// </summary>
    public const int OtherNoteCharacterLimit = 300;

    private readonly TaggingReviewModel _model;
    private readonly ITaggingReviewFeedbackService _feedbackService;
    /// <summary>
    /// Session callback that receives the stamped model from Save.
    /// </summary>
    private readonly Action<TaggingReviewModel> _saveState;
    /// <summary>
    /// Passed to the fire-and-forget wrapper, and called with a retry message when a feedback save
    /// throws.
    /// </summary>
    private readonly Action<string> _reportStatus;
    /// <summary>
    /// Called after each successful feedback save, once _persistedFeedback has been updated.
    /// </summary>
    private readonly Action _persist;
    private readonly DelegateCommand _togglePositiveFeedbackCommand;
    private readonly DelegateCommand _toggleNegativeFeedbackCommand;
    private readonly DelegateCommand<TaggingReviewFeedbackReason> _toggleFeedbackReasonCommand;
    private readonly DelegateCommand _submitOtherFeedbackCommand;
    /// <summary>
    /// Feedback shown in the UI; it is set before the service call, so it can run ahead of
    /// _persistedFeedback until the save completes or is rolled back.
    /// </summary>
    private TaggingReviewFeedback? _feedback;
    /// <summary>
    /// Last feedback the service accepted, or the model's starting feedback; only this value
    /// reaches SaveState.
    /// </summary>
    private TaggingReviewFeedback? _persistedFeedback;
    private string _otherNoteDraft;
    /// <summary>
    /// True when the displayed feedback is negative with the Other reason and a non-blank note; it
    /// makes the note input read-only and relabels the submit button.
    /// </summary>
    private bool _isOtherNoteSubmitted;
    private bool _isFeedbackSaving;

    #endregion

    #region Constructor

    public TaggingReviewExtrasViewModel(
        TaggingReviewRunState session,
        Action<string> reportStatus,
        Action persist)
    {
        ArgumentNullException.ThrowIfNull(session);

        // A null member of the session is reported under the session parameter name, since the
        // record itself is the argument.
        _model = session.Model ?? throw new ArgumentNullException(nameof(session));
        _feedbackService = session.FeedbackService
            ?? throw new ArgumentNullException(nameof(session));
        _saveState = session.SaveState ?? throw new ArgumentNullException(nameof(session));
        _reportStatus = reportStatus ?? throw new ArgumentNullException(nameof(reportStatus));
        _persist = persist ?? throw new ArgumentNullException(nameof(persist));
        // The displayed and persisted feedback both start from the model, so a Save without any
        // edit writes the loaded feedback back unchanged.
        _feedback = _model.Feedback;
        _persistedFeedback = _model.Feedback;
        // The draft is seeded from the saved note, so a note that was already submitted reappears
        // in the read-only box.
        _otherNoteDraft = _model.Feedback?.OtherNote ?? string.Empty;
        _isOtherNoteSubmitted = HasSubmittedOtherNote(_model.Feedback);

        _togglePositiveFeedbackCommand = new DelegateCommand(
            TogglePositiveFeedback,
            () => HasFeedbackPrompt);
        _toggleNegativeFeedbackCommand = new DelegateCommand(
            ToggleNegativeFeedback,
            () => HasFeedbackPrompt);
        // Reason toggles apply only under a thumbs-down rating; ApplyFeedbackState raises this
        // command's CanExecuteChanged when the negative selection flips.
        _toggleFeedbackReasonCommand = new DelegateCommand<TaggingReviewFeedbackReason>(
            ToggleFeedbackReason,
            _ => HasFeedbackPrompt && IsNegativeFeedbackSelected);
        _submitOtherFeedbackCommand = new DelegateCommand(
            SubmitOtherFeedback,
            () => CanSubmitOtherFeedback);
    }

    /// <summary>
    /// Raised only when IsFeedbackSaving actually changes, so a host can react to a save starting
    /// or ending.
    /// </summary>
    public event Action? FeedbackSavingChanged;

    #endregion

    #region Public Properties

    public ICommand TogglePositiveFeedbackCommand => _togglePositiveFeedbackCommand;
    public ICommand ToggleNegativeFeedbackCommand => _toggleNegativeFeedbackCommand;
    public ICommand ToggleFeedbackReasonCommand => _toggleFeedbackReasonCommand;
    public ICommand SubmitOtherFeedbackCommand => _submitOtherFeedbackCommand;
    /// <summary>
    /// Feedback is offered only for runs that produced a telemetry event, because saves are keyed
    /// by that id.
    /// </summary>
    public bool HasFeedbackPrompt => _model.TelemetryEventId.HasValue;
    public bool IsPositiveFeedbackSelected =>
        _feedback?.Rating == TaggingReviewFeedbackRating.Positive;
    public bool IsNegativeFeedbackSelected =>
        _feedback?.Rating == TaggingReviewFeedbackRating.Negative;
    /// <summary>
    /// Each reason flag reads false unless the rating is negative, even if the record still lists
    /// that reason.
    /// </summary>
    public bool IsOverlapsReasonSelected => IsFeedbackReasonSelected(TaggingReviewFeedbackReason.Overlaps);
    public bool IsUnwantedExtraTagsReasonSelected => IsFeedbackReasonSelected(TaggingReviewFeedbackReason.UnwantedExtraTags);
    public bool IsPoorPlacementReasonSelected => IsFeedbackReasonSelected(TaggingReviewFeedbackReason.PoorPlacement);
    public bool IsFirmStandardsReasonSelected => IsFeedbackReasonSelected(TaggingReviewFeedbackReason.FirmStandards);
    public bool IsMissingTagsReasonSelected => IsFeedbackReasonSelected(TaggingReviewFeedbackReason.MissingTags);
    public bool IsOtherReasonSelected => IsFeedbackReasonSelected(TaggingReviewFeedbackReason.Other);
    public bool IsOtherNoteSubmitted => _isOtherNoteSubmitted;
    public bool IsOtherNoteInputReadOnly => IsOtherNoteSubmitted || IsFeedbackSaving;
    public string OtherNoteSubmitButtonText => IsOtherNoteSubmitted ? "Submitted" : "Submit";
    public bool CanEditFeedback => HasFeedbackPrompt && !IsFeedbackSaving;
    /// <summary>
    /// Submit needs editing allowed, Other ticked, no note already submitted and a draft with
    /// non-whitespace text; a draft of three spaces keeps it disabled.
    /// </summary>
    public bool CanSubmitOtherFeedback =>
        CanEditFeedback &&
        IsOtherReasonSelected &&
        !IsOtherNoteSubmitted &&
        !string.IsNullOrWhiteSpace(OtherNoteDraft);

    public bool IsFeedbackSaving
    {
        get => _isFeedbackSaving;
        private set
        {
            // Dependent properties and the event fire only on a real transition, so setting true
            // twice in a row raises nothing the second time.
            if (!SetProperty(ref _isFeedbackSaving, value))
                return;

            OnPropertyChanged(nameof(CanEditFeedback));
            OnPropertyChanged(nameof(CanSubmitOtherFeedback));
            OnPropertyChanged(nameof(IsOtherNoteInputReadOnly));
            // The submit predicate reads IsFeedbackSaving through CanSubmitOtherFeedback, so it is
            // re-queried here; the toggle commands rely on the guard in QueueFeedbackSave instead.
            _submitOtherFeedbackCommand.RaiseCanExecuteChanged();
            FeedbackSavingChanged?.Invoke();
        }
    }

    public string OtherNoteDraft
    {
        get => _otherNoteDraft;
        set
        {
            // Null becomes empty and text past the limit is truncated, so a 320-character paste
            // keeps its first 300 characters.
            var normalizedValue = value ?? string.Empty;
            if (normalizedValue.Length > OtherNoteCharacterLimit)
                normalizedValue = normalizedValue[..OtherNoteCharacterLimit];

            if (!SetProperty(ref _otherNoteDraft, normalizedValue))
                return;

            OnPropertyChanged(nameof(OtherNoteCharacterCountText));
            OnPropertyChanged(nameof(CanSubmitOtherFeedback));
            _submitOtherFeedbackCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Counts the stored, possibly truncated draft, for example "42 / 300".
    /// </summary>
    public string OtherNoteCharacterCountText =>
        $"{OtherNoteDraft.Length} / {OtherNoteCharacterLimit}";

    #endregion

    #region Private Helpers

    private void TogglePositiveFeedback()
    {
        // Clicking the selected thumb clears the rating entirely. Otherwise the click replaces any
        // prior feedback and drops its reasons and note. In both cases the draft is emptied.
        var nextFeedback = IsPositiveFeedbackSelected
            ? null
            : new TaggingReviewFeedback(TaggingReviewFeedbackRating.Positive, Array.Empty<TaggingReviewFeedbackReason>(), null);

        QueueFeedbackSave(nextFeedback, string.Empty);
    }

    private void ToggleNegativeFeedback()
    {
        // The thumbs-down button follows the same toggle rule, so switching from positive to
        // negative starts with no reasons.
        var nextFeedback = IsNegativeFeedbackSelected
            ? null
            : new TaggingReviewFeedback(TaggingReviewFeedbackRating.Negative, Array.Empty<TaggingReviewFeedbackReason>(), null);

        QueueFeedbackSave(nextFeedback, string.Empty);
    }

    private void ToggleFeedbackReason(TaggingReviewFeedbackReason reason)
    {
        // Reasons exist only on negative feedback; the extra null check lets the compiler treat
        // _feedback as non-null below.
        if (!IsNegativeFeedbackSelected || _feedback is null)
            return;

        // Works on a copy, so the current record stays intact and can be restored if the save
        // fails; when Remove returns false the reason was absent and is appended.
        var nextReasons = _feedback.Reasons.ToList();
        var removed = nextReasons.Remove(reason);
        if (!removed)
            nextReasons.Add(reason);

        // Unticking Other drops its note and clears the draft, so reasons [Overlaps, Other] with
        // note "x" become [Overlaps] with no note. Any other toggle keeps the note and the current
        // draft.
        var removedOtherWithPendingDraft = reason == TaggingReviewFeedbackReason.Other && removed;

        var nextFeedback = _feedback with
        {
            Reasons = nextReasons,
            OtherNote = removedOtherWithPendingDraft ? null : _feedback.OtherNote
        };

        QueueFeedbackSave(
            nextFeedback,
            removedOtherWithPendingDraft ? string.Empty : OtherNoteDraft);
    }

    private void SubmitOtherFeedback()
    {
        if (!CanSubmitOtherFeedback || _feedback is null)
            return;

        // The note is saved trimmed, and the draft is replaced by the trimmed text so the
        // read-only box matches what was sent.
        var trimmedDraft = OtherNoteDraft.Trim();
        QueueFeedbackSave(
            _feedback with { OtherNote = trimmedDraft },
            trimmedDraft);
    }

    private void QueueFeedbackSave(TaggingReviewFeedback? nextFeedback, string nextDraft)
    {
        // Ignores the action while a save is in flight or when the run has no telemetry id.
        if (!CanEditFeedback || !_model.TelemetryEventId.HasValue)
            return;

        // Starts the save without awaiting it, so the command returns at once; the operation name
        // and _reportStatus go to the wrapper.
        SafeCallback.FireAndForget(
            "TaggingReview.SaveFeedback",
            () => SaveFeedbackAsync(_model.TelemetryEventId.Value, nextFeedback, nextDraft),
            _reportStatus);
    }

    private async Task SaveFeedbackAsync(
        Guid telemetryEventId,
        TaggingReviewFeedback? nextFeedback,
        string nextDraft)
    {
        // Snapshot taken before the update is shown, so a failure can restore exactly what the
        // user saw, including the draft text.
        var previousFeedback = _feedback;
        var previousDraft = OtherNoteDraft;
        // The UI shows the new state before the network call; IsFeedbackSaving is set right after,
        // so edits lock while the call runs.
        ApplyFeedbackState(nextFeedback, nextDraft);
        IsFeedbackSaving = true;

        try
        {
            // No cancellation token is passed, so the call runs to completion or failure.
            await _feedbackService.SaveAsync(telemetryEventId, nextFeedback);
            // Only a successful call advances the persisted feedback and triggers _persist; after
            // a failure, Save keeps writing the older value.
            _persistedFeedback = nextFeedback;
            _persist();
        }
        catch (Exception ex)
        {
            // Rolls the displayed feedback and draft back, logs the failure under a name that
            // carries the event id, and tells the user to retry.
            ApplyFeedbackState(previousFeedback, previousDraft);
            Trail.Fail(
                $"TaggingReview.SaveFeedback.{telemetryEventId:D}",
                ex);
            _reportStatus(
                "Feedback could not be saved. Check your connection or sign in again, then retry.");
        }
        finally
        {
            // Runs after both success and failure, unlocking edits and re-enabling submit when its
            // other conditions hold.
            IsFeedbackSaving = false;
        }
    }

    private void ApplyFeedbackState(TaggingReviewFeedback? feedback, string otherNoteDraft)
    {
        // The old values are kept so that only the flags that actually changed raise
        // PropertyChanged.
        var previousFeedback = _feedback;
        var previousSubmitted = IsOtherNoteSubmitted;

        _feedback = feedback;
        _isOtherNoteSubmitted = HasSubmittedOtherNote(feedback);
        // Assigning through the property applies the 300-character limit and raises the count and
        // submit notifications when the text changes.
        OtherNoteDraft = otherNoteDraft;
        RaiseFeedbackPropertyIfChanged(
            nameof(IsPositiveFeedbackSelected),
            previousFeedback?.Rating == TaggingReviewFeedbackRating.Positive,
            IsPositiveFeedbackSelected);
        RaiseFeedbackPropertyIfChanged(
            nameof(IsNegativeFeedbackSelected),
            previousFeedback?.Rating == TaggingReviewFeedbackRating.Negative,
            IsNegativeFeedbackSelected);
        RaiseFeedbackReasonPropertyIfChanged(
            nameof(IsOverlapsReasonSelected),
            previousFeedback,
            TaggingReviewFeedbackReason.Overlaps);
        RaiseFeedbackReasonPropertyIfChanged(
            nameof(IsUnwantedExtraTagsReasonSelected),
            previousFeedback,
            TaggingReviewFeedbackReason.UnwantedExtraTags);
        RaiseFeedbackReasonPropertyIfChanged(
            nameof(IsPoorPlacementReasonSelected),
            previousFeedback,
            TaggingReviewFeedbackReason.PoorPlacement);
        RaiseFeedbackReasonPropertyIfChanged(
            nameof(IsFirmStandardsReasonSelected),
            previousFeedback,
            TaggingReviewFeedbackReason.FirmStandards);
        RaiseFeedbackReasonPropertyIfChanged(
            nameof(IsMissingTagsReasonSelected),
            previousFeedback,
            TaggingReviewFeedbackReason.MissingTags);
        RaiseFeedbackReasonPropertyIfChanged(
            nameof(IsOtherReasonSelected),
            previousFeedback,
            TaggingReviewFeedbackReason.Other);
        // The submitted flag is recomputed from the new feedback, so it flips when a noted Other
        // reason is added or removed or when the rating changes.
        if (previousSubmitted != IsOtherNoteSubmitted)
        {
            OnPropertyChanged(nameof(IsOtherNoteSubmitted));
            OnPropertyChanged(nameof(IsOtherNoteInputReadOnly));
            OnPropertyChanged(nameof(OtherNoteSubmitButtonText));
        }

        // CanSubmitOtherFeedback depends on several inputs that may have changed, so it is raised
        // every time.
        OnPropertyChanged(nameof(CanSubmitOtherFeedback));
        var wasNegative = previousFeedback?.Rating == TaggingReviewFeedbackRating.Negative;
        if (wasNegative != IsNegativeFeedbackSelected)
            _toggleFeedbackReasonCommand.RaiseCanExecuteChanged();
        _submitOtherFeedbackCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// This overload reads the displayed feedback; the static overload also serves the comparisons
    /// against earlier snapshots.
    /// </summary>
    private bool IsFeedbackReasonSelected(TaggingReviewFeedbackReason reason) =>
        IsFeedbackReasonSelected(_feedback, reason);

    private static bool IsFeedbackReasonSelected(
        TaggingReviewFeedback? feedback,
        TaggingReviewFeedbackReason reason) =>
        feedback is not null
        && feedback.Rating == TaggingReviewFeedbackRating.Negative
        && feedback.Reasons.Contains(reason);

    /// <summary>
    /// The null-forgiving operator holds because the first condition is true only for non-null
    /// feedback.
    /// </summary>
    private static bool HasSubmittedOtherNote(TaggingReviewFeedback? feedback) =>
        IsFeedbackReasonSelected(feedback, TaggingReviewFeedbackReason.Other)
        && !string.IsNullOrWhiteSpace(feedback!.OtherNote);

    private void RaiseFeedbackPropertyIfChanged(
        string propertyName,
        bool previousValue,
        bool currentValue)
    {
        if (previousValue != currentValue)
            OnPropertyChanged(propertyName);
    }

    private void RaiseFeedbackReasonPropertyIfChanged(
        string propertyName,
        TaggingReviewFeedback? previousFeedback,
        TaggingReviewFeedbackReason reason)
    {
        RaiseFeedbackPropertyIfChanged(
            propertyName,
            IsFeedbackReasonSelected(previousFeedback, reason),
            IsFeedbackReasonSelected(reason));
    }

    #endregion

    #region Save

    /// <summary>
    /// Stamps each entry of <see cref="TaggingReviewModel.ReviewEntries"/>
    /// as reviewed or pending from <paramref name="resolved"/>, which
    /// aligns 1:1 with those entries, and hands the updated model with
    /// the last saved feedback to <see cref="TaggingReviewRunState.SaveState"/>.
    /// </summary>
    public void Save(IReadOnlyList<bool> resolved)
    {
        // Mismatched lengths are rejected before any stamping, so SaveState never receives a
        // misaligned list.
        if (resolved.Count != _model.ReviewEntries.Count)
            throw new ArgumentException(
                "One resolved state is needed per review entry.",
                nameof(resolved));

        // Element i of resolved decides entry i: [true, false] marks the first entry Reviewed and
        // the second Pending.
        var stamped = _model.ReviewEntries
            .Select((entry, index) => entry with
            {
                Status = resolved[index]
                    ? TaggingReviewStatus.Reviewed
                    : TaggingReviewStatus.Pending
            })
            .ToList();

        // The copy carries _persistedFeedback rather than the displayed _feedback, so feedback
        // from a save still in flight or rolled back is not written.
        _saveState(_model with
        {
            ReviewEntries = stamped,
            Feedback = _persistedFeedback
        });
    }

    #endregion
}
