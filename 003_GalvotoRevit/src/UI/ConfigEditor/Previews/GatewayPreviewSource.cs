using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>The validation flyout's adapter onto the <see cref="RevitGateway"/>: each read is queued through
/// the shared Revit worker on the lane its screen declares, so the work is serialised with Revit's other API
/// activity. Every entry point re-checks liveness once it is ON the worker, because a read queued before the
/// dialog closed must not run afterwards.</summary>
internal sealed class GatewayPreviewSource(RevitGateway gateway, RevitElementSetupPreviewSource source)
    : IElementSetupPreviewSource<ImageSource>, IDisposable
{
    private readonly RevitGateway _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
    private readonly RevitElementSetupPreviewSource _source = source ?? throw new ArgumentNullException(nameof(source));
    /// <summary>
    /// This is volatile because Dispose runs on the caller's thread while the check inside the
    /// queued read runs on the Revit worker.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>Why the InView highlight is unavailable, or null when it is available -- taken from the
    /// wrapped source.</summary>
    public string? InViewUnavailableReason { get; } = source.InViewUnavailableReason;

    public Task<ImageSource?> ReadRowPictureAsync(
        ElementPreviewSubject subject, int pixelSize, CancellationToken cancellationToken) =>
        Run("Preview.RowPicture", RevitWorkLane.Background, () => _source.ReadRowPicture(subject, pixelSize), cancellationToken);

    public Task<ImageSource?> ReadPanePictureAsync(
        ElementPreviewSubject subject, int pixelSize, CancellationToken cancellationToken) =>
        Run("Preview.PanePicture", RevitWorkLane.Visible, () => _source.ReadPanePicture(subject, pixelSize), cancellationToken);

    public Task<PreviewDrawing> ReadElementInViewAsync(
        ElementPreviewSubject subject, double aspect, CancellationToken cancellationToken) =>
        Run("Preview.InView", RevitWorkLane.Visible, () => _source.ReadElementInView(subject, aspect), cancellationToken);

    public Task<PreviewDrawing> ReadTagPreviewAsync(
        TagPreviewSubject tag, double aspect, CancellationToken cancellationToken) =>
        Run("Preview.Tag", RevitWorkLane.Visible,
            () => FirstOrFailed(_source.ReadTagPreviews([tag], aspect)), cancellationToken);

    /// <summary>
    /// This only raises the flag. A read already past its check runs to the end, and neither the
    /// gateway nor the wrapped source is disposed here.
    /// </summary>
    public void Dispose() => _disposed = true;

    private Task<T> Run<T>(string name, RevitWorkLane lane, Func<T> read, CancellationToken cancellationToken)
    {
        // After Dispose nothing is queued, and the caller gets an already-cancelled task.
        if (_disposed) return Task.FromCanceled<T>(new CancellationToken(true));

        return _gateway.RunAsync(name, lane, () =>
        {
            // The flag is checked again on the worker, since Dispose may come while the read waits
            // in the queue. The exception carries the caller's token when it asked for
            // cancellation, otherwise an already-cancelled one, so a late read surfaces as
            // cancellation instead of running.
            if (_disposed) throw new OperationCanceledException(cancellationToken.IsCancellationRequested ? cancellationToken : new CancellationToken(true));
            return read();
        }, cancellationToken);
    }

    /// <summary>The adapter reads ONE drawing; a single-subject batch can only return one, or nothing.</summary>
    private static PreviewDrawing FirstOrFailed(System.Collections.Generic.IReadOnlyList<PreviewDrawing> drawings) =>
        drawings.Count > 0
            ? drawings[0]
            : throw new InvalidOperationException("Revit returned no tag preview.");
}

/// <summary>The element whose preview is being made: its group, and the Revit family and type that select
/// it.</summary>
public readonly record struct ElementPreviewSubject(
    ElementGroup Group,
    string FamilyName,
    string TypeName);

/// <summary>The tag behind a preview. It travels through the serial queue as this value and is resolved
/// against the live project on the worker, never as an element: elements are bound to the document that
/// issued them. The three names identify the tag and the host family it annotates.</summary>
public readonly record struct TagPreviewSubject(
    ElementGroup Group,
    string HostFamilyName,
    string TagFamilyName,
    string TagTypeName);

/// <summary>A preview drawing of one element: a sketch to draw, or a message saying why there is none,
/// with an optional caption.</summary>
public sealed record PreviewDrawing(PreviewSketch? Sketch, string? Message, string? Caption)
{
    public static PreviewDrawing Of(PreviewSketch sketch, string? caption = null) => new(sketch, null, caption);

    /// <summary>Nothing to draw, with the user-facing reason.</summary>
    public static PreviewDrawing None(string message) => new(null, message, null);
}

/// <summary>A geometric vector in the preview's own arithmetic space (doubles) -- kept independent of the
/// WPF vector type so this module has no rendering dependencies.</summary>
public readonly record struct MeshVector(double X, double Y, double Z)
{
    public static MeshVector operator -(MeshVector a, MeshVector b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static MeshVector operator -(MeshVector a) => new(-a.X, -a.Y, -a.Z);

    public double Dot(MeshVector other) => (X * other.X) + (Y * other.Y) + (Z * other.Z);

    /// <summary>
    /// The cross product is right-handed: (1,0,0) crossed with (0,1,0) gives (0,0,1).
    /// </summary>
    public MeshVector Cross(MeshVector other) => new(
        (Y * other.Z) - (Z * other.Y),
        (Z * other.X) - (X * other.Z),
        (X * other.Y) - (Y * other.X));

    /// <summary>
    /// For example, (3,4,0) has length 5.
    /// </summary>
    public double Length => Math.Sqrt(Dot(this));
}
