/*
 * Builds the preset context for the active Revit document: the document comes from the injected
 * context accessor, the name is its title, and the key comes from the first usable source of
 * three. A project identity stored in extensible storage on the project information element comes
 * first, then the trimmed file path, then the trimmed title. Each source has its own prefix
 * ("embedded:", "path:", "title:"), so keys from different sources cannot be equal. ReadCurrent
 * may create and commit that stored identity when none exists; ReadCurrentWithoutWriting only
 * looks it up.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Galvoto.Revit.Runtime;

public sealed class ActiveProjectPresetContextReader : IActiveProjectPresetContextReader
{
    private const string ProjectIdentitySchemaName = "Galvoto_ParameterSync_ProjectIdentity";
    private const string ProjectIdentityFieldName = "ProjectIdentity";
    /// <summary>
    /// Both lookup and schema creation use this id, so changing it makes identities already stored
    /// under the old id unreadable here.
    /// </summary>
    private static readonly Guid ProjectIdentitySchemaGuid = new("9F4A3A51-9E0B-4F4C-8B94-8C7D3C4E1A62");
    private readonly IRevitContextAccessor _contextAccessor;

    public ActiveProjectPresetContextReader(IRevitContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
    }

    /// <summary>
    /// Any failure while creating the identity falls back to the path or title key, so this never
    /// fails just because the transaction could not be committed.
    /// </summary>
    public ActiveProjectPresetContext ReadCurrent() => Read(createIdentity: true);

    public ActiveProjectPresetContext ReadCurrentWithoutWriting() => Read(createIdentity: false);

    private ActiveProjectPresetContext Read(bool createIdentity)
    {
        var document = _contextAccessor.GetRequiredContext().Document
            ?? throw new InvalidOperationException("ReadCurrentProjectPresetContext: no active Revit document is open.");

        return new ActiveProjectPresetContext(
            ResolveProjectKey(document, createIdentity),
            document.Title);
    }

    private static string ResolveProjectKey(Document document, bool createIdentity)
    {
        if (createIdentity
                ? TryReadOrCreateEmbeddedProjectIdentity(document, out var embeddedProjectKey)
                : TryReadEmbeddedProjectIdentity(document, out embeddedProjectKey))
            return embeddedProjectKey;

        // Only reached when no usable stored identity was found or made. A blank path falls
        // through to the title; for example, a title of " Tower " with no path gives
        // "title:Tower".
        var projectPath = document.PathName?.Trim();
        if (!string.IsNullOrWhiteSpace(projectPath))
            return $"path:{projectPath}";

        if (!string.IsNullOrWhiteSpace(document.Title))
            return $"title:{document.Title.Trim()}";

        throw new InvalidOperationException("ReadCurrentProjectPresetContext: the active Revit document does not expose a stable title or path.");
    }

    private static bool TryReadEmbeddedProjectIdentity(Document document, out string projectKey)
    {
        projectKey = string.Empty;
        // Without a project information element or a registered schema there is nothing to read;
        // projectKey stays empty and false is returned.
        if (document.ProjectInformation is not { } projectInfo)
            return false;

        var schema = Schema.Lookup(ProjectIdentitySchemaGuid);
        if (schema is null)
            return false;

        var entity = projectInfo.GetEntity(schema);
        if (!entity.IsValid())
            return false;

        // A blank or whitespace-only stored value counts as absent, so the read-or-create path
        // replaces it with a new identity.
        var value = entity.Get<string>(ProjectIdentityFieldName)?.Trim();
        if (string.IsNullOrWhiteSpace(value))
            return false;

        projectKey = $"embedded:{value}";
        return true;
    }

    private static bool TryReadOrCreateEmbeddedProjectIdentity(Document document, out string projectKey)
    {
        projectKey = string.Empty;
        try
        {
            // Reading first means an existing identity is reused and no transaction is opened.
            if (TryReadEmbeddedProjectIdentity(document, out projectKey))
                return true;

            if (document.ProjectInformation is not { } projectInfo)
                return false;

            var schema = GetOrCreateSchema();
            // Format "N" gives 32 hex digits with no hyphens, so the key is "embedded:" followed
            // by those digits.
            var projectId = Guid.NewGuid().ToString("N");
            using var transaction = new Transaction(document, "Initialize Galvoto project identity");
            transaction.Start();

            var entity = new Entity(schema);
            entity.Set(ProjectIdentityFieldName, projectId);
            projectInfo.SetEntity(entity);

            // A status other than Committed returns false before projectKey is set, so this call
            // falls back to the path or title.
            if (transaction.Commit() != TransactionStatus.Committed)
                return false;

            projectKey = $"embedded:{projectId}";
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Reuses a schema already registered under the same id; otherwise it builds one with a single
    /// string field named by ProjectIdentityFieldName.
    /// </summary>
    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(ProjectIdentitySchemaGuid);
        if (existing is not null)
            return existing;

        var builder = new SchemaBuilder(ProjectIdentitySchemaGuid);
        builder.SetSchemaName(ProjectIdentitySchemaName);
        builder.AddSimpleField(ProjectIdentityFieldName, typeof(string));
        return builder.Finish();
    }
}
