// Stand-in for the RLUS server's registry and repository (see Program.cs): the registry entries and their
// contents, kept in memory, one store for the runtime and the administrative service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using RLUS.DataTypes.Enums;
using RLUS.DataTypes.Fault;
using RLUS.DataTypes.Metadata;
using RLUS.DataTypes.Query;
using RLUS.Proxy;
using II = MinoTia.HL7.ITS.II;

namespace RlusServer
{
    public class RlusStore : IRLUSRuntime, IRLUSAdministrative
    {
        private class Entry
        {
            public RegistryEntry Metadata;
            public byte[] Content;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        #region IRLUSRuntime

        public string CreateResource(Resource resource)
        {
            lock (_entries)
            {
                RegistryEntry metadata = resource.ResourceMetadata;
                if (IsRoot(metadata) && _entries.Exists(e => IsRoot(e.Metadata) && SameRecordTarget(e.Metadata, metadata)))
                    throw new FaultException<RootFolderExists>(new RootFolderExists(), new FaultReason("The record target has a root folder already."));
                return Add(metadata, resource.ResourceBinary);
            }
        }

        public string DeleteResource(string resourceId)
        {
            lock (_entries)
            {
                _entries.RemoveAll(e => e.Metadata.internalId == resourceId);
                return resourceId;
            }
        }

        public RegistryEntryList GetResourceVersions(string resourceId)
        {
            throw new NotImplementedException();
        }

        public RegistryEntry GetLatestVersion(string resourceId, string targetResourceDefinition)
        {
            throw new NotImplementedException();
        }

        public RegistryEntryList LocateResourceByParam(LocateResource query)
        {
            MetadataQuery parameters = query.QueryByParameter;
            RegistryEntryList result = new RegistryEntryList();
            lock (_entries)
            {
                foreach (Entry entry in _entries)
                {
                    if (parameters.maxResults > 0 && result.Count == parameters.maxResults)
                        break;
                    if (IsOfType(entry.Metadata, parameters.targetResourceDefinition)
                        && parameters.where.slot.TrueForAll(slot => Holds(entry.Metadata, slot)))
                        result.Add(Select(entry.Metadata, parameters.select));
                }
            }
            return result;
        }

        public byte[] RetrieveResource(string resourceId)
        {
            lock (_entries)
            {
                Entry entry = Find(resourceId);
                return entry == null ? null : entry.Content;
            }
        }

        public string RetrieveResourceByParam(string resourceSemantic, string querySemantic, string query)
        {
            throw new NotImplementedException();
        }

        public string UpdateResource(Resource resource)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IRLUSAdministrative

        /// <summary>Stores an entry made elsewhere, such as a received root, without content and without the root check.</summary>
        public string CreateRLUSEntry(RegistryEntry resourceMetadata)
        {
            lock (_entries)
                return Add(resourceMetadata, null);
        }

        public string DeleteRLUSEntry(string resourceId)
        {
            throw new NotImplementedException();
        }

        /// <summary>Replaces the same-named slots of the entry with that internalId and keeps the others.</summary>
        public string UpdateRLUSEntry(RegistryEntry resourceMetadata)
        {
            lock (_entries)
            {
                RegistryEntry entry = Find(resourceMetadata.internalId).Metadata;
                foreach (Slot slot in resourceMetadata.slots.slot)
                {
                    entry.slots.slot.RemoveAll(s => s.name == slot.name);
                    entry.slots.slot.Add(slot);
                }
                return entry.internalId;
            }
        }

        #endregion

        private string Add(RegistryEntry metadata, byte[] content)
        {
            if (String.IsNullOrEmpty(metadata.internalId))
                metadata.internalId = Guid.NewGuid().ToString();
            _entries.Add(new Entry { Metadata = metadata, Content = content });
            return metadata.internalId;
        }

        private Entry Find(string id)
        {
            return _entries.Find(e => e.Metadata.internalId == id);
        }

