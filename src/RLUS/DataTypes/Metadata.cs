/*
 * RLUS resource metadata: a Resource pairs a registry entry with its binary content, and the entry
 * carries named slots whose values are typed objects. SlotValueType keeps its values as plain
 * objects, so the KnownType attributes list the runtime types the data contract serializer may
 * write and read; a value of an unlisted type fails to serialize. GUID and CS offer factory
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MinoTia.HL7.ITS;
using RLUS.DataTypes.Enums;

namespace RLUS.DataTypes.Metadata
{
    /// <summary>A resource: its registry entry and its content.</summary>
    public class Resource
    {
        public RegistryEntry ResourceMetadata;
        public byte[] ResourceBinary;
    }

    public class RegistryEntry
    {
        public string internalId;
        public string registryEntryDefinitionId;
        public Participant creator;
        public II domainId;
        public RegistryEntrySlots slots;
    }

    public class RegistryEntryList : List<RegistryEntry>
    {
    }

    public class RegistryEntrySlots
    {
        public SlotList slot;
    }

    public class SlotList : List<Slot>
    {
        /// <summary>The slot of that name; null when there is none.</summary>
        public Slot this[string name]
        {
            // Find returns null when nothing matches and the first match when names repeat; ==
            // compares names ordinally and case-sensitively.
            get { return Find(delegate(Slot slot) { return slot.name == name; }); }
        }
    }

    public class Slot
    {
        public string name;
        public SlotValueType slotValues;
    }

    /// <summary>A slot's values: the types that a slot may hold are known to the wire.</summary>
    [KnownType(typeof(CV))]
    [KnownType(typeof(MinoTia.HL7.ITS.CS))]
    [KnownType(typeof(II))]
    [KnownType(typeof(IVL_TS))]
    [KnownType(typeof(GUID))]
    [KnownType(typeof(CS))]
    [KnownType(typeof(Participant))]
    [KnownType(typeof(ActRelationship))]
    public class SlotValueType
    {
        /// <summary>
        /// Each object must be one of the known types above, e.g. an II for an identifier slot.
        /// </summary>
        public List<object> Item;
    }

    public class Participant
    {
        public II id;
        /// <summary>The participant's name.</summary>
        public object Item;
        public CV roleClassCode;
    }

    public class GUID
    {
        public string Value;

        public static GUID NewGUID(Guid guid)
        {
            // Guid.ToString() uses the default D format: 32 hex digits in hyphen-separated groups.
            return NewGUID(guid.ToString());
        }

        public static GUID NewGUID(string value)
        {
            GUID guid = new GUID();
            guid.Value = value;
            return guid;
        }
    }

    /// <summary>
    /// Distinct from MinoTia.HL7.ITS.CS; both are known slot value types, and within this namespace
    /// a plain CS means this one.
    /// </summary>
    public class CS
    {
        public string Value;

        public static CS NewCS(string value)
        {
            CS cs = new CS();
            cs.Value = value;
            return cs;
        }
    }

    public class ActRelationship
    {
        /// <summary>
        /// The id of the related act; with code ParentAct it points to the enclosing resource.
        /// </summary>
        public string actId;
        public ActRelationshipCode code;
    }
}
