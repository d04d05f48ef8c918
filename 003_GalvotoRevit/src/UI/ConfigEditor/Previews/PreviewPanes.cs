/*
 * View models for preview panes. ElementPreviewPane tracks a picture and an in-view drawing
 * separately, each with its own status, and the mode picks which status and message the base
 * reports; TagPreviewPane tracks one drawing. Both follow one order: Reset clears, Show or
 * ShowUnavailable starts a subject, and SetPicture or SetDrawing later reports the loaded result,
 * every step ending with NotifyState.
 */
namespace Galvoto.Revit.UI.ConfigEditor.Previews {
    public sealed class ElementPreviewPane<TPicture> : PreviewPaneBase
        where TPicture : class {
        internal const string NoPictureMessage = "Revit has no picture for this family.";
        internal const string NotLoadedMessage =
            "This family or type is not loaded in this project.";
        readonly Action _modeChanged;
        ElementPreviewSubject? _subject;
        ElementPreviewMode _mode;
        TPicture? _picture;
        PreviewStatus _pictureStatus;
        PreviewDrawing? _drawing;
        PreviewStatus _drawingStatus;
        /// <summary>
        /// Defaults to NoPictureMessage; Reset, Show and SetPicture without a failure message
        /// restore it.
        /// </summary>
        string _pictureMessage = NoPictureMessage;

        public ElementPreviewPane(bool canShowInView, Action modeChanged) {
            CanShowInView = canShowInView;
            _modeChanged = modeChanged ?? throw new ArgumentNullException(nameof(modeChanged));
        }

        public bool CanShowInView { get; }
        public ElementPreviewSubject? Subject => _subject;
        public ElementPreviewMode Mode => _mode;
        public bool IsPictureMode {
            get => _mode == ElementPreviewMode.Picture;
            // Setting false does nothing; the mode changes only when one of the two flags is set
            // true.
            set { if (value) SetMode(ElementPreviewMode.Picture); }
        }
        public bool IsInViewMode {
            get => _mode == ElementPreviewMode.InView;
            set { if (value) SetMode(ElementPreviewMode.InView); }
        }
        public TPicture? Picture => _picture;
        public PreviewSketch? Sketch => _drawing?.Sketch;
        public bool ShowsPicture => IsPictureMode && _pictureStatus == PreviewStatus.Ready;
        public bool ShowsSketch => IsInViewMode && _drawingStatus == PreviewStatus.Ready;
        /// <summary>
        /// Null unless the sketch is shown, so a drawing caption never appears in picture mode.
        /// </summary>
        public string? Caption => ShowsSketch ? _drawing?.Caption : null;
        internal PreviewStatus PictureStatus => _pictureStatus;
        internal PreviewStatus DrawingStatus => _drawingStatus;
        protected override PreviewStatus CurrentStatus =>
            IsPictureMode ? _pictureStatus : _drawingStatus;
        protected override string CurrentMessage =>
            IsPictureMode ? _pictureMessage : _drawing?.Message!;

        internal void Reset() {
            _subject = null;
            // Mode returns to Picture here without calling the mode-changed callback.
            _mode = ElementPreviewMode.Picture;
            _picture = null;
            _drawing = null;
            _pictureMessage = NoPictureMessage;
            _pictureStatus = _drawingStatus = PreviewStatus.Idle;
            BeginSubject("", "", false);
            NotifyState();
        }

        // The catalog owns cheap family identity and type metadata. Preview surfaces
        // are loaded separately so selecting a large family stays responsive.
        internal void Show(ElementPreviewSubject subject, string title, string detail) {
            _subject = subject;
            _picture = null;
            _drawing = null;
            _pictureMessage = NoPictureMessage;
            // The current mode is kept; both statuses start Loading and are settled independently
            // by SetPicture and SetDrawing.
            _pictureStatus = _drawingStatus = PreviewStatus.Loading;
            BeginSubject(title, detail, true);
            NotifyState();
        }

        internal void ShowUnavailable(string title, string detail, string message) {
            _subject = null;
            _picture = null;
            // Both surfaces get the same message, so either mode shows it.
            _drawing = PreviewDrawing.None(message);
            _pictureMessage = message;
            _pictureStatus = _drawingStatus = PreviewStatus.Missing;
            BeginSubject(title, detail, true);
            NotifyState();
        }

        internal void SetPicture(TPicture? picture, string? failedMessage = null) {
            _picture = picture;
            // A null picture becomes Missing with failedMessage when given and the default
            // otherwise; a non-null picture is Ready.
            _pictureMessage = failedMessage ?? NoPictureMessage;
            _pictureStatus = picture is null ? PreviewStatus.Missing : PreviewStatus.Ready;
            NotifyState();
        }

        internal void SetDrawing(PreviewDrawing drawing) {
            _drawing = drawing;
            // A drawing without a sketch counts as Missing, and its Message is shown instead.
            _drawingStatus = drawing.Sketch is null ? PreviewStatus.Missing : PreviewStatus.Ready;
            NotifyState();
        }

        protected override void NotifyState() {
            base.NotifyState();
            OnPropertyChanged(nameof(Subject));
            OnPropertyChanged(nameof(IsPictureMode));
            OnPropertyChanged(nameof(IsInViewMode));
            OnPropertyChanged(nameof(Picture));
            OnPropertyChanged(nameof(Sketch));
            OnPropertyChanged(nameof(ShowsPicture));
            OnPropertyChanged(nameof(ShowsSketch));
            OnPropertyChanged(nameof(Caption));
        }

        void SetMode(ElementPreviewMode mode) {
            // Ignores the current mode and InView when the pane cannot show in view; an accepted
            // change updates state, notifies, then calls the callback.
            if (_mode == mode || (mode == ElementPreviewMode.InView && !CanShowInView)) return;
            _mode = mode;
            NotifyState();
            _modeChanged();
        }
    }

