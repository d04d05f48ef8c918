namespace Galvoto.Revit.UI.ConfigEditor.Previews;

public enum PreviewStatus
{
    Idle,
    Loading,
    Ready,
    Missing,
}

/// <summary>Which ink a stroke is drawn in: the previewed element or what surrounds it.</summary>
public enum PreviewInk
{
    Subject,
    Context,
}

public enum PreviewReadKind
{
    Thumbnail,
    PanePicture,
    ElementInView,
    Tags,
}

public enum ElementPreviewMode
{
    Picture,
    InView,
}

/// <summary>Reads the pictures and drawings of the Element Setup previews.</summary>
public interface IElementSetupPreviewSource<TPicture> : IDisposable where TPicture : class
{
    string? InViewUnavailableReason { get; }

    Task<TPicture?> ReadRowPictureAsync(ElementPreviewSubject subject, int pixelSize, CancellationToken cancellationToken);

    Task<TPicture?> ReadPanePictureAsync(ElementPreviewSubject subject, int pixelSize, CancellationToken cancellationToken);

    Task<PreviewDrawing> ReadElementInViewAsync(ElementPreviewSubject subject, double aspect, CancellationToken cancellationToken);

    Task<PreviewDrawing> ReadTagPreviewAsync(TagPreviewSubject tag, double aspect, CancellationToken cancellationToken);
}

/// <summary>Posts preview work back to the UI thread.</summary>
public interface IPreviewDispatcher
{
    void Post(Action action);

    void PostAfter(TimeSpan delay, Action action);
}