        private static List<object> Values(RegistryEntry entry, string slotName)
        {
            Slot slot = entry.slots.slot[slotName];
            return slot == null || slot.slotValues == null || slot.slotValues.Item == null ? new List<object>() : slot.slotValues.Item;
        }

        private static bool IsRoot(RegistryEntry entry)
        {
            return entry.registryEntryDefinitionId == "FOLDER" && Values(entry, "parentFolderId").Count == 0;
        }

        private static bool SameRecordTarget(RegistryEntry a, RegistryEntry b)
        {
            Participant target = Values(b, "recordTarget").FirstOrDefault() as Participant;
            return target != null && Values(a, "recordTarget").Exists(value => Matches(new ParticipantQuery { Item = target.id }, value));
        }

        /// <summary>FOLDER means folders, ACT every entry but a folder, any other value that registry entry definition.</summary>
        private static bool IsOfType(RegistryEntry entry, string type)
        {
            if (type == ResourceTypeCodes.ACT.ToString())
                return entry.registryEntryDefinitionId != ResourceTypeCodes.FOLDER.ToString();
            return entry.registryEntryDefinitionId == type;
        }

        private static bool Holds(RegistryEntry entry, SlotQuerySlot slot)
        {
            List<object> values = slot.name == "internalId"
                ? new List<object> { GUID.NewGUID(entry.internalId) }
                : Values(entry, slot.name);
            return slot.filters.Items.TrueForAll(filter => filter.Value.TrueForAll(query =>
                query is NullQuery ? values.Count == 0 : values.Exists(value => Matches(query, value))));
        }

        private static bool Matches(object query, object value)
        {
            if (query is GUIDQuery)
                return value is GUID && ((GUID)value).Value == ((GUIDQuery)query).Value;
            if (query is ParticipantQuery)
                return value is Participant && SameII(((Participant)value).id, ((ParticipantQuery)query).Item);
            if (query is IIQuery)
                return value is II && SameII((II)value, new II(((IIQuery)query).root, ((IIQuery)query).extension));
            DateTimeQuery dateQuery = query as DateTimeQuery;
            if (dateQuery != null && value is DateTime)
                return dateQuery.comparator == ComparatorCode.LT ? (DateTime)value < dateQuery.Value : (DateTime)value == dateQuery.Value;
            return false;
        }

        private static bool SameII(II a, II b)
        {
            return a != null && b != null && a.root == b.root && a.extension == b.extension;
        }

        /// <summary>The entry with the selected slots only; hasChildren is computed.</summary>
        private RegistryEntry Select(RegistryEntry entry, SlotSelect select)
        {
            bool all = select.Items.Exists(item => item is SlotSelectAllSlots);
            List<string> names = select.Items.OfType<SlotSelectSlot>().Select(item => item.name).ToList();

            RegistryEntry result = new RegistryEntry();
            result.internalId = entry.internalId;
            result.registryEntryDefinitionId = entry.registryEntryDefinitionId;
            result.creator = entry.creator;
            result.domainId = entry.domainId;
            result.slots = new RegistryEntrySlots();
            result.slots.slot = new SlotList();
            result.slots.slot.AddRange(entry.slots.slot.Where(slot => all || names.Contains(slot.name)));
            if (names.Contains("hasChildren"))
                result.slots.slot.Add(NewSlot("hasChildren", HasChildren(entry.internalId)));
            return result;
        }

        /// <summary>True when a folder names this one as its parent or a document lists it in its folders.</summary>
        private bool HasChildren(string folderId)
        {
            GUIDQuery link = new GUIDQuery { Value = folderId };
            return _entries.Exists(e => Values(e.Metadata, "parentFolderId").Exists(v => Matches(link, v))
                || Values(e.Metadata, "folders").Exists(v => Matches(link, v)));
        }

        private static Slot NewSlot(string name, object value)
        {
            return new Slot { name = name, slotValues = new SlotValueType { Item = new List<object> { value } } };
        }
    }
}
