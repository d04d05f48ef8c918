/*
 * Manages preview reads for the element setup editor: small per-family row thumbnails, a larger
 * pane picture, and in-view drawings for elements and tags, all fetched asynchronously from an
 * IElementSetupPreviewSource. Thumbnail requests wait in a bounded newest-first queue, with at
 * most four reads running at once. Pane reads are deduplicated per subject in the being-read
 * dictionaries, and their results are kept in RecentCache instances. Each pane has a version
 * counter and cancellation sources that are renewed whenever it moves on, so delayed or late work
 * for an old subject is dropped. Every completion is posted back through the dispatcher before it
 * touches this state, and Dispose cancels and clears everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.UI.ConfigEditor.Previews;

public sealed class ElementSetupPreviews<TPicture> : IDisposable where TPicture : class
{
    public const double ThumbnailSize = 32;
    public const double PaneWidth = 200;
    public const double PaneHeight = 160;

    internal const string ElementNotInViewMessage = "None of this type is in this view.";
    internal const string FamilyNotInViewMessage = "None of this family is in this view.";
    internal const string ReadFailedMessage = "Could not read this preview.";

    /// <summary>
    /// 200 / 160 gives 1.25, the aspect ratio passed to both in-view drawing reads.
    /// </summary>
    private const double PaneAspect = PaneWidth / PaneHeight;
    private const int PanePictureCapacity = 24;
    private const int DrawingCapacity = 256;
    /// <summary>
    /// The backlog bounds how many thumbnail requests can wait. The in-flight limit bounds how many
    /// are being read at the same time.
    /// </summary>
    private const int ThumbnailBacklog = 96;
    private const int ThumbnailsInFlight = 4;

    /// <summary>
    /// The loading note appears only if a read takes longer than 200 ms. Drawing reads wait 150 ms
    /// for the selection to rest before they start.
    /// </summary>
    private static readonly TimeSpan LoadingNoteDelay = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan RestDelay = TimeSpan.FromMilliseconds(150);

    private readonly IElementSetupPreviewSource<TPicture> _source;
    private readonly IPreviewDispatcher _dispatcher;
    /// <summary>
    /// One slot per group and family name, so every row of the same family shares one thumbnail.
    /// </summary>
    private readonly Dictionary<FamilyKey, PreviewPictureSlot<TPicture>> _thumbnails = new();
    private readonly NewestFirstQueue<FamilyKey, PreviewPictureSlot<TPicture>> _waitingThumbnails;
    /// <summary>
    /// Slots whose read has started and not yet finished. Its count is checked against
    /// ThumbnailsInFlight.
    /// </summary>
    private readonly HashSet<PreviewPictureSlot<TPicture>> _thumbnailsWithRevit = new();

    private readonly RecentCache<ElementPreviewSubject, PanePicture> _panePictures = new(PanePictureCapacity);
    private readonly RecentCache<ElementPreviewSubject, PreviewDrawing> _elementDrawings = new(DrawingCapacity);
    private readonly RecentCache<TagPreviewSubject, PreviewDrawing> _tagDrawings = new(DrawingCapacity);

    /// <summary>
    /// The same subject is not read twice while a read for it is still running. Entries are dropped
    /// when the pane moves on.
    /// </summary>
    private readonly Dictionary<ElementPreviewSubject, Task<TPicture>> _picturesBeingRead = new();
    private readonly Dictionary<ElementPreviewSubject, Task<PreviewDrawing>> _drawingsBeingRead = new();
    private readonly Dictionary<TagPreviewSubject, Task<PreviewDrawing>> _tagsBeingRead = new();

    /// <summary>
    /// Only thumbnail reads use the lifetime token. The three work sources below are replaced each
    /// time their pane moves on.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource _pictureWork = new();
    private CancellationTokenSource _drawingWork = new();
    private CancellationTokenSource _tagWork = new();
    /// <summary>
    /// These are bumped on each move so that an AfterRest callback can tell whether it is stale.
    /// </summary>
    private int _elementVersion;
    private int _tagVersion;
    private double _pixelsPerDip = 1;
    private bool _disposed;

    private readonly PreviewTimings _timings = new();

    public ElementSetupPreviews(IElementSetupPreviewSource<TPicture> source, IPreviewDispatcher dispatcher)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _waitingThumbnails = new NewestFirstQueue<FamilyKey, PreviewPictureSlot<TPicture>>(
            ThumbnailBacklog, static slot => slot.Forget());

        InViewUnavailableReason = source.InViewUnavailableReason;
        ElementPane = new ElementPreviewPane<TPicture>(CanReadView, OnElementModeChanged);
        TagPane = new TagPreviewPane();
    }

    public ElementPreviewPane<TPicture> ElementPane { get; }

    public TagPreviewPane TagPane { get; }

    public string? InViewUnavailableReason { get; }

    public bool CanReadView => InViewUnavailableReason is null;

    public double PixelsPerDip
    {
        get => _pixelsPerDip;
        // Zero, negative or NaN values fall back to 1, which keeps PixelSize positive.
        set => _pixelsPerDip = value > 0 ? value : 1;
    }

    public string TimingSummary => _timings.Summary();

    /// <summary>
    /// Returns the existing slot for a family if there is one. A new slot has no type name and is
    /// read through RequestThumbnail.
    /// </summary>
    public PreviewPictureSlot<TPicture> Thumbnail(ElementGroup group, string familyName)
    {
        var key = new FamilyKey(group, familyName);
        if (!_thumbnails.TryGetValue(key, out var slot))
        {
            _thumbnails[key] = slot = new PreviewPictureSlot<TPicture>(
                new ElementPreviewSubject(group, familyName, null), RequestThumbnail);
        }

        return slot;
    }

    public void BeginFamilyPicker()
    {
        MoveElementPaneOn();
        ElementPane.Reset();
    }

    public void EndFamilyPicker()
    {
        MoveElementPaneOn();
        ElementPane.Reset();
    }

    /// <summary>
    /// The subject is kept even when nothing of its type is placed in the view: the pane then shows
    /// that instead of jumping to another element. <paramref name="placedInView"/> decides which.
    /// </summary>
    public void ShowElement(ElementPreviewSubject subject, string title, string? detail, int placedInView)
    {
        // Showing the same subject with the same title again does nothing, so the work already
        // running for it is not cancelled.
        if (_disposed || (ElementPane.Subject == subject && ElementPane.Title == title))
        {
            return;
        }

        MoveElementPaneOn();
        ElementPane.Show(subject, title, detail);

        // A cached entry may hold a failure message, so a failed picture is not read again while
        // it stays cached.
        if (_panePictures.TryGet(subject, out var cachedPicture))
        {
            ElementPane.SetPicture(cachedPicture.Picture, cachedPicture.FailedMessage);
        }
        else
        {
            ReadPanePicture(subject);
        }

        if (CanReadView)
        {
            // With nothing placed, no read is made. A subject without a type name gets the family
            // message.
            if (placedInView <= 0)
            {
                ElementPane.SetDrawing(PreviewDrawing.None(subject.TypeName is null
                    ? FamilyNotInViewMessage
                    : ElementNotInViewMessage));
            }
            else if (_elementDrawings.TryGet(subject, out var cachedDrawing))
            {
                ElementPane.SetDrawing(cachedDrawing);
            }
            else if (ElementPane.IsInViewMode)
            {
                // The current version is captured now. If another ShowElement runs within 150 ms,
                // the version no longer matches and this read is skipped, so scrolling through
                // rows only reads the last one.
                AfterRest(_elementVersion, () => _elementVersion, () => ReadElementDrawing(subject));
            }
        }

        // This runs even when everything came from the cache. ArmLoadingNote passes the pane's
        // token back to RevealLoading once the delay has passed.
        ArmLoadingNote(ElementPane);
    }

    public void ShowMissingElement(string title, string? detail)
    {
        if (_disposed)
        {
            return;
        }

        MoveElementPaneOn();
        ElementPane.ShowUnavailable(title, detail, "This family or type is not loaded in this project.");
    }

    public void BeginTagPicker()
    {
        MoveTagPaneOn();
        TagPane.Reset();
    }

    public void EndTagPicker()
    {
        MoveTagPaneOn();
        TagPane.Reset();
    }

    public void ShowTag(TagPreviewSubject subject, string title, string? detail)
    {
        // Tag previews need the view. Without it, the tag pane is left as it is.
        if (_disposed || !CanReadView || TagPane.Subject == subject)
        {
            return;
        }

        MoveTagPaneOn();
        TagPane.Show(subject, title, detail);

        if (_tagDrawings.TryGet(subject, out var cachedDrawing))
        {
            TagPane.SetDrawing(cachedDrawing);
            // A cache hit returns before the loading note is armed, unlike ShowElement.
            return;
        }

        AfterRest(_tagVersion, () => _tagVersion, () => ReadTagDrawing(subject));

        ArmLoadingNote(TagPane);
    }

    public void ShowMissingTag(string title, string? detail)
    {
        if (_disposed || !CanReadView)
        {
            return;
        }

        MoveTagPaneOn();
        TagPane.ShowUnavailable(title, detail, "This tag family or type is not loaded in this project.");
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so continuations that are already posted see it and skip their
        // work.
        _disposed = true;
        _lifetime.Cancel();
        _pictureWork.Cancel();
        _drawingWork.Cancel();
        _tagWork.Cancel();

        _waitingThumbnails.Clear();
        // Thumbnails still being read are forgotten here, because their completions will be
        // skipped once _disposed is true.
        foreach (var slot in _thumbnailsWithRevit)
        {
            slot.Forget();
        }

        _thumbnailsWithRevit.Clear();
        _thumbnails.Clear();
        _panePictures.Clear();
        _elementDrawings.Clear();
        _tagDrawings.Clear();
        _picturesBeingRead.Clear();
        _drawingsBeingRead.Clear();
        _tagsBeingRead.Clear();

        // The source is disposed only after every token has been cancelled.
        _source.Dispose();
        if (_timings.HasReads)
        {
            Logger.Info($"Element Setup previews: {_timings.Summary()}");
        }
    }

    /// <summary>
    /// Rounds up to whole pixels. For example, 32 dips at 1.25 gives 40, and 160 dips at 1.5 gives
    /// 240.
    /// </summary>
    private int PixelSize(double dips) => (int)Math.Ceiling(dips * _pixelsPerDip);

    private void MoveElementPaneOn()
    {
        _elementVersion++;
        // Cancelling the old source signals the reads that captured its token. The new source
        // serves the next subject.
        _pictureWork = Renew(_pictureWork);
        _drawingWork = Renew(_drawingWork);
        // The dictionaries are cleared because a cancelled read may not finish at once. Its entry
        // would otherwise block a fresh read of the same subject.
        _picturesBeingRead.Clear();
        _drawingsBeingRead.Clear();
    }

    private void MoveTagPaneOn()
    {
        _tagVersion++;
        _tagWork = Renew(_tagWork);
        _tagsBeingRead.Clear();
    }

    private static CancellationTokenSource Renew(CancellationTokenSource work)
    {
        work.Cancel();
        return new CancellationTokenSource();
    }

    private void RequestThumbnail(PreviewPictureSlot<TPicture> slot)
    {
        if (_disposed)
        {
            slot.Forget();
            return;
        }

        // The slot is queued under its family key, then the queue is drained as far as the
        // in-flight limit allows.
        _waitingThumbnails.Push(FamilyKey.Of(slot.Subject), slot);
        SendThumbnailsToRevit();
    }

    private void SendThumbnailsToRevit()
    {
        // The loop stops on dispose, on four reads in flight, or when the queue is empty.
        while (!_disposed
              && _thumbnailsWithRevit.Count < ThumbnailsInFlight
              && _waitingThumbnails.TryTake(out var slot))
        {
            ReadThumbnail(slot);
        }
    }

    private void ReadThumbnail(PreviewPictureSlot<TPicture> slot)
    {
        _thumbnailsWithRevit.Add(slot);
        var started = Stopwatch.GetTimestamp();
        // The lifetime token lets thumbnail reads outlive pane moves. They are cancelled only by
        // Dispose.
        var read = Start(() => _source.ReadRowPictureAsync(slot.Subject, PixelSize(ThumbnailSize), _lifetime.Token));

        WhenDone(read, () =>
        {
            _thumbnailsWithRevit.Remove(slot);
            // A cancelled read is neither timed nor completed. The slot is only forgotten.
            if (read.IsCanceled)
            {
                slot.Forget();
            }
            else
            {
                _timings.Add(PreviewReadKind.Thumbnail, started);
                LogIfFailed(read, $"row picture of {FamilyKey.Of(slot.Subject)}");
                // A faulted read completes the slot with default, so the row stops waiting.
                slot.Complete(read.Status == TaskStatus.RanToCompletion ? read.Result : default);
            }

            // Each finished read frees a place, so the next waiting thumbnail is started.
            SendThumbnailsToRevit();
        });
    }

    private void ReadPanePicture(ElementPreviewSubject subject)
    {
        var work = _pictureWork.Token;

        // The pane picture is sized from PaneHeight, in device pixels.
        Read(_picturesBeingRead, subject, PreviewReadKind.PanePicture, () => _source.ReadPanePictureAsync(subject, PixelSize(PaneHeight), work),
            read =>
            {
                // Failures are cached as a picture with ReadFailedMessage, just like successes.
                var picture = read.Status == TaskStatus.RanToCompletion
                    ? new PanePicture(read.Result, null)
                    : new PanePicture(default, ReadFailedMessage);

                _panePictures.Set(subject, picture);
                // The result is cached in any case, but shown only if the pane still holds this
                // subject.
                if (ElementPane.Subject == subject)
                {
                    ElementPane.SetPicture(picture.Picture, picture.FailedMessage);
                }
            });
    }

    private void ReadElementDrawing(ElementPreviewSubject subject)
    {
        // This can run after the 150 ms rest or on a mode change, so the mode and subject are
        // checked again here.
        if (ElementPane is not { IsInViewMode: true } || ElementPane.Subject != subject)
        {
            return;
        }

        if (_elementDrawings.TryGet(subject, out var cachedDrawing))
        {
            ElementPane.SetDrawing(cachedDrawing);
            return;
        }

        var work = _drawingWork.Token;
        Read(_drawingsBeingRead, subject, PreviewReadKind.ElementInView,
            () => _source.ReadElementInViewAsync(subject, PaneAspect, work),
            read =>
            {
                var drawing = read.Status == TaskStatus.RanToCompletion
                    ? read.Result
                    : PreviewDrawing.None(ReadFailedMessage);

                _elementDrawings.Set(subject, drawing);
                if (ElementPane.Subject == subject)
                {
                    ElementPane.SetDrawing(drawing);
                }
            });
    }

    private void OnElementModeChanged()
    {
        // Switching to in-view mode while the drawing is still loading starts the read at once,
        // without the rest delay. Switching to picture mode cancels drawing reads instead.
        if (ElementPane is { IsInViewMode: true, Subject: { } subject } && ElementPane.DrawingStatus == PreviewStatus.Loading)
        {
            ReadElementDrawing(subject);
            ArmLoadingNote(ElementPane);
        }
        else if (ElementPane.IsPictureMode)
        {
            _drawingWork = Renew(_drawingWork);
            _drawingsBeingRead.Clear();
        }
    }

    private void ReadTagDrawing(TagPreviewSubject subject)
    {
        // A delayed call for a tag that is no longer shown is ignored.
        if (TagPane.Subject != subject)
        {
            return;
        }

        if (_tagDrawings.TryGet(subject, out var cachedDrawing))
        {
            TagPane.SetDrawing(cachedDrawing);
            return;
        }

        var work = _tagWork.Token;
        Read(_tagsBeingRead, subject, PreviewReadKind.Tags, () => _source.ReadTagPreviewAsync(subject, PaneAspect, work),
            read =>
            {
                var drawing = read.Status == TaskStatus.RanToCompletion
                    ? read.Result
                    : PreviewDrawing.None(ReadFailedMessage);

                _tagDrawings.Set(subject, drawing);
                if (TagPane.Subject == subject)
                {
                    TagPane.SetDrawing(drawing);
                }
            });
    }

    /// <summary>
    /// This is the shared read path. It starts the read, records it in beingRead, times it, logs
    /// failures, and passes any finished read that was not cancelled to finish on the dispatcher.
    /// </summary>
    private void Read<TKey, TResult>(
        Dictionary<TKey, Task<TResult>> beingRead,
        TKey key,
        PreviewReadKind kind,
        Func<Task<TResult>> start,
        Action<Task<TResult>> finish) where TKey : notnull
    {
        // A cancelled entry does not block a new read. A running or faulted-but-unremoved one
        // does.
        if (beingRead.TryGetValue(key, out var inProgress) && !inProgress.IsCanceled)
        {
            return;
        }

        var started = Stopwatch.GetTimestamp();
        var read = Start(start);
        beingRead[key] = read;

        WhenDone(read, () =>
        {
            // The key is removed only if it still maps to this task, so a newer read stored after
            // a clear is kept.
            if (beingRead.TryGetValue(key, out var stored) && ReferenceEquals(stored, read))
            {
                beingRead.Remove(key);
            }

            // A cancelled read is not cached or shown, so showing the subject again reads it anew.
            if (!read.IsCanceled)
            {
                _timings.Add(kind, started);
                LogIfFailed(read, $"{kind} of {key}");
                finish(read);
            }
        });
    }

    /// <summary>
    /// A source that throws synchronously or returns null becomes a faulted task, so callers always
    /// get a task to wait on. OutOfMemoryException is let through.
    /// </summary>
    private static Task<TResult> Start<TResult>(Func<Task<TResult>> start)
    {
        try
        {
            return start() ?? Task.FromException<TResult>(new InvalidOperationException("The preview source returned no task."));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return Task.FromException<TResult>(ex);
        }
    }

    private void WhenDone(Task read, Action continuation)
    {
        // The continuation runs with no cancellation token, so it always posts, and it runs inline
        // on whatever thread completed the read.
        read.ContinueWith(done =>
        {
            // Reading Exception marks a fault as observed, so it is not raised later as an
            // unobserved task exception.
            _ = done.Exception;
            _dispatcher.Post(() =>
            {
                if (!_disposed)
                {
                    continuation();
                }
            });
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private static void LogIfFailed(Task read, string what)
    {
        // Task.Exception is non-null only for faulted tasks. GetBaseException unwraps the
        // aggregate to the inner exception.
        if (read.Exception is { } failure)
        {
            Logger.Warn($"Element Setup preview '{what}' failed: {failure.GetBaseException()}");
        }
    }

    private void AfterRest(int version, Func<int> currentVersion, Action action)
    {
        // The action runs only if no move happened during the delay and the object is not
        // disposed.
        _dispatcher.PostAfter(RestDelay, () =>
        {
            if (!_disposed && version == currentVersion())
            {
                action();
            }
        });
    }

    private void ArmLoadingNote(PreviewPaneBase pane)
    {
        // The token is read now, before the delay, and handed to RevealLoading 200 ms later.
        var token = pane.LoadingToken;
        _dispatcher.PostAfter(LoadingNoteDelay, () =>
        {
            if (!_disposed)
            {
                pane.RevealLoading(token);
            }
        });
    }

    /// <summary>
    /// The key has no type name, so all types of a family share one thumbnail slot and one queue
    /// entry.
    /// </summary>
    private readonly record struct FamilyKey(ElementGroup Group, string FamilyName)
    {
        public static FamilyKey Of(ElementPreviewSubject subject) => new(subject.Group, subject.FamilyName);

        public override string ToString() => $"{Group}|{FamilyName}";
    }

    /// <summary>
    /// A picture together with its failure message, so a failed read can be cached like a
    /// successful one.
    /// </summary>
    private readonly record struct PanePicture(TPicture? Picture, string? FailedMessage);
}

/// <summary>
/// The at most <paramref name="capacity"/> most recently used entries, dropping the one used
/// longest ago, so that subjects shown again are not read a second time.
/// </summary>
internal sealed class RecentCache<TKey, TValue> where TKey : notnull
{
    private readonly int _capacity;
    /// <summary>
    /// Each key maps to its list node, so moving or removing an entry does not need a search.
    /// </summary>
    private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _nodes = new();
    /// <summary>
    /// The front of the list is the most recently used entry, and the back is the next to be
    /// dropped.
    /// </summary>
    private readonly LinkedList<KeyValuePair<TKey, TValue>> _order = new();

    public RecentCache(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _capacity = capacity;
    }

    public int Count => _nodes.Count;

    public void Clear()
    {
        _nodes.Clear();
        _order.Clear();
    }

    public bool TryGet(TKey key, out TValue value)
    {
        // A hit moves the node to the front, which counts as a use.
        if (_nodes.TryGetValue(key, out var node))
        {
            _order.Remove(node);
            _order.AddFirst(node);
            value = node.Value.Value;
            return true;
        }

        // On a miss the out value is default, and callers must check the return value.
        value = default!;
        return false;
    }

    public void Set(TKey key, TValue value)
    {
        // Replacing an existing key never evicts another entry. With capacity 2 holding A then B,
        // Set(C) drops A and Set(B) drops nothing.
        if (_nodes.TryGetValue(key, out var existing))
        {
            _order.Remove(existing);
        }
        else if (_nodes.Count >= _capacity && _order.Last is { } oldest)
        {
            _order.RemoveLast();
            _nodes.Remove(oldest.Value.Key);
        }

        // A new node is always created, even for an existing key, so the dictionary is pointed at
        // it again.
        var node = _order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
        _nodes[key] = node;
    }
}
