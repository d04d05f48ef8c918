/*
 * One catalog row's picture, requested lazily. The first read of Picture while Idle moves to
 * Loading and calls the request callback once; Complete settles Ready or Missing and raises the
 * change so bindings read again.
 */
namespace Galvoto.Revit.UI.ConfigEditor.Previews {
    public sealed class PreviewPictureSlot<TPicture> : ObservableObject
        where TPicture : class {
        readonly Action<PreviewPictureSlot<TPicture>> _request;
        TPicture? _picture;

        public PreviewPictureSlot(ElementPreviewSubject subject,
            Action<PreviewPictureSlot<TPicture>> request) {
            Subject = subject;
            _request = request ?? throw new ArgumentNullException(nameof(request));
        }

        public ElementPreviewSubject Subject { get; }

        /// <summary>
        /// Status raises no change of its own; Complete reports the outcome through Picture.
        /// </summary>
        public PreviewStatus Status { get; private set; }

        // Binding asks only for the current window's rows, so materialization is
        // the first and only time the full catalog needs a picture request.
        public TPicture? Picture {
            get {
                if (Status == PreviewStatus.Idle) {
                    Status = PreviewStatus.Loading;
                    _request(this);
                }
                return _picture;
            }
        }

        internal void Complete(TPicture? picture) {
            _picture = picture;
            Status = picture is null ? PreviewStatus.Missing : PreviewStatus.Ready;
            OnPropertyChanged(nameof(Picture));
        }

        internal void Forget() {
            // Only a pending request is undone, so the next read requests again; Ready and Missing
            // are kept.
            if (Status == PreviewStatus.Loading) Status = PreviewStatus.Idle;
        }
    }
}
