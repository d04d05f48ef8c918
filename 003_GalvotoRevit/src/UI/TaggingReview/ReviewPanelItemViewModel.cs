/*
 * Wraps one review item for a card: it copies the item's reason and details for display and
 * exposes go-to and resolve commands that call back into delegates the owner supplies. The
 * resolved flag starts from the item and changes only through MarkResolved and RestoreUnresolved.
 * Each real change updates the button text and makes the resolve command re-check whether it can
 * run. The owner decides what resolving does; this class only holds the outcome.
 */
namespace Galvoto.Revit.UI.TaggingReview;

using System.Windows.Input;

using Galvoto.Compute.Review;

/// <summary>Action buttons for one review card.</summary>
public sealed class ReviewPanelItemViewModel : ObservableObject
{
    private bool _isResolved;

    public ReviewPanelItemViewModel(
        ReviewPanelItem item,
        Action<ReviewPanelItemViewModel> resolve,
        Action<ReviewPanelItemViewModel> goToItem,
        Func<bool> canResolve)
    {
        this.Item = item ?? throw new ArgumentNullException(nameof(item));
        if (resolve is null)
            throw new ArgumentNullException(nameof(resolve));
        if (goToItem is null)
            throw new ArgumentNullException(nameof(goToItem));

        // Seeded from the item so the card opens in the item's resolved state; the private setter
        // handles every later change.
        this._isResolved = item.IsResolved;

        this.Reason = item.Reason;
        this.CompactMetadata = item.Details;
        this.GoToItemCommand = new DelegateCommand(() => goToItem(this));
        // Resolve is disabled once this card is resolved, or whenever the owner's canResolve
        // returns false, for example while a marker removal is still pending.
        this.ResolveCommand = new DelegateCommand(
            () => resolve(this),
            () => !this.IsResolved && canResolve());
    }

    public ReviewPanelItem Item { get; }
    public ICommand GoToItemCommand { get; }
    public DelegateCommand ResolveCommand { get; }

    /// <summary>Reason heading text.</summary>
    public string Reason { get; private set; }

    /// <summary>Supporting metadata.</summary>
    public string CompactMetadata { get; private set; }

    public bool HasReason => !string.IsNullOrWhiteSpace(this.Reason);
    public bool HasMetadata => !string.IsNullOrWhiteSpace(this.CompactMetadata);

    /// <summary>Removes supporting text used by heading and expander.</summary>
    internal void OmitGroupText(bool sharedReason, bool sharedDetails)
    {
        // Clears text that the group heading already shows so the card does not repeat it;
        // HasReason and HasMetadata then read false.
        if (sharedReason)
            this.Reason = string.Empty;
        if (sharedDetails)
            this.CompactMetadata = string.Empty;
    }

    public bool IsResolved
    {
        get => this._isResolved;
        private set
        {
            // When SetProperty reports no change, no extra notices are raised, so repeated
            // MarkResolved calls stay quiet.
            if (!this.SetProperty(ref this._isResolved, value))
                return;

            this.OnPropertyChanged(nameof(this.ReviewButtonText));
            this.ResolveCommand.RaiseCanExecuteChanged();
        }
    }

    public string ReviewButtonText =>
        this.IsResolved
            ? "Reviewed"
            : "Mark reviewed";

    public void MarkResolved() => this.IsResolved = true;
    public void RestoreUnresolved() => this.IsResolved = false;
}
