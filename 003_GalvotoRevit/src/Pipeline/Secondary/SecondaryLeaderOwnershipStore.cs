/*
 * Reads the leader ownership metadata that Galvoto stores on temporary curve elements through
 * Revit extensible storage. TryRead returns null when the schema is not registered, when the
 * element has no entity, when the version is not 1, when the stored ids cannot be parsed, or when
 * a field cannot be read. HasOwnership is true only when the full metadata can be read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Galvoto.Compute.Placement.Secondary;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Pipeline.Secondary
{
    /// <summary>
    /// Persiste l'ownership della leader sulle linee temporanee pre-Move.
    /// </summary>
    internal static class SecondaryLeaderOwnershipStore
    {
        // Schema alias fisso: non generare nuovo Guid.
        private static readonly Guid SchemaGuid =
            new Guid("2f6a4f2e-3f1f-4e6e-9b4d-0d5bb3d2a7c8");
        private const string SchemaName = "Galvoto_SecondaryLeaderOwnership";
        /// <summary>
        /// These field names must match the fields of the schema registered under SchemaGuid.
        /// Entity.Get looks fields up by name, and a mismatch ends in the ArgumentException path,
        /// which returns null.
        /// </summary>
        private const string FieldSchemaVersion = "SchemaVersion";
        private const string FieldViewId = "ViewId";
        private const string FieldHostElementId = "HostElementId";
        private const string FieldOwnerCandidateId = "OwnerCandidateId";
        private const string FieldGroupCandidateIds = "GroupCandidateIds";
        private const string FieldSegmentIndex = "SegmentIndex";
        private const string FieldSegmentCount = "SegmentCount";

        /// <summary>
        /// Throws only on a null element. Every other problem returns null, so callers cannot tell
        /// missing data from unreadable data.
        /// </summary>
        public static SecondaryLeaderOwnershipMetadata TryRead(Element curveElement)
        {
            Guard.ThrowIfNull(curveElement, nameof(curveElement));

            // Lookup finds the schema only once it has been registered in the session. Before any
            // ownership has been written, every element reads as having none.
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema == null) return null;

            Entity entity = curveElement.GetEntity(schema);
            if (!entity.IsValid()) return null;

            try
            {
                int schemaVersion = entity.Get<int>(FieldSchemaVersion);
                // Only version 1 is understood. An entity written with any other version is
                // treated as absent instead of being read with possibly changed fields.
                if (schemaVersion != 1)
                {
                    return null;
                }

                // View and host ids are stored as text, not as Revit ids, and are parsed here into
                // Int64 values.
                string viewIdText = entity.Get<string>(FieldViewId);
                string hostIdText = entity.Get<string>(FieldHostElementId);
                // Decimal signed Int64, InvariantCulture, niente parsing Revit/current culture.
                const NumberStyles numberStyle =
                    NumberStyles.Integer | NumberStyles.AllowLeadingSign;
                // Both ids must parse. For example, "-1" parses to -1, while "12.0" or "" fails
                // and the whole read returns null.
                if (!long.TryParse(viewIdText, numberStyle,
                        CultureInfo.InvariantCulture, out long viewIdValue)
                    || !long.TryParse(hostIdText, numberStyle,
                        CultureInfo.InvariantCulture, out long hostIdValue))
                {
                    return null;
                }
                string ownerCandidateId = entity.Get<string>(FieldOwnerCandidateId);
                IList<string> groupCandidateIds =
                    entity.Get<IList<string>>(FieldGroupCandidateIds);
                int segmentIndex = entity.Get<int>(FieldSegmentIndex);
                int segmentCount = entity.Get<int>(FieldSegmentCount);

                // The candidate id list is copied into a new list, so the metadata does not keep
                // the list that Entity.Get returned. The segment index and count are passed on
                // without range checks.
                return new SecondaryLeaderOwnershipMetadata(
                    schemaVersion,
                    viewIdValue,
                    Galvoto.Compute.Elements.ElementKey.Host(hostIdValue),
                    ownerCandidateId,
                    groupCandidateIds.ToList(),
                    segmentIndex,
                    segmentCount);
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

        /// <summary>
        /// A partly readable or newer-version entity counts as no ownership.
        /// </summary>
        public static bool HasOwnership(Element curveElement)
        {
            return TryRead(curveElement) != null;
        }

    }
}
