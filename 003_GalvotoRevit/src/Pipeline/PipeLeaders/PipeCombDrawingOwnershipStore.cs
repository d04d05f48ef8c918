/*
 * Records which view, comb and host elements a drawn element belongs to, as an Extensible Storage
 * entity on the element, and reads that record back. Write stamps a version, the view id as an
 * invariant-culture string, the comb id and the valid host keys as storage strings. The schema is
 * defined on the first Write. Until then TryRead's lookup finds nothing and every read returns
 * null. A read also yields null for a missing entity, another version, an unparsable view id or an
 * argument or invalid-operation exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Galvoto.Compute.Elements;

namespace Galvoto.Revit.Pipeline.PipeLeaders
{
    /// <summary>
    /// Extensible Storage for Comb drawings. Fields are stable; version is
    /// explicit so unknown payloads can be told apart.
    /// </summary>
    internal static class PipeCombDrawingOwnershipStore
    {
        /// <summary>
        /// Both Write and TryRead locate the schema by this GUID, so data stored under a different
        /// GUID reads as absent.
        /// </summary>
        private static readonly Guid SchemaGuid = new("8b1d7c4a-5e93-4f2b-9a61-c7d0e4f81b53");
        private const string SchemaName = "Galvoto_PipeCombDrawingOwnership";
        /// <summary>
        /// Write stamps this value, and TryRead returns null for any record carrying a different
        /// one.
        /// </summary>
        private const int CurrentSchemaVersion = 1;
        private const string FieldSchemaVersion = "SchemaVersion";
        private const string FieldViewId = "ViewId";
        private const string FieldCombId = "CombId";
        private const string FieldHostElementIds = "HostElementIds";

        public static void Write(
            Element element,
            long viewId,
            string combId,
            IReadOnlyList<ElementKey> hostElementIds)
        {
            Entity entity = new(GetOrCreateSchema());
            entity.Set(FieldSchemaVersion, CurrentSchemaVersion);
            // The view id is kept as text, so 12345 becomes "12345". TryRead parses it back with
            // the same invariant culture.
            entity.Set(
                FieldViewId,
                viewId.ToString(CultureInfo.InvariantCulture));
            entity.Set(FieldCombId, combId);
            // Invalid keys are dropped before storing. The list is typed as IList<string> to match
            // the array field declared in GetOrCreateSchema.
            entity.Set(
                FieldHostElementIds,
                (IList<string>)hostElementIds
                    .Where(id => id.IsValid)
                    .Select(id => id.ToStorageString())
                    .ToList());
            // An element holds one entity per schema, so writing again replaces the earlier
            // ownership record.
            element.SetEntity(entity);
        }

        public static PipeCombDrawingOwnership TryRead(Element element)
        {
            // Lookup avoids creating the schema just to read an element.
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
                // Unknown versions are treated as not owned.
                if (entity.Get<int>(FieldSchemaVersion)
                    != CurrentSchemaVersion)
                {
                    return null;
                }
                if (!long.TryParse(
                        entity.Get<string>(FieldViewId),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out long viewId))
                {
                    return null;
                }
                // Host strings that fail to parse are skipped rather than failing the read, so the
                // result can hold fewer ids than were written.
                List<ElementKey> hostIds = new();
                foreach (string value in entity.Get<IList<string>>(
                    FieldHostElementIds))
                {
                    if (ElementKey.TryParseStorageString(
                        value,
                        out ElementKey id))
                    {
                        hostIds.Add(id);
                    }
                }
                return new PipeCombDrawingOwnership(
                    viewId,
                    entity.Get<string>(FieldCombId),
                    hostIds);
            }
            catch (ArgumentException)
            {
                // Corrupt or schema-incompatible data is treated as absent;
                // never delete on a read failure.
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// This returns the already registered schema when one exists, instead of building a second
        /// one under the same GUID.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null)
            {
                return existing;
            }
            SchemaBuilder builder = new(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            // The field names and types here must match what Write sets and TryRead gets, or those
            // calls throw.
            builder.AddSimpleField(FieldSchemaVersion, typeof(int));
            builder.AddSimpleField(FieldViewId, typeof(string));
            builder.AddSimpleField(FieldCombId, typeof(string));
            builder.AddArrayField(FieldHostElementIds, typeof(string));
            return builder.Finish();
        }
    }
}
