/*
 * Converts between plain values and RLUS metadata Slots, and builds LocateResource metadata
 * queries. A static constructor fills two lookup tables. Creators are keyed by slot name plus the
 * value's runtime type name, and extractors by slot name alone. Writing goes through
 * HasSlotCreator and then GetCustomSlot, which dispatches to a Get*Slot builder that ends in
 * CreateSlot. Reading goes through HasSlotExtractor and then GetObject, whose extractor returns
 * the first value, all values, or a string taken from a CV, GUID or CS. The query helpers build a
 * base query and append slot conditions to its where list.
 */
using System;
using System.Collections.Generic;
using MinoTia.DocumentManagement;
using MinoTia.HL7.ITS;
using MinoTia.Utilities;
using RLUS.DataTypes.Metadata;
using RLUS.DataTypes.Query;
using RLUS.DataTypes.Enums;
using CS = RLUS.DataTypes.Metadata.CS;

namespace DocumentManagement.ServiceAgent
{
	internal delegate Slot SlotCreatorDelegate(string name,object o);
	internal delegate object SlotExtractorDelegate(Slot slot);

	internal static class SlotFactory
	{
		/// <summary>
		/// Code system set on every CV that GetSlotCVFromString builds from a bare string, as
		/// registered for typeCode given as a string.
		/// </summary>
		private const string DEFAULT_TYPECODE_CODESYSTEM = "2.16.840.1.113883.6.1";

		/// <summary>
		/// Keyed "name;TypeName" by GetSlotCreatorName, so one slot name can map to different
		/// builders per value type: "typeCode;String" builds a CV from the code, while
		/// "typeCode;CV" stores the given CV as is.
		/// </summary>
		private static Dictionary<string, SlotCreatorDelegate> _slotCreators = new Dictionary<string,SlotCreatorDelegate>();
		/// <summary>
		/// Keyed by slot name only, so one extractor serves a name whatever type its stored values
		/// have.
		/// </summary>
		private static Dictionary<string, SlotExtractorDelegate> _slotExtractors = new Dictionary<string,SlotExtractorDelegate>();

		/// <summary>
		/// Returns the live table, not a copy, so entries added through it are seen by every later
		/// HasSlotCreator and GetCustomSlot call.
		/// </summary>
		public static Dictionary<string, SlotCreatorDelegate> SlotCreators
		{
			get { return SlotFactory._slotCreators; }
		}
		internal static Dictionary<string, SlotExtractorDelegate> SlotExtractors
		{
			get { return SlotFactory._slotExtractors; }
		}

