/*
 * Base for preview panes: holds title and detail and decides when a loading indicator or a missing
 * message appears. Each new subject bumps the loading token, so RevealLoading with a token from an
 * earlier subject does nothing, and ShowsLoading needs both a reveal and a Loading status.
 */
namespace Galvoto.Revit.UI.ConfigEditor.Previews {
    public abstract class PreviewPaneBase : ObservableObject {
        bool _loadingRevealed;
        int _loadingToken;

        public string Title {
            get => _title;
            private set => SetProperty(ref _title, value);
        }
        public string Detail {
            get => _detail;
            private set => SetProperty(ref _detail, value);
        }
        /// <summary>
        /// HasSubject raises no change by itself; NotifyState reports it, so BeginSubject is
        /// followed by NotifyState in the panes.
        /// </summary>
        public bool HasSubject { get; private set; }
        public bool ShowsLoading => _loadingRevealed && CurrentStatus == PreviewStatus.Loading;
        public string? Message => CurrentStatus == PreviewStatus.Missing ? CurrentMessage : null;
        public bool ShowsMessage => Message is not null;
        protected abstract PreviewStatus CurrentStatus { get; }
        protected abstract string CurrentMessage { get; }
        internal int LoadingToken => _loadingToken;

        internal void RevealLoading(int token) {
            if (token != _loadingToken || _loadingRevealed) return;
            _loadingRevealed = true;
            OnPropertyChanged(nameof(ShowsLoading));
        }

        protected void BeginSubject(string title, string detail, bool hasSubject) {
            _loadingToken++;
            _loadingRevealed = false;
            HasSubject = hasSubject;
            Title = title;
            Detail = detail;
        }

        /// <summary>
        /// Raises changes for the computed properties, which have no setters to raise them.
        /// </summary>
        protected virtual void NotifyState() {
            OnPropertyChanged(nameof(HasSubject));
            OnPropertyChanged(nameof(ShowsLoading));
            OnPropertyChanged(nameof(Message));
            OnPropertyChanged(nameof(ShowsMessage));
        }

        string _title = "";
        string _detail = "";
    }
}
