// Stand-in for the RLUS server's registry and repository (see Program.cs): the registry entries and their
// contents, kept in memory, one store for the runtime and the administrative service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using RLUS.DataTypes.Enums;
using RLUS.DataTypes.Fault;
using RLUS.DataTypes.Metadata;
using RLUS.DataTypes.Query;
using RLUS.Proxy;
using CV = MinoTia.HL7.ITS.CV;
using II = MinoTia.HL7.ITS.II;

namespace RlusServer
{
    public class RlusStore : IRLUSRuntime, IRLUSAdministrative
    {
        private class Entry
        {
            public RegistryEntry Metadata;
            public byte[] Content;
            /// <summary>The id of the chain's first version.</summary>
            public string ChainId;
            /// <summary>True once a newer version replaces it: it stays in the history only.</summary>
            public bool Superseded;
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

        /// <summary>Every version of the chain that the id belongs to, oldest first.</summary>
        public RegistryEntryList GetResourceVersions(string resourceId)
        {
            RegistryEntryList result = new RegistryEntryList();
            lock (_entries)
                result.AddRange(Chain(resourceId).Select(e => e.Metadata));
            return result;
        }

        public RegistryEntry GetLatestVersion(string resourceId, string targetResourceDefinition)
        {
            lock (_entries)
            {
                Entry latest = Chain(resourceId).LastOrDefault();
                return latest == null ? null : latest.Metadata;
            }
        }

        public RegistryEntryList LocateResourceByParam(LocateResource query)
        {
            MetadataQuery parameters = query.QueryByParameter;
            RegistryEntryList result = new RegistryEntryList();
            lock (_entries)
            {
                foreach (Entry entry in Current())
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

        /// <summary>
        /// The contents, as text in one XML array, of the entries of that registry entry definition
        /// whose slot named querySemantic holds a value whose text is query.
        /// </summary>
        public string RetrieveResourceByParam(string resourceSemantic, string querySemantic, string query)
        {
            XElement contents = new XElement("contents");
            lock (_entries)
            {
                foreach (Entry entry in Current())
                {
                    if (entry.Metadata.registryEntryDefinitionId == resourceSemantic && Values(entry.Metadata, querySemantic).Exists(value => Text(value) == query))
                        contents.Add(new XElement("content", Encoding.UTF8.GetString(entry.Content ?? new byte[0])));
                }
            }
            return contents.ToString();
        }

        /// <summary>
        /// A document (an entry with a parentAct slot) gets a new version that takes over its folder links;
        /// any other entry, such as a folder, has its sent slots replaced in place.
        /// </summary>
        public string UpdateResource(Resource resource)
        {
            RegistryEntry sent = resource.ResourceMetadata;
            Slot parentAct = sent.slots.slot["parentAct"];
            if (parentAct == null)
                return UpdateRLUSEntry(sent);
            lock (_entries)
            {
                Entry parent = Find(((ActRelationship)parentAct.slotValues.Item[0]).actId);
                RegistryEntry version = new RegistryEntry();
                version.internalId = Guid.NewGuid().ToString();
                version.registryEntryDefinitionId = sent.registryEntryDefinitionId;
                version.creator = sent.creator;
                version.domainId = sent.domainId;
                version.slots = new RegistryEntrySlots();
                version.slots.slot = new SlotList();
                version.slots.slot.AddRange(parent.Metadata.slots.slot);
                Overlay(version, sent.slots.slot);
                int number = Values(parent.Metadata, "versionNumber").OfType<int>().FirstOrDefault();
                Overlay(version, new[] { NewSlot("versionNumber", Math.Max(number, 1) + 1) });

                parent.Metadata.slots.slot.RemoveAll(slot => slot.name == "folders");
                parent.Superseded = true;
                _entries.Add(new Entry { Metadata = version, Content = resource.ResourceBinary, ChainId = parent.ChainId });
                return version.internalId;
            }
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
            return DeleteResource(resourceId);
        }

        /// <summary>Replaces the same-named slots of the entry with that internalId and keeps the others.</summary>
        public string UpdateRLUSEntry(RegistryEntry resourceMetadata)
        {
            lock (_entries)
            {
                RegistryEntry entry = Find(resourceMetadata.internalId).Metadata;
                Overlay(entry, resourceMetadata.slots.slot);
                return entry.internalId;
            }
        }

        #endregion

        private string Add(RegistryEntry metadata, byte[] content)
        {
            if (String.IsNullOrEmpty(metadata.internalId))
                metadata.internalId = Guid.NewGuid().ToString();
            _entries.Add(new Entry { Metadata = metadata, Content = content, ChainId = metadata.internalId });
            return metadata.internalId;
        }

        private IEnumerable<Entry> Current()
        {
            return _entries.Where(e => !e.Superseded);
        }

        private IEnumerable<Entry> Chain(string id)
        {
            Entry entry = Find(id);
            return entry == null ? Enumerable.Empty<Entry>() : _entries.Where(e => e.ChainId == entry.ChainId);
        }

        /// <summary>The slots replace the entry's slots of the same name; the others stay.</summary>
        private static void Overlay(RegistryEntry entry, IEnumerable<Slot> slots)
        {
            foreach (Slot slot in slots)
            {
                entry.slots.slot.RemoveAll(s => s.name == slot.name);
                entry.slots.slot.Add(slot);
            }
        }

        private static string Text(object value)
        {
            if (value is GUID)
                return ((GUID)value).Value;
            if (value is CV)
                return ((CV)value).code;
            return Convert.ToString(value);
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
            return Current().Any(e => Values(e.Metadata, "parentFolderId").Exists(v => Matches(link, v))
                || Values(e.Metadata, "folders").Exists(v => Matches(link, v)));
        }

        private static Slot NewSlot(string name, object value)
        {
            return new Slot { name = name, slotValues = new SlotValueType { Item = new List<object> { value } } };
        }
    }
}