		/// <summary>
		/// Runs once before first use of the class. Dictionary.Add throws on a repeated key, so
		/// each name/type pair and each extractor name can be registered only once; an exception
		/// here surfaces as a TypeInitializationException on any use of the class.
		/// </summary>
		static SlotFactory()
		{
			#region Slot Creator
			SlotCreatorDelegate slot                = new SlotCreatorDelegate(GetSlot);
			SlotCreatorDelegate slotList            = new SlotCreatorDelegate(GetSlotList);
			SlotCreatorDelegate typeCode            = new SlotCreatorDelegate(GetSlotCVFromString);
			SlotCreatorDelegate patient             = new SlotCreatorDelegate(GetSlotParticipantFromII);
			SlotCreatorDelegate slotGUID            = new SlotCreatorDelegate(GetSlotGUID);
			SlotCreatorDelegate slotCS              = new SlotCreatorDelegate(GetSlotCS);

            SlotFactory._slotCreators.Add(GetSlotCreatorName("creationTime", typeof(DateTime)), slot);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("firstVersionCreationTime", typeof(DateTime)), slot);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("title", typeof(string)), slot);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("description", typeof(string)), slot);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("actTemplateId", typeof(string)), slotGUID);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("classCode", typeof(string)), slotCS);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("typeCode", typeof(string)), typeCode);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("typeCode", typeof(CV)), slot);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("uri", typeof(string)), slot);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("mimeType", typeof(string)), slot);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("hash", typeof(string)), slot);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("size", typeof(int)), slot);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("versionNumber", typeof(int)), slot);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("statusCode", typeof(string)), slot);
			// Only Type.Name enters the key, so a value of any type named CS, whichever namespace
			// it is in, resolves to this entry.
			SlotFactory._slotCreators.Add(GetSlotCreatorName("languageCode", typeof(MinoTia.HL7.ITS.CS)), slot);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("uniqueId", typeof(II)), slot);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("repositoryUniqueId", typeof(II)), slot);
            // A single GUID is registered here; GetSlotList wraps a non-list value into a
            // one-element slot.
            SlotFactory._slotCreators.Add(GetSlotCreatorName("folders", typeof(GUID)), slotList);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("serviceTime", typeof(IVL_TS)), slot);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("serviceId", typeof(II)), slot);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("confidentialityCode", typeof(CV)), slot);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("practiceSettingCode", typeof(CV)), slot);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("healthCareFacilityTypeCode", typeof(CV)), slot);
            // The patient, author, authorInstitution, legalAuthenticator and
            // legalAuthenticatorInstitution II values are each wrapped in a Participant with that
            // II as its id.
            SlotFactory._slotCreators.Add(GetSlotCreatorName("patient", typeof(II)), patient);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("author", typeof(II)), patient);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("authorInstitution", typeof(II)), patient);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("legalAuthenticator", typeof(II)), patient);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("legalAuthenticatorInstitution", typeof(II)), patient);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("formatCode", typeof(CV)), slot);
            SlotFactory._slotCreators.Add(GetSlotCreatorName("sourcePatientId", typeof(string)), slot);
			// typeof(List<CV>).Name is "List`1", so the key is "sections;List`1" and matches a
			// List<T> of any element type passed for sections.
			SlotFactory._slotCreators.Add(GetSlotCreatorName("sections", typeof(List<CV>)), slotList);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("templateUse", typeof(CV)), slot);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("setId", typeof(string)), slotGUID);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("setId", typeof(GUID)), slot);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("modificationTime", typeof(DateTime)), slot);
			SlotFactory._slotCreators.Add(GetSlotCreatorName("parentFolderId", typeof(string)), slotGUID);

			#endregion 

			#region Slot Extractor

			// The extractor picks the read shape: GetObject gives the first value, GetList all
			// values, and the ExtractStringFrom* methods the string inside a CV, GUID or CS.
			SlotExtractorDelegate slotObject        = new SlotExtractorDelegate(GetObject);
			SlotExtractorDelegate list              = new SlotExtractorDelegate(GetList);
			SlotExtractorDelegate cv				= new SlotExtractorDelegate(ExtractStringFromCV);
			SlotExtractorDelegate guid				= new SlotExtractorDelegate(ExtractStringFromGUID);
			SlotExtractorDelegate cs				= new SlotExtractorDelegate(ExtractStringFromCS);
			

            SlotFactory._slotExtractors.Add("creationTime", slotObject);
            SlotFactory._slotExtractors.Add("firstVersionCreationTime", slotObject);
            SlotFactory._slotExtractors.Add("title", slotObject);
            SlotFactory._slotExtractors.Add("description", slotObject);
            SlotFactory._slotExtractors.Add("actTemplateId", guid);
            SlotFactory._slotExtractors.Add("classCode", cs);
            // typeCode reads back only the CV's code, so the code system set when writing is not
            // returned.
            SlotFactory._slotExtractors.Add("typeCode", cv);
			SlotFactory._slotExtractors.Add("uri", slotObject);
			SlotFactory._slotExtractors.Add("mimeType", slotObject);
			SlotFactory._slotExtractors.Add("hash", slotObject);
			SlotFactory._slotExtractors.Add("size", slotObject);
			SlotFactory._slotExtractors.Add("versionNumber", slotObject);
			SlotFactory._slotExtractors.Add("statusCode", slotObject);
			SlotFactory._slotExtractors.Add("uniqueId", slotObject);
			SlotFactory._slotExtractors.Add("repositoryUniqueId", slotObject);
			SlotFactory._slotExtractors.Add("folders", list);
			SlotFactory._slotExtractors.Add("serviceTime", slotObject);
			SlotFactory._slotExtractors.Add("serviceId", slotObject);
			SlotFactory._slotExtractors.Add("confidentialityCode", slotObject);
			SlotFactory._slotExtractors.Add("practiceSettingCode", slotObject);
			SlotFactory._slotExtractors.Add("healthCareFacilityTypeCode", slotObject);
			SlotFactory._slotExtractors.Add("author", slotObject);
			SlotFactory._slotExtractors.Add("authorInstitution", slotObject);
			SlotFactory._slotExtractors.Add("legalAuthenticator", slotObject);
			SlotFactory._slotExtractors.Add("legalAuthenticatorInstitution", slotObject);
			SlotFactory._slotExtractors.Add("formatCode", slotObject);
			SlotFactory._slotExtractors.Add("sourcePatientId", slotObject);
			SlotFactory._slotExtractors.Add("sections", list);
			SlotFactory._slotExtractors.Add("templateUse", slotObject);
			// hasChildren and parentAct have extractors but no creator, so they can be read but
			// not built through GetCustomSlot.
			SlotFactory._slotExtractors.Add("hasChildren", slotObject);
			SlotFactory._slotExtractors.Add("parentFolderId", guid);
			SlotFactory._slotExtractors.Add("setId", guid);
			SlotFactory._slotExtractors.Add("parentAct", slotObject);

			#endregion 
		}

        #region Query Related

        /// <summary>
        /// Limits results to 100 and starts an empty where list for the AddWhere* helpers. Each
        /// slot name becomes one select entry. With no names, params passes an empty array, so
        /// select.Items is set but empty; only an explicit null leaves it unset.
        /// </summary>
        internal static LocateResource GetBaseLocateResource(string itemType,params string[] slotNames)
        {
            LocateResource query = new LocateResource();

            query.QueryByParameter = new MetadataQuery();
            query.QueryByParameter.targetResourceDefinition = itemType;
            query.QueryByParameter.maxResults = 100;
            query.QueryByParameter.select = new SlotSelect();
            query.QueryByParameter.@where = new SlotQuery();
            query.QueryByParameter.@where.slot = new SlotQuerySlotList();

            if (slotNames != null)
            {
                List<object> select = new List<object>();
                foreach (string name in slotNames)
                {
                    SlotSelectSlot ssSlot = new SlotSelectSlot();
                    ssSlot.name = name;
                    select.Add(ssSlot);
                }

                query.QueryByParameter.select.Items = select;
            }

            return query;
        }

        /// <summary>
        /// Adds a single GUID-equality condition on internalId, so the query targets one item while
        /// selecting the given slots.
        /// </summary>
        internal static LocateResource GetLocateResourceByInternalId(string itemType, string id, params string[] slotNames)
        {
            LocateResource query = GetBaseLocateResource(itemType, slotNames);

            //prepare query
            SlotQuerySlot querySlot = new SlotQuerySlot();
            querySlot.name = "internalId";
            GUIDQuery idQuery = new GUIDQuery();
            idQuery.comparator = ComparatorCode.EQ;
            idQuery.Value = id;
            GUIDFilter guidFilter = new GUIDFilter();
            guidFilter.Value = new List<object>(new object[] { idQuery });

            querySlot.filters = new SlotQuerySlotFilters();
            querySlot.filters.Items = new List<Filter>();
            querySlot.filters.Items.Add(guidFilter);

            query.QueryByParameter.@where.slot.Add(querySlot);
            return query;
        }

        /// <summary>
        /// Appends rather than replaces: calling it with GE and then with LT adds two separate
        /// creationTime conditions to the where list.
        /// </summary>
        internal static void AddWhereCreationTime(LocateResource query, ComparatorCode comparator, DateTime value)
        {
            // prepare the query
            SlotQuerySlot slotQuerySlot = new SlotQuerySlot();
            slotQuerySlot.name = "creationTime";
            DateTimeQuery dateTimeQuery = new DateTimeQuery();
            dateTimeQuery.comparator = comparator;
            dateTimeQuery.Value = value;
            DateTimeFilter dateTimeFilter = new DateTimeFilter();
            dateTimeFilter.Value = new List<object>(new object[] { dateTimeQuery });

            slotQuerySlot.filters = new SlotQuerySlotFilters();
            slotQuerySlot.filters.Items = new List<Filter>(new Filter[] { dateTimeFilter });

            query.QueryByParameter.@where.slot.Add(slotQuerySlot);
        }

        /// <summary>
        /// Appends an equality condition requiring both root and extension of the II to match.
        /// </summary>
        internal static void AddWhereServiceId(LocateResource query, string serviceIdExtension, string serviceIdRoot)
        {
            SlotQuerySlot slotQuerySlot = new SlotQuerySlot();
            slotQuerySlot.name = "serviceId";

            IIQuery iiQuery = new IIQuery();
            iiQuery.comparator = ComparatorCode.EQ;
            iiQuery.extension = serviceIdExtension;
            iiQuery.root = serviceIdRoot;

            IIFilter iiFilter = new IIFilter();
            iiFilter.Value = new List<object>(new object[] { iiQuery });

            slotQuerySlot.filters = new SlotQuerySlotFilters();
            slotQuerySlot.filters.Items = new List<Filter>(new Filter[] { iiFilter });

            query.QueryByParameter.@where.slot.Add(slotQuerySlot);
        }
        
        #endregion

        /// <summary>
        /// Looks up by the value's runtime type, so a string passed for "typeCode" finds
        /// "typeCode;String". A null item yields false because there is no type to form the key.
        /// </summary>
        internal static bool HasSlotCreator(string name,object item)
        {
            if (item == null) return false;

            return SlotFactory._slotCreators.ContainsKey(GetSlotCreatorName(name, item.GetType()));
        }

        /// <summary>
        /// Call before GetObject, whose table indexer throws KeyNotFoundException for an
        /// unregistered name.
        /// </summary>
        internal static bool HasSlotExtractor(string name)
        {
            return SlotFactory._slotExtractors.ContainsKey(name);
        }

        /// <summary>
        /// Precondition: value is non-null, since GetType is called on it, and a creator exists for
        /// its name and type, as HasSlotCreator confirms. Otherwise the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        internal static Slot GetCustomSlot(string name, object value)
		{
			SlotCreatorDelegate slotCreator = SlotFactory._slotCreators[GetSlotCreatorName(name, value.GetType())];
			return slotCreator(name, value);
		}

		internal static object GetObject(string name, SlotList slotList)
		{
			return GetObject(name, slotList[name]);
		}

		/// <summary>
		/// A missing slot, or one with no values, gives null without consulting the extractor
		/// table. slotValues itself must be non-null. Otherwise the extractor registered for name
		/// decides the result.
		/// </summary>
		internal static object GetObject(string name, Slot slot)
		{
			if (slot == null || slot.slotValues.Item.Count == 0) return null;

			SlotExtractorDelegate slotExtractor = SlotFactory._slotExtractors[name];
			return slotExtractor(slot);
		}

		internal static string GetSlotCreatorName(string name, Type t)
		{
			return name + ";" + t.Name;
		}

		/// <summary>
		/// Only the first value is returned and any further values are ignored; GetObject has
		/// already rejected empty slots.
		/// </summary>
		internal static object GetObject(Slot slot)
		{
            return slot.slotValues.Item[0];			
		}
        
		#region Extractor Mechanism

		/// <summary>
		/// A first value that is not a CV becomes null through as and is passed to
		/// Guard.IsNullOrEmpty with "Not CV"; otherwise its code is returned.
		/// </summary>
		internal static object ExtractStringFromCV(Slot slot)
		{
			CV cv = slot.slotValues.Item[0] as CV;
			Guard.IsNullOrEmpty(cv, "Not CV");
			return cv.code;
		}

		internal static object ExtractStringFromGUID(Slot slot)
		{
			GUID guid = slot.slotValues.Item[0] as GUID;
			Guard.IsNullOrEmpty(guid, "Not GUID");
			return guid.Value;
		}

		/// <summary>
		/// CS here is the RLUS type named by the alias at the top of the file.
		/// </summary>
		internal static object ExtractStringFromCS(Slot slot)
		{
			CS cs = slot.slotValues.Item[0] as CS;
			Guard.IsNullOrEmpty(cs, "Not CS");
			return cs.Value;
		}

        /// <summary>
        /// Copies every value into a new list, so edits to the result do not touch the slot.
        /// </summary>
        internal static object GetList(Slot slot)
        {
            List<object> items = new List<object>();
            foreach (object item in slot.slotValues.Item) items.Add(item);
            return items;
        }

		#endregion 

		#region Creator Mechanism

		/// <summary>
		/// Wraps value in its own array so it becomes exactly one slot value, even when value is
		/// itself an array.
		/// </summary>
		internal static Slot GetSlot(string name, object value)
		{
			return SlotFactory.CreateSlot(name, new object[] {value});
		}

        /// <summary>
        /// An IList contributes each element, and any other value becomes a one-item list. For
        /// example, a List&lt;CV&gt; with two entries gives two slot values. An empty list leaves
        /// items empty before Guard.IsNullOrEmpty is called.
        /// </summary>
        internal static Slot GetSlotList(string name, object value)
        {
            List<object> items = new List<object>();
            foreach(object item in value as System.Collections.IList ?? new object[] { value }) items.Add(item);
            Guard.IsNullOrEmpty(items,"Value argument not list");
            return SlotFactory.CreateSlot(name, items);
        }

		/// <summary>
		/// Reference-type arrays such as string[] convert to object[] by array covariance, but an
		/// int[] becomes null through as.
		/// </summary>
		internal static Slot GetSlotArray(string name, object value)
		{
			object[] collection = value as object[];
            Guard.IsNullOrEmpty(collection, "Value argument not list");
			return SlotFactory.CreateSlot(name, collection);
		}

		/// <summary>
		/// The explicit cast throws InvalidCastException for a non-string value; a null string
		/// yields a CV with a null code.
		/// </summary>
		internal static Slot GetSlotCVFromString(string name, object value)
		{
			string typeValue = (string) value;
			CV cv = new CV();
			cv.code = typeValue;
			cv.codeSystem = DEFAULT_TYPECODE_CODESYSTEM;
			return SlotFactory.CreateSlot(name, new object[] {cv});
		}

		/// <summary>
		/// Both bounds are inclusive and formatted as 14 digits from year to second, a dot, then
		/// four fractional-second digits.
		/// </summary>
		internal static Slot GetSlot(string name, DateTime low, DateTime high)
		{
			IVL_TS value = new IVL_TS();
			value.items = new QTY[2];
			value.items[0] = new IVXB_TS();
			((IVXB_TS) value.items[0]).inclusive = true;
			((IVXB_TS) value.items[0]).value = low.ToString("yyyyMMddHHmmss.ffff");
			value.items[1] = new IVXB_TS();
			((IVXB_TS) value.items[1]).inclusive = true;
			((IVXB_TS) value.items[1]).value = high.ToString("yyyyMMddHHmmss.ffff");

			// ItemsElementName runs parallel to items and labels index 0 low and index 1 high, so
			// the two arrays must keep the same order.
			value.ItemsElementName = new ItemsChoiceType2[2] {ItemsChoiceType2.low, ItemsChoiceType2.high};
			return SlotFactory.CreateSlot(name, new object[] {value});
		}

		internal static Slot GetACTRELSlot(string name, string value, ActRelationshipCode code)
		{
			ActRelationship act = new ActRelationship();
			act.actId = value;
			act.code = code;
			return SlotFactory.CreateSlot(name, new object[] {act});
		}

		/// <summary>
		/// A missing or empty slot gives 0, which cannot be told apart from a stored 0. The
		/// unboxing cast throws unless the first value is a boxed int.
		/// </summary>
		internal static int ExtractSlotINT(Slot slot)
		{
			if (slot == null || slot.slotValues == null || slot.slotValues.Item.Count == 0)
				return 0;

			return (int) slot.slotValues.Item[0];
		}

		/// <summary>
		/// A missing or empty slot gives null; a first value that is not a string makes the cast
		/// throw.
		/// </summary>
		internal static string ExtractSlotString(Slot slot)
		{
			if (slot == null || slot.slotValues == null || slot.slotValues.Item.Count == 0)
				return null;

			return (string) slot.slotValues.Item[0];
		}

		/// <summary>
		/// Unlike the other readers, this one also checks Item for null and checks the first
		/// value's type, so any unexpected shape yields null instead of an exception.
		/// </summary>
		internal static string ExtractSlotStringFromCS(Slot slot)
		{
			if (slot == null || slot.slotValues == null ||
				slot.slotValues.Item == null || slot.slotValues.Item.Count == 0 ||
				!(slot.slotValues.Item[0] is CS))
				return null;

			return ((CS) slot.slotValues.Item[0]).Value;
		}

		internal static Slot GetCVSlot(string name, string codeSystem, string code)
		{
			CV cv = new CV();
			cv.codeSystem = codeSystem;
			cv.code = code;
			return SlotFactory.CreateSlot(name,new object[]{ cv});
		}

		/// <summary>
		/// A non-II value becomes null through as before the guard.
		/// </summary>
		internal static Slot GetSlotParticipantFromII(string name, object obj)
		{
            II ii = obj as II;
            Guard.IsNullOrEmpty(ii, "Value not II.");

			Participant value = new Participant();
            value.id = ii;
            return SlotFactory.CreateSlot(name, new object[] { value });
		}

        /// <summary>
        /// iid binds to the params overload of CreateSlot and becomes a one-element array.
        /// </summary>
        internal static Slot GetIISlot(string name, string root, string extension)
        {
            II iid = new II();
            iid.root = root;
            iid.extension = extension;

            return SlotFactory.CreateSlot(name, iid);

        }

		/// <summary>
		/// A non-string value reaches GUID.NewGUID as null through the as conversion.
		/// </summary>
		internal static Slot GetSlotGUID(string name,object guidValue)
		{
            GUID guid = GUID.NewGUID(guidValue as string);
			return SlotFactory.CreateSlot(name, new object[] {guid});
		}

		internal static Slot GetSlotCS(string name,object value)
		{
            Guard.IsNotType(value, typeof(string));
			return SlotFactory.CreateSlot(name, new object[] { CS.NewCS(value as string)});
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Both overloads copy the items into a new List, so later edits to the caller's array or
		/// list leave the slot unchanged. A List&lt;object&gt; argument binds to the other
		/// overload, and an object[] is used directly as the params array.
		/// </summary>
		private static Slot CreateSlot(string name,params object[] items)
		{
			Slot slot = new Slot();
			slot.name = name;
			slot.slotValues = new SlotValueType();
			slot.slotValues.Item = new List<object>(items);
			return slot;
		}

        private static Slot CreateSlot(string name, List<object> items)
        {
            Slot slot = new Slot();
            slot.name = name;
            slot.slotValues = new SlotValueType();
            slot.slotValues.Item = new List<object>(items);
            return slot;
        }
		#endregion
	}

	internal class SlotNames : PropertyNames
	{
	}
}
