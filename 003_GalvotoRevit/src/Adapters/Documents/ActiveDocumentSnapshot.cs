namespace Galvoto.Revit.Adapters.Documents;

/// <summary>Typed adapter snapshot for the currently active Revit document.</summary>
/// <param name="Exists">Whether the active document metadata was available.</param>
/// <param name="FileName">Document title.</param>
/// <param name="FilePath">Document path when the document has been saved.</param>
/// <param name="IsReadOnly">Whether the active document is read-only.</param>
/// <param name="IsWorkshared">Whether the active document has worksharing enabled.</param>
/// <param name="IsLocalFile">
/// Whether the active workshared file is a local file rather than central.
/// </param>
/// <param name="IsCloudModel">
/// Whether the active workshared file's central ModelPath is a cloud path.
/// </param>
/// <param name="IsCloudSynced">
/// Whether the active cloud workshared file is still attached to its central model. <c>null</c> means the
/// reader could not determine the state.
/// </param>
/// <param name="IsDetached">
/// Whether the active workshared document was detached from its central model.
/// </param>
/// <param name="HasCentralModelPath">
/// Whether the active document has a usable central ModelPath.
/// </param>
/// <param name="IsTransmitted">
/// Whether the file on disk is marked as transmitted.
/// </param>
public sealed record ActiveDocumentSnapshot(
    bool Exists,
    string? FileName,
    string? FilePath,
    bool IsReadOnly,
    bool IsWorkshared,
    bool IsLocalFile,
    bool IsCloudModel,
    bool? IsCloudSynced,
    bool IsDetached = false,
    bool HasCentralModelPath = false,
    bool IsTransmitted = false);