    /// <summary>
    /// Single-surface pane for tags: one drawing whose status alone drives sketch, caption and
    /// message.
    /// </summary>
    public sealed class TagPreviewPane : PreviewPaneBase {
        TagPreviewSubject? _subject;
        PreviewDrawing? _drawing;
        PreviewStatus _status;
        internal const string NotLoadedMessage =
            "This tag family or type is not loaded in this project.";

        public TagPreviewSubject? Subject => _subject;
        public PreviewSketch? Sketch => _drawing?.Sketch;
        public bool ShowsSketch => _status == PreviewStatus.Ready;
        public string? Caption => ShowsSketch ? _drawing?.Caption : null;
        internal PreviewStatus Status => _status;
        protected override PreviewStatus CurrentStatus => _status;
        protected override string CurrentMessage => _drawing?.Message!;

        internal void Reset() {
            _subject = null;
            _drawing = null;
            _status = PreviewStatus.Idle;
            BeginSubject("", "", false);
            NotifyState();
        }

        internal void Show(TagPreviewSubject subject, string title, string detail) {
            _subject = subject;
            _drawing = null;
            _status = PreviewStatus.Loading;
            BeginSubject(title, detail, true);
            NotifyState();
        }

        internal void ShowUnavailable(string title, string detail, string message) {
            _subject = null;
            // Storing a None drawing gives Message its text while the status is Missing.
            _drawing = PreviewDrawing.None(message);
            _status = PreviewStatus.Missing;
            BeginSubject(title, detail, true);
            NotifyState();
        }

        internal void SetDrawing(PreviewDrawing drawing) {
            _drawing = drawing;
            // As in the element pane, no sketch means Missing.
            _status = drawing.Sketch is null ? PreviewStatus.Missing : PreviewStatus.Ready;
            NotifyState();
        }

        protected override void NotifyState() {
            base.NotifyState();
            OnPropertyChanged(nameof(Subject));
            OnPropertyChanged(nameof(Sketch));
            OnPropertyChanged(nameof(ShowsSketch));
            OnPropertyChanged(nameof(Caption));
        }
    }
}
