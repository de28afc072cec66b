/*
 * Query shapes for LocateResourceByParam: a MetadataQuery names the target definition, can cap
 * results, selects the slots to return, and filters by slot. Each slot condition holds Filter
 * objects whose Value list carries query items such as GUIDQuery, DateTimeQuery, IIQuery,
 * ParticipantQuery or NullQuery; these are typed as object, so the KnownType attributes on Filter
 * let the serializer carry them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MinoTia.HL7.ITS;
using RLUS.DataTypes.Enums;

namespace RLUS.DataTypes.Query
{
    public class LocateResource
    {
        public MetadataQuery QueryByParameter;
    }

    public class MetadataQuery
    {
        /// <summary>FOLDER, ACT (any entry but a folder) or a registry entry definition id.</summary>
        public string targetResourceDefinition;
        public int maxResults;
        /// <summary>
        /// Marks whether maxResults carries a limit, so a cap needs both fields set.
        /// </summary>
        public bool maxResultsSpecified;
        public SlotSelect select;
        public SlotQuery where;
    }

    [KnownType(typeof(SlotSelectSlot))]
    [KnownType(typeof(SlotSelectAllSlots))]
    public class SlotSelect
    {
        /// <summary>
        /// Holds SlotSelectSlot to return one named slot, or SlotSelectAllSlots to return every
        /// slot of a scope.
        /// </summary>
        public List<object> Items;
    }

    public class SlotSelectSlot
    {
        public string name;
    }

    public class SlotSelectAllSlots
    {
        public SlotScopeCode scope;
    }

    public class SlotQuery
    {
        public SlotQuerySlotList slot;
    }

    public class SlotQuerySlotList : List<SlotQuerySlot>
    {
    }

    public class SlotQuerySlot
    {
        public string name;
        /// <summary>
        /// The conditions applied to the slot of that name.
        /// </summary>
        public SlotQuerySlotFilters filters;
    }

    public class SlotQuerySlotFilters
    {
        public List<Filter> Items;
    }

    [KnownType(typeof(GUIDFilter))]
    [KnownType(typeof(DateTimeFilter))]
    [KnownType(typeof(IIFilter))]
    [KnownType(typeof(ParticipantFilter))]
    [KnownType(typeof(GUIDQuery))]
    [KnownType(typeof(DateTimeQuery))]
    [KnownType(typeof(IIQuery))]
    [KnownType(typeof(ParticipantQuery))]
    [KnownType(typeof(NullQuery))]
    public class Filter
    {
        public List<object> Value;
    }

    /// <summary>
    /// The typed filters add no members; only their runtime type, which the serializer writes,
    /// tells a receiver what kind of value they compare.
    /// </summary>
    public class GUIDFilter : Filter
    {
    }

    public class DateTimeFilter : Filter
    {
    }

    public class IIFilter : Filter
    {
    }

    public class ParticipantFilter : Filter
    {
    }

    public class GUIDQuery
    {
        /// <summary>
        /// EQ for equality and LT for less than, applied against the query's value.
        /// </summary>
        public ComparatorCode comparator;
        public string Value;
    }

    public class DateTimeQuery
    {
        public ComparatorCode comparator;
        public DateTime Value;
    }

    public class IIQuery
    {
        public ComparatorCode comparator;
        /// <summary>
        /// Root and extension as separate strings, matching the two fields of an II.
        /// </summary>
        public string root;
        public string extension;
    }

    public class ParticipantQuery
    {
        public ComparatorCode comparator;
        public II Item;
    }

    /// <summary>Holds when the slot is absent or empty.</summary>
    public class NullQuery
    {
    }
}
