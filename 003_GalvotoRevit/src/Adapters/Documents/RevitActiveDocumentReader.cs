/*
 * Builds an ActiveDocumentSnapshot from the document in the current Revit context. Read fetches
 * the document once and returns an Exists-false snapshot when it is null. Otherwise it derives the
 * worksharing flags from the central ModelPath and from the BasicFileInfo of the saved path, and
 * the transmission flag from TransmissionData. The central-path, file-info and transmission
 * lookups each turn a thrown exception into false or null instead of letting it escape Read.
 */
using Autodesk.Revit.DB;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Adapters.Documents;

/// <summary>Revit-backed adapter for reading the active document.</summary>
public sealed class RevitActiveDocumentReader : IActiveDocumentReader
{
    private readonly IRevitContextAccessor _contextAccessor;

    /// <summary>
    /// Creates a new Revit active document reader.
    /// </summary>
    public RevitActiveDocumentReader(IRevitContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor;
    }

    /// <inheritdoc />
    public ActiveDocumentSnapshot Read()
    {
        var doc = _contextAccessor.GetRequiredContext().Document;
        // The context itself is required, but its Document can still be null; that case leaves
        // IsCloudSynced null because the state is undetermined.
        if (doc == null)
            return new ActiveDocumentSnapshot(
                Exists: false,
                FileName: null,
                FilePath: null,
                IsReadOnly: false,
                IsWorkshared: false,
                IsLocalFile: false,
                IsCloudModel: false,
                IsCloudSynced: null);

        var isWorkshared = doc.IsWorkshared;
        // IsDetached is only consulted for workshared documents, so a non-workshared document
        // always reports false.
        var isDetached = isWorkshared && doc.IsDetached;

        var centralPath = (ModelPath?)null;
        var hasCentralModelPath = false;
        var pathName = doc.PathName;
        // File info is extracted for any saved path, workshared or not, but it only feeds
        // IsLocalFile below.
        var basicFileInfo = TryExtractBasicFileInfo(pathName);
        if (isWorkshared)
        {
            try
            {
                // If this throws, centralPath stays null and the cloud checks below are skipped. A
                // path that is returned but not usable still sets centralPath, so the cloud flags
                // can be read while HasCentralModelPath is false.
                centralPath = doc.GetWorksharingCentralModelPath();
                hasCentralModelPath = HasUsableCentralModelPath(centralPath);
            }
            catch (Exception)
            {
                hasCentralModelPath = false;
            }
        }

        var isLocalFile = false;
        // A detached document is never reported as local, and missing or unreadable file info also
        // leaves this false.
        if (isWorkshared && !isDetached && basicFileInfo != null) isLocalFile = basicFileInfo.IsLocal;

        var isCloudModel = false;
        bool? isCloudSynced = null;
        if (isWorkshared && centralPath != null)
        {
            isCloudModel = centralPath.CloudPath;
            // Sync is inferred only from not being detached: a cloud model that is not detached
            // gives true, and a detached one gives false. Non-cloud or non-workshared documents
            // keep null.
            if (isCloudModel) isCloudSynced = !isDetached;
        }

        var isTransmitted = ResolveIsTransmitted(pathName);

        return new ActiveDocumentSnapshot(
            Exists: true,
            doc.Title,
            pathName,
            doc.IsReadOnly,
            isWorkshared,
            isLocalFile,
            isCloudModel,
            isCloudSynced,
            isDetached,
            hasCentralModelPath,
            isTransmitted);
    }

    /// <summary>
    /// A path counts as usable only when it converts to a non-blank user-visible string; a
    /// conversion exception counts as unusable.
    /// </summary>
    private static bool HasUsableCentralModelPath(ModelPath? centralPath)
    {
        if (centralPath == null)
            return false;

        try
        {
            var userVisiblePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(centralPath);
            return !string.IsNullOrWhiteSpace(userVisiblePath);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static BasicFileInfo? TryExtractBasicFileInfo(string? pathName)
    {
        if (string.IsNullOrWhiteSpace(pathName) ||
            pathName.StartsWith("BIM360://", StringComparison.OrdinalIgnoreCase))
            return null;

        try
        {
            return BasicFileInfo.Extract(pathName);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the same skip rule as TryExtractBasicFileInfo, then converts the path to a ModelPath
    /// for TransmissionData, treating any exception as not transmitted.
    /// </summary>
    private static bool ResolveIsTransmitted(string? pathName)
    {
        if (string.IsNullOrWhiteSpace(pathName) ||
            pathName.StartsWith("BIM360://", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(pathName);
            return TransmissionData.IsDocumentTransmitted(modelPath);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
