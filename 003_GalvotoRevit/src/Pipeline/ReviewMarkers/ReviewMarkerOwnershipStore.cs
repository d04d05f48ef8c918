/*
 * Stores and reads which view, review entries and host elements a review marker line belongs to,
 * as a Revit Extensible Storage entity on the line. Write registers the schema on first use.
 * SetEntity changes the element, so Write must run inside an open transaction. TryRead only looks
 * the schema up, so in a document where nothing was ever written it returns null without
 * registering anything. Values are stored as strings: the view id in invariant culture and host
 * keys in ElementKey's storage form, so they read back the same under any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Galvoto.Compute.Elements;

namespace Galvoto.Revit.Pipeline.ReviewMarkers
{
    /// <summary>What a review marker line's ownership entity names.</summary>
    internal sealed record ReviewMarkerOwnership(long ViewId, IReadOnlyList<string> ReviewEntryIds, IReadOnlyList<ElementKey> HostElementIds);

    /// <summary>
    /// Extensible Storage on review marker detail lines, so they are found again for deletion and never read as obstacles.
    /// </summary>
    internal static class ReviewMarkerOwnershipStore
    {
        private static readonly Guid SchemaGuid = new("5c3e9a17-2b6d-4f0e-8d41-a9e7c2b05f36");
        private const string SchemaName = "Galvoto_ReviewMarkerOwnership";
        private const int CurrentSchemaVersion = 1;
        private const string FieldSchemaVersion = "SchemaVersion";
        private const string FieldViewId = "ViewId";
        private const string FieldReviewEntryIds = "ReviewEntryIds";
        private const string FieldHostElementIds = "HostElementIds";

        public static void Write(Element element, long viewId, IReadOnlyList<string> reviewEntryIds, IReadOnlyList<ElementKey> hostElementIds)
        {
            Entity entity = new(GetOrCreateSchema());
            entity.Set(FieldSchemaVersion, CurrentSchemaVersion);
            entity.Set(FieldViewId, viewId.ToString(CultureInfo.InvariantCulture));
            // Array fields are set as IList<string>, so the read-only lists are copied into new
            // lists.
            entity.Set(FieldReviewEntryIds, (IList<string>)reviewEntryIds.ToList());
            // Invalid host keys are dropped before storing. A marker may therefore hold fewer host
            // ids than it was given, possibly none.
            entity.Set(
                FieldHostElementIds,
                (IList<string>)hostElementIds.Where(id => id.IsValid).Select(id => id.ToStorageString()).ToList());
            element.SetEntity(entity);
        }

        public static ReviewMarkerOwnership? TryRead(Element element)
        {
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema == null)
            {
                return null;
            }
            Entity entity = element.GetEntity(schema);
            if (!entity.IsValid())
            {
                return null;
            }
            try
            {
                // A version other than 1, or a view id that does not parse as an integer, reads as
                // no ownership instead of being half-read.
                if (entity.Get<int>(FieldSchemaVersion) != CurrentSchemaVersion
                    || !long.TryParse(entity.Get<string>(FieldViewId), NumberStyles.Integer, CultureInfo.InvariantCulture, out long viewId))
                {
                    return null;
                }
                List<ElementKey> hostIds = new();
                // Host entries that fail to parse are skipped one by one, and the rest are kept.
                foreach (string value in entity.Get<IList<string>>(FieldHostElementIds))
                {
                    if (ElementKey.TryParseStorageString(value, out ElementKey id))
                    {
                        hostIds.Add(id);
                    }
                }
                return new ReviewMarkerOwnership(viewId, entity.Get<IList<string>>(FieldReviewEntryIds).ToList(), hostIds);
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static Schema GetOrCreateSchema()
        {
            // An already registered schema is returned as it is, so field changes made below take
            // no effect in documents that already hold this schema.
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null)
            {
                return existing;
            }
            SchemaBuilder builder = new(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            // Public read and write access lets any add-in read and write these entities.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FieldSchemaVersion, typeof(int));
            builder.AddSimpleField(FieldViewId, typeof(string));
            builder.AddArrayField(FieldReviewEntryIds, typeof(string));
            builder.AddArrayField(FieldHostElementIds, typeof(string));
            return builder.Finish();
        }
    }
}
