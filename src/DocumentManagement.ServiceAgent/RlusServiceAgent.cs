/*
 * Maps a folder-and-file document model onto registry entries of a remote RLUS service and keeps a
 * local item tree in step with it. Items are turned into Resource objects whose metadata carries
 * named slots (recordTarget, parentFolderId, folders, custom properties); query objects are built
 * the same way and sent through two static proxies that every instance shares. Entries that come
 * back are turned into File, Template or Folder objects by CreateFile and CreateFolder, and
 * callers link them into the tree. A folder points at one parent through parentFolderId, while a
 * file lists every folder holding it in its folders slot. Copying, moving or deleting a file
 * therefore edits that list rather than the stored data. Templates and organization-owned folders
 * also get security ownership after they are created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text;
using MinoTia.DocumentManagement;
using MinoTia.DocumentManagement.Metadata;
using MinoTia.DocumentManagement.ServiceAgent.Exceptions;
using MinoTia.DocumentManagement.ServiceAgent.Properties;
using MinoTia.DocumentManagement.ServiceAgent.Utilities;
using MinoTia.DocumentManagement.Utilities;
using MinoTia.HL7.ITS;
using MinoTia.Security.ResourceSecurityProperties;
using MinoTia.Utilities;
using RLUS.DataTypes.Fault;
using RLUS.DataTypes.Metadata;
using RLUS.DataTypes.Query;
using RLUS.Proxy;

namespace DocumentManagement.ServiceAgent
{
    /// <summary>
    /// Instances hold only the record-target lookup table; the service proxies are static, so every
    /// instance talks through the same proxy objects.
    /// </summary>
    public class RlusServiceAgent : IFileSystemServiceAgent
    {
        /// <summary>
        /// Filled by the constructor with one delegate each for Patient, Organization and User;
        /// GetRecordTarget looks up this table for any owner type other than Organization.
        /// </summary>
        Dictionary<RecordTargetType, GetRecordTargetDelegate> _getRecordTargetDelegates = new Dictionary<RecordTargetType, GetRecordTargetDelegate>();

        /// <summary>
        /// Created on first use by the Proxy property; the setter lets callers swap the runtime
        /// proxy for all instances at once.
        /// </summary>
        private static RlusRuntimeProxyWrapper _proxy;
        /// <summary>
        /// Created on first use by AdministrativeProxy, which has no setter; this proxy handles raw
        /// registry entry updates and deletes.
        /// </summary>
        private static RlusAdministrativeProxyWrapper _adminProxy;
        public static RlusRuntimeProxyWrapper Proxy { get { if (_proxy == null) _proxy = new RlusRuntimeProxyWrapper(); return _proxy; } set { _proxy = value; } }
        private static RlusAdministrativeProxyWrapper AdministrativeProxy { get { if (_adminProxy == null) _adminProxy = new RlusAdministrativeProxyWrapper(); return _adminProxy; } }

        /// <summary>
        /// Must run before any record-target lookup, because GetRecordTarget throws for an owner
        /// type that has no registered delegate.
        /// </summary>
        public RlusServiceAgent()
        {
            _getRecordTargetDelegates.Add(RecordTargetType.Patient, GetRecordTargetPatient);
            _getRecordTargetDelegates.Add(RecordTargetType.Organization, GetRecordTargetOrganization);
            _getRecordTargetDelegates.Add(RecordTargetType.User, GetRecordTargetUser);
        }

        #region public methods

        #region interface methods

        /// <summary>
        /// Validates, stamps the item, builds a Resource and creates it remotely, then links the
        /// item into the local tree and finally sets security ownership. The item's Id is replaced
        /// by whatever id the service returns.
        /// </summary>
        public void Insert(DMContext context, IItem item, IFolder folder)
        {

            MinoTia.DocumentManagement.ServiceAgent.Utilities.Validate.Insert(context, item, folder);

            item.CreationTime = DateTime.Now;
            // Only plain files carry encounter data, and only the first encounter id is stored as
            // serviceId. Templates, folders and contexts without an encounter id are left alone.
            if (item is IFile && !(item is ITemplate) && context.Encounter != null && context.Encounter.id != null && context.Encounter.id.Count > 0)
            {
                item.Properties["serviceId"] = context.Encounter.id[0];
                item.Properties["serviceTime"] = context.Encounter.effectiveTime;
            }

            if (item is ITemplate)
            {
                // A template must have a string setId, because the ownership call below casts it
                // to string. A missing, null or non-string value is replaced by the string form of
                // a fresh GUID.
                if (!item.Properties.ContainsKey("setId"))
                {
                    item.Properties.Add("setId", GUID.NewGUID(Guid.NewGuid()).Value);
                }
                else if (item.Properties["setId"] == null || !(item.Properties["setId"] is string))
                {
                    item.Properties["setId"] = GUID.NewGUID(Guid.NewGuid()).Value;
                }
            }

            // GetInsertResource takes the recordTarget from the parent folder's OwnerType, so the
            // new item belongs to the same owner as its folder.
            Resource resource = GetInsertResource(context, item, folder);
            item.Id = Proxy.CreateResource(resource);
            item.Parent = folder;
            // A null Items list means the folder's children were never loaded; it stays null so
            // the next Refresh loads everything, including this item.
            if (folder.Items != null)
            {
                folder.Items.Add(item);
            }
            // New folders take their owner type from the parent, and the parent is flagged as
            // having children.
            if (item is IFolder)
            {
                ((IFolder) item).OwnerType = folder.OwnerType;
                folder.HasChildren = true;
            }

            // Ownership is set only after the resource exists. Any exception here is traced and
            // swallowed, so the created resource stays and the caller sees success.
            try
            {
                if (item.ItemType == "TEMPLATE" || (item is IFolder && ((item as IFolder).OwnerType == RecordTargetType.Organization)))
                {
                    if (item is IFolder)
                    {
                        SecurityProperties sp = new SecurityProperties();
                        // Folder ownership is keyed by the folder's id.
                        sp.SetOwner("RLUS-FolderTemplate", context.EisDomainID, item.Id, context.UserID.extension);
                    }
                    else if (item.ItemType == "TEMPLATE")
                    {
                        SecurityProperties sp = new SecurityProperties();
                        // Template ownership is keyed by the setId string, not by the item id,
                        // which Update replaces with each new version.
                        sp.SetOwner("RLUS-Template", context.EisDomainID, (string)item.Properties["setId"], context.UserID.extension);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Sends a fully rebuilt Resource carrying the current author, domain, item type and
        /// property slots, and returns the item built from the service's answer. For a file the
        /// service gets the old id as a parentAct link plus the full binary. For a folder the same
        /// internalId is sent back.
        /// </summary>
        public IItem Update(DMContext context, IItem item)
        {
            MinoTia.DocumentManagement.ServiceAgent.Utilities.Validate.Update(context, item);

            Resource resource = new Resource();
            resource.ResourceMetadata = new RegistryEntry();
            resource.ResourceMetadata.creator = GetAuthor(context);
            resource.ResourceMetadata.domainId = GetDomainId(context);
            resource.ResourceMetadata.slots = new RegistryEntrySlots();
            resource.ResourceMetadata.slots.slot = new SlotList();
            resource.ResourceMetadata.registryEntryDefinitionId = item.ItemType;

            if (item is IFile)
            {
                // The current id goes into a parentAct relationship slot, so the stored entry is
                // linked to the entry it came from.
                resource.ResourceMetadata.slots.slot.Add(SlotFactory.GetACTRELSlot("parentAct", item.Id, RLUS.DataTypes.Enums.ActRelationshipCode.ParentAct));
                // Data is loaded on demand so the update never sends an unloaded file without its
                // content.
                if (((IFile)item).Data == null)
                    GetFileData((IFile)item);
                resource.ResourceBinary = ((IFile)item).Data;
                item.CreationTime = DateTime.Now;
            }

            if (item is IFolder)
            {
                // Folders keep their internalId, so the existing folder entry is addressed rather
                // than a new one.
                resource.ResourceMetadata.internalId = item.Id;
                ((IFolder)item).ModificationTime = DateTime.Now;
            }

            // Only properties for which SlotFactory has a creator become slots; the rest are
            // silently left out of the update.
            foreach (KeyValuePair<string, object> entry in item.Properties)
            {
                if (SlotFactory.HasSlotCreator(entry.Key, entry.Value))
                {
                    resource.ResourceMetadata.slots.slot.Add(SlotFactory.GetCustomSlot(entry.Key, entry.Value));
                }
            }

            // The service's returned id is looked up again. When the lookup finds nothing the
            // passed item is returned, and the parent is copied over because CreateFile never sets
            // Parent.
            IItem resultItem = GetFile(Proxy.UpdateResource(resource));
            if (resultItem == null)
                resultItem = item;
            if (resultItem.Parent == null)
                resultItem.Parent = item.Parent;

            try
            {
                // Permissions follow the item to its new identity. For folders they are copied
                // from the old id to the result's id.
                if (resultItem.ItemType == "TEMPLATE" || (resultItem is IFolder && ((resultItem as IFolder).OwnerType == RecordTargetType.Organization)))
                {
                    if (resultItem is IFolder)
                    {
                        SecurityProperties sp = new SecurityProperties();
                        sp.CopyPermissions("RLUS-FolderTemplate", context.EisDomainID, item.Id, "RLUS-FolderTemplate", context.EisDomainID, resultItem.Id);
                    }
                    else if (item.Properties["setId"] == null || !(item.Properties["setId"] is string) ||
                        resultItem.Properties["setId"] == null || !(resultItem.Properties["setId"] is string) ||
                        (string)resultItem.Properties["setId"] != (string)item.Properties["setId"])
                    {
                        // Together with the test above, permissions are copied only when neither
                        // an equal string setId nor an equal GUID setId links old and new.
                        // Example: both setIds equal the string "s1" means the outer test fails
                        // and nothing is copied.
                        if (item.Properties["setId"] == null || !(item.Properties["setId"] is GUID) ||
                            resultItem.Properties["setId"] == null || !(resultItem.Properties["setId"] is GUID) ||
                            ((GUID)resultItem.Properties["setId"]).Value != ((GUID)item.Properties["setId"]).Value)
                        {

                            SecurityProperties sp = new SecurityProperties();

                            // A GUID setId is keyed by its Value; any other value is keyed by its
                            // ToString text.
                            sp.CopyPermissions("RLUS-Template", context.EisDomainID,
                                item.Properties["setId"] is GUID ? ((GUID)item.Properties["setId"]).Value : item.Properties["setId"].ToString(),
                                "RLUS-Template", context.EisDomainID,
                                resultItem.Properties["setId"] is GUID ? ((GUID)resultItem.Properties["setId"]).Value : resultItem.Properties["setId"].ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return resultItem;
        }

        /// <summary>
        /// The default callback answers No to every name clash, so clashing items are skipped and
        /// nothing is overwritten.
        /// </summary>
        public void Copy(DMContext context, IItem item, IFolder folder)
        {
            OverWriteDelegate overWriteMethod = delegate(IItem source, IItem dest) { return OverWriteOption.No; };
            Copy(context, item, folder, overWriteMethod);
        }

        /// <summary>
        /// Name clashes are found only in the destination's loaded Items, so an unloaded
        /// destination is refreshed first; without this an existing child of the same name would go
        /// unnoticed.
        /// </summary>
        public void Copy(DMContext context, IItem item, IFolder folder, OverWriteDelegate overwrite)
        {
            if (folder != null && folder.Items == null)
                Refresh(context, folder);

            MinoTia.DocumentManagement.ServiceAgent.Utilities.Validate.Copy(context, item, folder);

            // Items that are neither files nor folders pass validation but are not copied.
            if (item is IFile)
            {
                CopyFile(context, item as IFile, folder, overwrite);
            }
            else if (item is IFolder)
            {
                CopyFolder(context, item as IFolder, folder, overwrite);
            }
        }

        public void Move(DMContext context, IItem item, IFolder destination)
        {
            OverWriteDelegate overWriteMethod = delegate(IItem source, IItem dest) { return OverWriteOption.No; };
            Move(context, item, destination, overWriteMethod);
        }

        /// <summary>
        /// Moves either a folder (by rewriting its parentFolderId) or a file (by swapping the
        /// origin folder for the destination in its folders list), writes the entry back through
        /// the administrative proxy, then moves the item in the local tree.
        /// </summary>
        public void Move(DMContext context, IItem item, IFolder destination, OverWriteDelegate overWriteMethod)
        {
            MinoTia.DocumentManagement.ServiceAgent.Utilities.Validate.Move(context, item, destination);
            IFolder origin = item.Parent;
            RegistryEntry registryEntry;
            // Case-insensitive match on name among destination's loaded Items; null when the
            // destination has not been loaded.
            IItem destinationItem = GetChild(context, item.Name, destination);
            if (item is IFolder)
            {

                // A folder whose name already exists in the destination is merged by copying into
                // it. The source is deleted only if the user agreed to overwrite, and the local
                // tree is not rearranged here.
                if (destinationItem != null)
                {
                    OverWriteOption option = CopyFolder(context, item as IFolder, destination, overWriteMethod);
                    if (option == OverWriteOption.Yes || option == OverWriteOption.YesToAll)
                        Delete(item);
                    return;
                }
                // The entry is fetched by its internal id; the code takes the first result and
                // expects one to exist.
                LocateResource query = SlotFactory.GetLocateResourceByInternalId(item.ItemType, item.Id, "parentFolderId");
                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                registryEntry = entries[0];

                // The slot list written back holds only the new parentFolderId pointing at the
                // destination.
                registryEntry.slots.slot.Clear();
                registryEntry.slots.slot.Add(SlotFactory.GetSlotGUID("parentFolderId", destination.Id));
            }
            else //Is file
            {

                if (destinationItem != null)
                {
                    // On a file name clash the callback decides: No or NoToAll leaves everything
                    // unchanged; any other answer deletes the existing destination item before the
                    // move.
                    OverWriteOption option = overWriteMethod(item, destinationItem);
                    if (option == OverWriteOption.No || option == OverWriteOption.NoToAll)
                        return;
                    Delete(destinationItem);
                }
                LocateResource query = SlotFactory.GetLocateResourceByInternalId(item.ItemType, item.Id, "folders");
                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                registryEntry = entries[0];

                // Index of the origin folder inside the folders list, or -1 when the origin is not
                // listed. Example: folders [A, B], origin A, destination C gives index 0, so the
                // list becomes [B, C].
                Int32 index = -1;
                //if slot doesn't exists add it
                if (registryEntry.slots.slot["folders"] != null)
                {
                    // If the destination is already listed, the method returns at once, leaving
                    // both the remote entry and the local tree unchanged.
                    foreach (Object o in registryEntry.slots.slot["folders"].slotValues.Item)
                    {
                        if (destination.Id == ((GUID)o).Value)
                            return; //already a parent
                        if (origin.Id == ((GUID)o).Value)
                            index = registryEntry.slots.slot["folders"].slotValues.Item.IndexOf(o);
                    }
                }
                else
                {
                    // A file with no folders slot gets an empty one, so the destination id can be
                    // added below.
                    Slot slot = new Slot();
                    slot.name = "folders";
                    slot.slotValues = new SlotValueType();
                    slot.slotValues.Item = new List<Object>();

                    registryEntry.slots.slot.Add(slot);
                }

                // The origin reference is removed before the destination is added, so a file
                // listed in several folders leaves only the origin and keeps its other folders.
                if (index != -1)
                    registryEntry.slots.slot["folders"].slotValues.Item.RemoveAt(index);

                GUID guid = new GUID();
                guid.Value = destination.Id;
                registryEntry.slots.slot["folders"].slotValues.Item.Add(guid);
            }

            // The id returned by the update replaces the item's id before the local tree is
            // changed.
            item.Id = AdministrativeProxy.UpdateRLUSEntry(registryEntry);
            // The local tree is brought in step with the service: the item leaves the origin's
            // children, and the destination's child list is created if needed.
            if (origin != null && origin.Items.Contains(item))
                origin.Items.Remove(item);

            if (destination.Items == null)
                destination.Items = new List<IItem>();
            destination.Items.Add(item);
            item.Parent = destination;
        }

        /// <summary>
        /// For a file with a parent, removes only that parent from the file's folders list and
        /// keeps the stored resource. In every other case the resource itself is deleted through
        /// the runtime proxy.
        /// </summary>
        public void Delete(IItem item)
        {
            MinoTia.DocumentManagement.ServiceAgent.Utilities.Validate.Delete(item);

            IFolder folder = item.Parent;
            if (item is IFile && folder != null)
            {
                #region handle multiple folders
                // The file's entry is fetched by internal id so its folders list can be edited.
                RegistryEntry registryEntry;
                LocateResource query = SlotFactory.GetLocateResourceByInternalId(item.ItemType, item.Id, "folders");
                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                registryEntry = entries[0];
                Int32 index = -1;
                // The loop keeps the position of the last entry equal to the parent's id.
                foreach (Object o in registryEntry.slots.slot["folders"].slotValues.Item)
                {
                    if (folder.Id == ((GUID)o).Value)
                        index = registryEntry.slots.slot["folders"].slotValues.Item.IndexOf(o);
                }
                // When the parent is listed, the shortened list is written back and the item
                // leaves the parent's children. A file whose list becomes empty is what the
                // excludeDeleted GetFiles overload treats as deleted.
                if (index != -1)
                {
                    registryEntry.slots.slot["folders"].slotValues.Item.RemoveAt(index);
                    AdministrativeProxy.UpdateRLUSEntry(registryEntry);
                    folder.Items.Remove(item);
                    return;
                }
                #endregion
            }
            // Reached for folders, parentless files, and files whose parent is not in their
            // folders list.
            Proxy.DeleteResource(item.Id);
        }

        public void GetFileData(IFile file)
        {
            // For IQPACS files ConvertUtil.GetBytes builds the data from the Uri; every other
            // file, and every Template, is fetched from the service by id.
            MinoTia.DocumentManagement.ServiceAgent.Utilities.Validate.GetFileData(file);
            //If this is an IQPACS file, don't attempt to retrieve a resource.  This data is in the file path..
            if (!(file is Template) && file.DocumentType == "IQPACS")
            {
                file.Data = ConvertUtil.GetBytes(file.Uri);
            }
            else
            {
                file.Data = Proxy.RetrieveResource(file.Id);
            }
        }
        #region folder commands
        /// <summary>
        /// Runs one child-folder query per record target and merges the results, so a patient with
        /// several record targets yields folders from all of them. Each query is capped at 100
        /// results by GetLocateResource.
        /// </summary>
        public List<IFolder> GetFolders(DMContext context, IFolder folder)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            MinoTia.DocumentManagement.ServiceAgent.Utilities.Validate.GetFolders(context, folder);

            List<IFolder> folders = new List<IFolder>();
            foreach (II recordTargetId in GetRecordTargets(context, folder.OwnerType))
            {
                LocateResource query = GetLocateResource("FOLDER", recordTargetId);
                query.QueryByParameter.select.Items = GetFolderSelectSlots();
                String folderId = folder == null ? "" : folder.Id;
                // Folders are matched on a parentFolderId equal to the given folder's id.
                query.QueryByParameter.where.slot.Add(GetParentFolderQuerySlot(folderId, false));

                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                foreach (RegistryEntry entry in entries)
                {
                    // CreateFolder sets neither parent nor owner type; both are taken from the
                    // folder being listed.
                    IFolder result = CreateFolder(entry);
                    result.Parent = folder;
                    result.OwnerType = folder.OwnerType;
                    folders.Add(result);
                }
            }
            sw.Stop();
            TraceUtil.WriteLine(String.Format("RlusServiceAgent.GetFolders(context, folder): {0:#,###} ms", sw.ElapsedMilliseconds));
            return folders;
        }

        /// <summary>
        /// Recreates the folder structure under userRoot beneath rootFolder, depth first, carrying
        /// names only. Each copy takes rootFolder's owner type, so its recordTarget belongs to the
        /// new owner.
        /// </summary>
        private void CopySubfolders(DMContext context, IFolder userRoot, IFolder rootFolder)
        {
            foreach (IFolder folder in GetFolders(context, userRoot))
            {
                IFolder copy = new Folder();
                copy.OwnerType = rootFolder.OwnerType;
                copy.Name = folder.Name;
                Resource resource = GetInsertResource(context, copy, rootFolder);
                // The copy needs its service id before recursing, because the next level uses it
                // as the parentFolderId.
                copy.Id = Proxy.CreateResource(resource);
                CopySubfolders(context, folder, copy);
            }
        }
        #endregion
        #region file commands
        /// <summary>
        /// Asks the service for the newest version of the file's ACT entry and returns the passed
        /// file unchanged when there is none.
        /// </summary>
        public IFile GetLatestVersion(IFile file)
        {
            Guard.IsNullOrEmpty(file, "File is null");
            Stopwatch sw = new Stopwatch();
            sw.Start();

            RegistryEntry entry = Proxy.GetLatestVersion(file.Id, RLUS.DataTypes.Enums.ResourceTypeCodes.ACT.ToString());

            if (entry == null)
                return file;

            IFile result = CreateFile(entry);
            // CreateFile never sets Parent, so the newest version takes the parent of the file it
            // was asked about.
            if (result.Parent == null)  
            {
                result.Parent = file.Parent;
            }
            sw.Stop();
            TraceUtil.WriteLine(String.Format("RlusServiceAgent.GetLatestVersion(file): {0:#,###} ms", sw.ElapsedMilliseconds));
            return result;
        }
        /// <summary>
        /// Looks up one ACT entry whose internalId equals id and returns null when there is none.
        /// NewQuery with a null name list selects all slots.
        /// </summary>
        public IFile GetFile(String id)
        {
            LocateResource query = NewQuery(RLUS.DataTypes.Enums.ResourceTypeCodes.ACT.ToString(), 1, null);

            SlotQuerySlot slot = new SlotQuerySlot();
            slot.name = "internalId";

            GUIDQuery guidQuery = new GUIDQuery();
            guidQuery.comparator = RLUS.DataTypes.Enums.ComparatorCode.EQ;
            guidQuery.Value = id;

            GUIDFilter guidFilter = new GUIDFilter();
            guidFilter.Value = new List<object>(new object[] { guidQuery });

            slot.filters = new SlotQuerySlotFilters();
            slot.filters.Items = new List<Filter>();
            slot.filters.Items.Add(guidFilter);

            query.QueryByParameter.where.slot.Add(slot);

            RegistryEntryList entries = Proxy.LocateResourceByParam(query);
            if (entries.Count > 0)
                return CreateFile(entries[0]);
            return null;
        }

        /// <summary>
        /// Collects up to 100 entries sharing the setId and returns the one with the highest
        /// versionNumber. Example: versions 1, 3, 2 in that order give maxVersion 1, then 3; the
        /// third entry is not higher, so version 3 wins.
        /// </summary>
        public IFile GetFileBySetId(String setId)
        {

            LocateResource query = NewQuery(RLUS.DataTypes.Enums.ResourceTypeCodes.ACT.ToString(), 100, null);

            SlotQuerySlot slot = new SlotQuerySlot();
            slot.name = "setId";

            GUIDQuery guidQuery = new GUIDQuery();
            guidQuery.comparator = RLUS.DataTypes.Enums.ComparatorCode.EQ;
            guidQuery.Value = setId;

            GUIDFilter guidFilter = new GUIDFilter();
            guidFilter.Value = new List<object>(new object[] { guidQuery });

            slot.filters = new SlotQuerySlotFilters();
            slot.filters.Items = new List<Filter>();
            slot.filters.Items.Add(guidFilter);

            query.QueryByParameter.where.slot.Add(slot);

            RegistryEntryList entries = Proxy.LocateResourceByParam(query);
            Int32 maxVersion = 0;
            RegistryEntry latest = null;
            foreach (RegistryEntry entry in entries)
            {
                // Entries without a versionNumber, or with one not above the current maximum, are
                // used only while nothing has been chosen. Example: an unversioned first entry is
                // chosen, then replaced by a later entry with version 2.
                if (entry.slots.slot["versionNumber"] != null)
                {
                    if (SlotFactory.ExtractSlotINT(entry.slots.slot["versionNumber"]) > maxVersion)
                    {
                        maxVersion = SlotFactory.ExtractSlotINT(entry.slots.slot["versionNumber"]);
                        latest = entry;
                        continue;
                    }
                }
                if (latest == null)
                    latest = entry;
            }
            return latest == null ? null : CreateFile(latest);
        }

        /// <summary>
        /// Returns files of the given type whose folders list contains the folder's id, with one
        /// query per record target of the folder's owner type, each capped at 100 results.
        /// </summary>
        public List<IFile> GetFiles(DMContext context, IFolder folder, String itemType)
        {

            Stopwatch sw = new Stopwatch();
            sw.Start();
            Guard.IsNullOrEmpty(context, "Context is null");
            Guard.IsNullOrEmpty(folder, "Folder is null");
            Guard.IsNullOrEmpty(itemType, "ItemType is null");

            List<IFile> files = new List<IFile>();
            foreach (II recordTargetId in GetRecordTargets(context, folder.OwnerType))
            {
                LocateResource query = GetLocateResource(itemType, recordTargetId);
                query.QueryByParameter.select.Items = GetFileSelectSlots();
                query.QueryByParameter.where.slot.Add(GetParentFolderQuerySlot(folder.Id, true));

                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                foreach (RegistryEntry entry in entries)
                {
                    files.Add(CreateFile(entry));
                }
            }
            sw.Stop();
            TraceUtil.WriteLine(String.Format("RlusServiceAgent.GetFiles(context, folder, itemType): {0:#,###} ms", sw.ElapsedMilliseconds));
            return files;
        }

        /// <summary>
        /// Same as the public overload but also filters on the service id through
        /// SlotFactory.AddWhereServiceId; the service-id Refresh uses it through GetItems.
        /// </summary>
        List<IFile> GetFiles(DMContext context, IFolder folder, String itemType, String serviceIdExtension, String serviceIdRoot)
        {

            Stopwatch sw = new Stopwatch();
            sw.Start();
            Guard.IsNullOrEmpty(context, "Context is null");
            Guard.IsNullOrEmpty(folder, "Folder is null");
            Guard.IsNullOrEmpty(itemType, "ItemType is null");

            List<IFile> files = new List<IFile>();
            foreach (II recordTargetId in GetRecordTargets(context, folder.OwnerType))
            {
                LocateResource query = GetLocateResource(itemType, recordTargetId);
                SlotFactory.AddWhereServiceId(query, serviceIdExtension, serviceIdRoot);
                query.QueryByParameter.select.Items = GetFileSelectSlots();
                query.QueryByParameter.where.slot.Add(GetParentFolderQuerySlot(folder.Id, true));

                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                foreach (RegistryEntry entry in entries)
                {
                    files.Add(CreateFile(entry));
                }
            }
            sw.Stop();
            TraceUtil.WriteLine(String.Format("RlusServiceAgent.GetFiles(context, folder, itemType): {0:#,###} ms", sw.ElapsedMilliseconds));
            return files;
        }

        /// <summary>
        /// Like the folder-based overload, but the owner type is given directly. A null parent puts
        /// a NullQuery on the folders slot in place of an id match.
        /// </summary>
        public List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, String itemType, IFolder parent)
        {
            Guard.IsNullOrEmpty(context, "Context is null");

            List<IFile> result = new List<IFile>();
            foreach (II recordTargetId in GetRecordTargets(context, recordTargetType))
            {
                LocateResource query = GetLocateResource(itemType, recordTargetId);
                query.QueryByParameter.select.Items = GetFileSelectSlots();
                query.QueryByParameter.where.slot.Add(GetParentFolderQuerySlot(parent == null ? null : parent.Id, true));

                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                foreach (RegistryEntry entry in entries)
                {
                    result.Add(CreateFile(entry));
                }
            }
            return result;
        }

        /// <summary>
        /// No folder filter is sent, so every entry of the type is fetched; only entries that carry
        /// a folders slot, even an empty one, are kept.
        /// </summary>
        public List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, String itemType)
        {
            List<IFile> result = new List<IFile>();
            foreach (II recordTargetId in GetRecordTargets(context, recordTargetType))
            {
                LocateResource query = GetLocateResource(itemType, recordTargetId);
                query.QueryByParameter.select.Items = GetFileSelectSlots();
                Stopwatch sw = new Stopwatch();
                sw.Start();
                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                sw.Stop();
                TraceUtil.WriteLine(String.Format("RlusServiceAgent.GetFiles(cda): {0:#,###} ms", sw.ElapsedMilliseconds));
                foreach (RegistryEntry entry in entries)
                {
                    if (entry.slots.slot["folders"] != null)
                    {
                        result.Add(CreateFile(entry));
                    }
                }
            }
            return result;
        }

        public List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, String itemType, DateTime beginDate)
        {
            List<IFile> result = new List<IFile>();
            foreach (II recordTargetId in GetRecordTargets(context, recordTargetType))
            {
                LocateResource query = GetLocateResource(itemType, recordTargetId);
                // Keeps entries whose creationTime compares less than beginDate, then applies the
                // same folders-slot check as the overload above.
                SlotFactory.AddWhereCreationTime(query, RLUS.DataTypes.Enums.ComparatorCode.LT, beginDate);
                query.QueryByParameter.select.Items = GetFileSelectSlots();

                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                foreach (RegistryEntry entry in entries)
                {
                    if (entry.slots.slot["folders"] != null)
                    {
                        result.Add(CreateFile(entry));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// With excludeDeleted set, only files that still list at least one folder are returned;
        /// Delete removes folder references, so a file whose list is empty or missing counts as
        /// deleted.
        /// </summary>
        public List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, Boolean excludeDeleted)
        {
            List<IFile> result = new List<IFile>();
            foreach (II recordTargetId in GetRecordTargets(context, recordTargetType))
            {
                LocateResource query = GetLocateResource(RLUS.DataTypes.Enums.ResourceTypeCodes.ACT.ToString(), recordTargetId);
                query.QueryByParameter.select.Items = GetFileSelectSlots();

                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                foreach (RegistryEntry entry in entries)
                {
                    if (!excludeDeleted || (entry.slots.slot["folders"] != null
                        && entry.slots.slot["folders"].slotValues != null
                        && entry.slots.slot["folders"].slotValues.Item != null
                        && entry.slots.slot["folders"].slotValues.Item.Count != 0))
                    {
                        result.Add(CreateFile(entry));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Every ACT entry of each record target is returned, with no folder or deletion filter, up
        /// to 100 per target.
        /// </summary>
        public List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType)
        {
            List<IFile> result = new List<IFile>();
            foreach (II recordTargetId in GetRecordTargets(context, recordTargetType))
            {
                LocateResource query = GetLocateResource(RLUS.DataTypes.Enums.ResourceTypeCodes.ACT.ToString(), recordTargetId);
                query.QueryByParameter.select.Items = GetFileSelectSlots();

                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                foreach (RegistryEntry entry in entries)
                {
                    result.Add(CreateFile(entry));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns one file per stored version of the given file's id, or null when no file is
        /// passed.
        /// </summary>
        public List<IFile> GetHistory(IFile file)
        {
            if (file == null)
                return null;
            Stopwatch sw = new Stopwatch();
            sw.Start();

            RegistryEntryList entries = Proxy.GetResourceVersions(file.Id);
            sw.Stop();
            TraceUtil.WriteLine(String.Format("RlusServiceAgent.GetHistory(file): {0:#,###} ms", sw.ElapsedMilliseconds));
            List<IFile> results = new List<IFile>();
            foreach (RegistryEntry result in entries)
            {
                results.Add(CreateFile(result));
            }

            return results;
        }
        #endregion
        #region generic commands
        /// <summary>
        /// Loads a folder's children on first call; on later calls it merges by Id so existing
        /// child objects stay in place. Example: current [a, b] and fetched [b, c] give added [c]
        /// and deleted [a], leaving [b, c].
        /// </summary>
        public void Refresh(DMContext context, IFolder folder)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            List<IItem> items = GetItems(context, folder);
            if (folder.Items == null)
            {
                // On first load the fetched list is taken as is and the method returns early.
                folder.Items = items;
                return;
            }
            else
            {
                List<IItem> added = new List<IItem>();
                List<IItem> deleted = new List<IItem>(folder.Items);
                Boolean found;
                foreach (IItem item in items)
                {
                    found = false;
                    // Matching is by Id only; a child that is still present keeps its old object
                    // and properties, and the fetched copy is dropped.
                    foreach (IItem curitem in folder.Items)
                    {
                        if (curitem.Id == item.Id)
                        {
                            found = true;
                            deleted.Remove(curitem);
                            break;
                        }
                    }
                    if (!found)
                        added.Add(item);
                }

                foreach (IItem item in added)
                {
                    // Only newly seen items are given this folder as parent; GetItems has already
                    // set it on the fetched objects.
                    folder.Items.Add(item);
                    item.Parent = folder;
                }
                foreach (IItem item in deleted)
                {
                    folder.Items.Remove(item);
                }
            }
            sw.Stop();
            TraceUtil.WriteLine(String.Format("RlusServiceAgent.Refresh(context, folder): {0:#,###} ms", sw.ElapsedMilliseconds));
        }

        /// <summary>
        /// Same merge as the other Refresh, but files are limited to the given service id; child
        /// folders are not filtered.
        /// </summary>
        public void Refresh(DMContext context, IFolder folder, String serviceIdExtension, String serviceIdRoot)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            List<IItem> items = GetItems(context, folder, serviceIdExtension, serviceIdRoot);
            if (folder.Items == null)
            {
                folder.Items = items;
                return;
            }
            else
            {
                List<IItem> added = new List<IItem>();
                List<IItem> deleted = new List<IItem>(folder.Items);
                Boolean found;
                foreach (IItem item in items)
                {
                    found = false;
                    foreach (IItem curitem in folder.Items)
                    {
                        if (curitem.Id == item.Id)
                        {
                            found = true;
                            deleted.Remove(curitem);
                            break;
                        }
                    }
                    if (!found)
                        added.Add(item);
                }

                foreach (IItem item in added)
                {
                    folder.Items.Add(item);
                    item.Parent = folder;
                }
                foreach (IItem item in deleted)
                {
                    folder.Items.Remove(item);
                }
            }
            sw.Stop();
            TraceUtil.WriteLine(String.Format("RlusServiceAgent.Refresh(context, folder): {0:#,###} ms", sw.ElapsedMilliseconds));
        }

        public void Rollback(DMContext context, IFile file, Int32 version)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion
        #region root folder commands
        /// <summary>
        /// Creates the root folder for an owner type and returns it with the service-assigned id. A
        /// patient root takes the user root's name and a copy of its subfolder tree; any other root
        /// is named from the resources keyed by the enum name and gets security ownership.
        /// </summary>
        public IFolder CreateRootFolder(DMContext context, RecordTargetType recordTargetType)
        {
            String name = Resources.ResourceManager.GetString(recordTargetType.ToString());
            if (recordTargetType == RecordTargetType.Patient)
            {
                // This calls GetRoot for the user, which may itself create the user root; Monitor
                // locks are re-entrant, so calling it from inside GetRoot's lock does not block on
                // the same thread.
                IFolder currentRoot = GetRoot(context, RecordTargetType.User);
                Resource resource = GetInsertResource(context, recordTargetType, currentRoot.Name);
                IFolder result = CreateFolder(resource.ResourceMetadata);
                result.Id = Proxy.CreateResource(resource);
                CopySubfolders(context, currentRoot, result);
                return result;
            }
            else
            {
                Resource resource = GetInsertResource(context, recordTargetType, name);
                IFolder result = CreateFolder(resource.ResourceMetadata);
                result.OwnerType = recordTargetType;
                result.Id = Proxy.CreateResource(resource);

                // Unlike Insert, ownership here is not wrapped in a try block, so a failure
                // propagates after the folder has been created.
                new SecurityProperties().SetOwner("RLUS-FolderTemplate", context.EisDomainID, result.Id, context.UserID.extension);
                return result;
            }
        }

        public IFolder GetRootWithCreateTemplateRoot(DMContext context, RecordTargetType recordTargetType)
        {
            // Go get topLevel Templates folder
            return GetRoot(context, recordTargetType);

        }

        /// <summary>
        /// Finds the single root folder for one record target, creates it when none exists, and
        /// fails when there are several. The root is a FOLDER entry with no parentFolderId.
        /// </summary>
        public IFolder GetRoot(DMContext context, RecordTargetType recordTargetType)
        {

            II recordTargetId = GetRecordTarget(context, recordTargetType);
            LocateResource query = GetLocateResource("FOLDER", recordTargetId);
            query.QueryByParameter.select.Items = GetFolderSelectSlots();
            query.QueryByParameter.where.slot.Add(GetRootFolderQuerySlot());
            // Non-patient queries ask for one result, so after filtering they can never reach the
            // multiple-root error; patient queries keep the default cap of 100, so duplicate
            // patient roots are caught.
            if (recordTargetType != RecordTargetType.Patient)
            {
                query.QueryByParameter.maxResults = 1;
                query.QueryByParameter.maxResultsSpecified = true;
            }
            IFolder result = null;
            // The lock serializes lookup and creation only among callers sharing this instance.
            lock (this)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                sw.Stop();
                TraceUtil.WriteLine(String.Format("RlusServiceAgent.GetRoot: {0:#,###} ms", sw.ElapsedMilliseconds));
                // Roots received from others are removed before counting, so only the caller's own
                // roots decide whether to create one.
                ExcludeReceivedEntries(entries);
                switch (entries.Count)
                {
                    case 0:
                        try
                        {
                            result = CreateRootFolder(context, recordTargetType);
                        }
                        catch (FaultException<RootFolderExists>)
                        {
                            throw new Exception(Resources.ERROR_ACCESS_TEMPLATES);
                        }
                        break;
                    case 1:
                        result = CreateFolder(entries[0]);
                        result.OwnerType = recordTargetType;
                        break;
                    default:
                        throw new Exception(Resources.ERROR_MULTIPLE_ROOT);
                }
            }
            // Roots returned here are marked Default only, unlike GetRoots, which adds System.
            result.Attributes = ItemAttributes.Default;
            return result;
        }

        /// <summary>
        /// Removes received entries (those whose creator carries a role class code) from the user tree.
        /// </summary>
        private void ExcludeReceivedEntries(RegistryEntryList entries)
        {
            // The loop walks backwards so RemoveAt does not shift the entries still to be checked.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (entries[i].creator != null && entries[i].creator.roleClassCode != null && !string.IsNullOrEmpty(entries[i].creator.roleClassCode.code))
                {
                    entries.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Lists every root folder for each record target of the owner type, optionally including
        /// received ones. Roots are marked System and Default; GetItems passes System on to
        /// everything loaded beneath them.
        /// </summary>
        public List<IFolder> GetRoots(DMContext context, RecordTargetType recordTargetType, Boolean includeReceived)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            List<IFolder> results = new List<IFolder>();
            foreach (II recordTargetId in GetRecordTargets(context, recordTargetType))
            {
                LocateResource query = GetLocateResource("FOLDER", recordTargetId);
                query.QueryByParameter.select.Items = GetFolderSelectSlots();
                query.QueryByParameter.where.slot.Add(GetRootFolderQuerySlot());

                RegistryEntryList entries = Proxy.LocateResourceByParam(query);
                //if user doesn't want to see transferred records, filter them.
                if (!includeReceived)
                    ExcludeReceivedEntries(entries);
                foreach (RegistryEntry entry in entries)
                {
                    IFolder result = CreateFolder(entry);
                    result.OwnerType = recordTargetType;
                    results.Add(result);
                    result.Attributes = ItemAttributes.System | ItemAttributes.Default;
                }
            }

            sw.Stop();
            TraceUtil.WriteLine(String.Format("RlusServiceAgent.GetRoots(includeReceived=" + includeReceived + "): {0:#,###} ms", sw.ElapsedMilliseconds));
            return results;
        }


        /// <summary>
        /// Lists files of the CDA definition whose folders list contains the folder's id, up to
        /// 100. No record-target filter is applied.
        /// </summary>
        public List<IFile> GetPACSFiles(DMContext context, IFolder folder)
        {


            Stopwatch sw = new Stopwatch();
            sw.Start();
            Guard.IsNullOrEmpty(context, "Context is null");
            Guard.IsNullOrEmpty(folder, "Folder is null");


            LocateResource query = new LocateResource();
            query.QueryByParameter = new MetadataQuery();
            query.QueryByParameter.targetResourceDefinition = "CDA";
            query.QueryByParameter.maxResults = 100;
            query.QueryByParameter.select = new SlotSelect();
            query.QueryByParameter.where = new SlotQuery();
            query.QueryByParameter.where.slot = new SlotQuerySlotList();

            query.QueryByParameter.select.Items = GetFileSelectSlots();
            query.QueryByParameter.where.slot.Add(GetParentFolderQuerySlot(folder.Id, true));

            RegistryEntryList entries = Proxy.LocateResourceByParam(query);

            List<IFile> files = new List<IFile>();
            foreach (RegistryEntry entry in entries)
            {
                files.Add(CreateFile(entry));
            }

            sw.Stop();
            TraceUtil.WriteLine(String.Format("RlusServiceAgent.GetFiles(context, folder, itemType): {0:#,###} ms", sw.ElapsedMilliseconds));
            return files;
        }

        /// <summary>
        /// Looks up the folder entry with a fixed internal id. When the service has none, it
        /// returns an in-memory folder with that id, a resource-text name and an empty loaded child
        /// list, which is never created remotely.
        /// </summary>
        private IFolder GetPacsAbsoluteRoot(DMContext context)
        {
            LocateResource query = new LocateResource();
            query.QueryByParameter = new MetadataQuery();
            query.QueryByParameter.targetResourceDefinition = RLUS.DataTypes.Enums.ResourceTypeCodes.FOLDER.ToString();
            query.QueryByParameter.maxResults = 100;
            query.QueryByParameter.select = new SlotSelect();
            query.QueryByParameter.where = new SlotQuery();
            query.QueryByParameter.where.slot = new SlotQuerySlotList();

            query.QueryByParameter.select.Items = GetFolderSelectSlots();

            SlotQuerySlot slot = new SlotQuerySlot();
            slot.name = "internalId";

            GUIDQuery guidQuery = new GUIDQuery();
            guidQuery.Value = "11111111-2222-3333-4444-555555555555";

            GUIDFilter guidFilter = new GUIDFilter();
            guidFilter.Value = new List<object>(new object[] { guidQuery });

            slot.filters = new SlotQuerySlotFilters();
            slot.filters.Items = new List<Filter>(new Filter[] { guidFilter });

            query.QueryByParameter.where.slot.Add(slot);

            RegistryEntryList entries = Proxy.LocateResourceByParam(query);
            if (entries.Count == 0)
            {
                IFolder folder = new Folder();
                folder.Id = "11111111-2222-3333-4444-555555555555";
                folder.Name = Resources.PACS_RootNotDefined;
                folder.HasChildren = false;
                folder.Items = new List<IItem>();
                return folder;
            }
            return CreateFolder(entries[0]);
        }

        /// <summary>
        /// Returns the first child folder of the absolute root for the context's patient, or the
        /// absolute root itself when it has no such child.
        /// </summary>
        public IFolder GetPACSRoot(DMContext context)
        {
            List<IFolder> collection = GetPACSFolders(context, GetPacsAbsoluteRoot(context));
            if (collection.Count != 0)
                return collection[0];
            return GetPacsAbsoluteRoot(context);
        }

        /// <summary>
        /// Lists up to 100 child folders of the given folder whose recordTarget matches the
        /// context's PatientId; a null folder matches on an empty parent id.
        /// </summary>
        public List<IFolder> GetPACSFolders(DMContext context, IFolder folder)
        {
            LocateResource query = new LocateResource();
            query.QueryByParameter = new MetadataQuery();
            query.QueryByParameter.targetResourceDefinition = RLUS.DataTypes.Enums.ResourceTypeCodes.FOLDER.ToString();
            query.QueryByParameter.maxResults = 100;
            query.QueryByParameter.select = new SlotSelect();
            query.QueryByParameter.where = new SlotQuery();
            query.QueryByParameter.where.slot = new SlotQuerySlotList();

            query.QueryByParameter.select.Items = GetFolderSelectSlots();
            String folderId = folder == null ? "" : folder.Id;
            query.QueryByParameter.where.slot.Add(GetParentFolderQuerySlot(folderId, false));
            SlotQuerySlot slot = new SlotQuerySlot();

            slot.name = "recordTarget";
            ParticipantQuery participantQuery = new ParticipantQuery();
            participantQuery.Item = context.PatientId;
            ParticipantFilter participantFilter = new ParticipantFilter();
            participantFilter.Value = new List<object>(new object[] { participantQuery });

            slot.filters = new SlotQuerySlotFilters();
            slot.filters.Items = new List<Filter>(new Filter[] { participantFilter });

            query.QueryByParameter.where.slot.Add(slot);

            List<IFolder> result = new List<IFolder>();
            RegistryEntryList entries = Proxy.LocateResourceByParam(query);
            foreach (RegistryEntry entry in entries)
            {
                result.Add(CreateFolder(entry));
            }

            return result;
        }

        #endregion
        #endregion
        #endregion
        #region private methods
        #region interface methods
        /// <summary>
        /// Copies a folder tree into a destination folder, merging into a same-named existing
        /// folder when the callback allows. The return value is the answer the caller should act
        /// on: NoToAll aborts the whole copy, and YesToAll tells the caller to stop asking.
        /// </summary>
        private OverWriteOption CopyFolder(DMContext context, IFolder sourceFolder, IFolder folder, OverWriteDelegate overWriteMethod)
        {
            // Children must be loaded, because only the loaded Items list is walked below.
            if (sourceFolder.Items == null)
                Refresh(context, sourceFolder);
            IItem destinationFolder = GetChild(context, sourceFolder.Name, folder);
            IFolder destination = null;
            OverWriteOption result = OverWriteOption.Yes; //default

            if (destinationFolder != null)
            {
                result = overWriteMethod(sourceFolder, destinationFolder);
                if (result == OverWriteOption.No || result == OverWriteOption.NoToAll)
                    return result;
                // After YesToAll the callback is replaced for the rest of this call, so no further
                // clash in this subtree reaches the user.
                if (result == OverWriteOption.YesToAll)
                    overWriteMethod = delegate(IItem source, IItem dest) { return OverWriteOption.YesToAll; };//Overwrite future

                // A same-named file in the destination cannot take the folder's contents, so the
                // copy stops with an error.
                destination = destinationFolder as IFolder;
                if (destination == null)
                    throw new ServiceAgentException(String.Format(Resources.ERROR_HasChild, folder.Name));

                destination.ModificationTime = DateTime.Now;
                // The existing folder is only re-saved with a fresh modification time; its own
                // children are not removed.
                Update(context, destination);
            }
            else
            {
                destination = new Folder();
                destination.CreationTime = DateTime.Now;
                destination.ItemType = sourceFolder.ItemType;
                destination.ModificationTime = DateTime.Now;
                destination.Name = sourceFolder.Name;
                destination.OwnerType = sourceFolder.OwnerType;
                // Insert gives the new folder its service id and links it under the destination
                // before any children are copied into it.
                Insert(context, destination, folder);
            }

            OverWriteOption itemResult;
            if (sourceFolder.Items != null)
            {
                foreach (IItem item in sourceFolder.Items)
                {
                    itemResult = OverWriteOption.Yes;
                    if (item is IFile)
                    {
                        itemResult = CopyFile(context, item as IFile, destination, overWriteMethod);
                    }
                    else if (item is IFolder)
                    {
                        itemResult = CopyFolder(context, item as IFolder, destination, overWriteMethod);
                    }
                    // A child's NoToAll stops the remaining siblings and is passed up at once.
                    if (itemResult == OverWriteOption.NoToAll)
                        return OverWriteOption.NoToAll;
                    // A child's YesToAll becomes this folder's result and silences the callback
                    // for the remaining siblings.
                    if (itemResult == OverWriteOption.YesToAll)
                    {
                        result = itemResult;
                        overWriteMethod = delegate(IItem source, IItem dest) { return OverWriteOption.YesToAll; }; //Overwrite future
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies a file by adding the destination folder's id to the file's folders list, so the
        /// same stored resource appears in both folders and no data is duplicated. Example: folders
        /// [A] copied to B gives [A, B].
        /// </summary>
        private OverWriteOption CopyFile(DMContext context, IFile file, IFolder folder, OverWriteDelegate overWriteMethod)
        {
            IItem destinationFile = GetChild(context, file.Name, folder);
            OverWriteOption result = OverWriteOption.Yes;
            if (destinationFile != null)
            {
                result = overWriteMethod(file, destinationFile);
                if (result == OverWriteOption.No || result == OverWriteOption.NoToAll)
                    return result;
                // A name clash with a folder cannot be overwritten by a file, so an exception is
                // thrown after the user has agreed.
                if (destinationFile is IFolder)
                {
                    throw new ServiceAgentException(String.Format(Resources.ERROR_HasChild, folder.Name));
                }
            }
            RegistryEntry entry;
            LocateResource query = SlotFactory.GetLocateResourceByInternalId(file.ItemType, file.Id, "folders");
            RegistryEntryList entries = Proxy.LocateResourceByParam(query);
            entry = entries[0];
            if (entry.slots.slot["folders"] != null)
            {
                foreach (Object o in entry.slots.slot["folders"].slotValues.Item)
                {
                    // If the file is already in the destination it counts as copied and nothing is
                    // written. When the clashing item is this same file, this return also keeps it
                    // from being deleted below.
                    if (folder.Id == ((GUID)o).Value)
                        return OverWriteOption.Yes;
                }
            }

            GUID guid = new GUID();
            guid.Value = folder.Id;

            // A file without a folders slot gets a new one holding only the destination id.
            if (entry.slots.slot["folders"] == null)
            {
                entry.slots.slot.Add(SlotFactory.GetSlotGUID("folders", guid.Value));
            }
            else
            {
                entry.slots.slot["folders"].slotValues.Item.Add(guid);
            }

            // The returned id replaces the file's id; the clashing item is deleted only after the
            // update succeeds.
            file.Id = AdministrativeProxy.UpdateRLUSEntry(entry);
            if (destinationFile != null)
                Delete(destinationFile);
            return result;
        }

        /// <summary>
        /// Returns the first loaded child whose name matches case-insensitively, or null when there
        /// is none or the folder's children were never loaded.
        /// </summary>
        private IItem GetChild(DMContext context, String childName, IFolder folder)
        {
            IItem child = null;
            if (folder.Items != null)
            {
                foreach (IItem item in folder.Items)
                {
                    if (item.Name.ToLower() == childName.ToLower())
                    {
                        child = item;
                        break;
                    }
                }
            }
            return child;
        }

        /// <summary>
        /// Builds the metadata for a new root folder: a FOLDER entry with no parentFolderId slot,
        /// which is the shape GetRootFolderQuerySlot later looks for. It also carries creation and
        /// modification times, the title and the record target of the given owner type.
        /// </summary>
        private Resource GetInsertResource(DMContext context, RecordTargetType recordTargetType, String title)
        {
            Resource resource = new Resource();

            RegistryEntry entry = new RegistryEntry();
            entry.creator = GetAuthor(context);

            entry.domainId = GetDomainId(context);

            entry.registryEntryDefinitionId = "FOLDER";
            entry.slots = new RegistryEntrySlots();
            entry.slots.slot = new SlotList();

            entry.slots.slot.Add(SlotFactory.GetSlot("creationTime", DateTime.Now));

            entry.slots.slot.Add(SlotFactory.GetSlot("title", title));
            // The organization name, when known, is stored as the folder description.
            if (context.OrganizationName != null)
                entry.slots.slot.Add(SlotFactory.GetSlot("description", context.OrganizationName));

            Participant recordTarget = new Participant();
            recordTarget.id = GetRecordTarget(context, recordTargetType);
            entry.slots.slot.Add(SlotFactory.GetSlot("recordTarget", recordTarget));
            entry.slots.slot.Add(SlotFactory.GetSlot("modificationTime", DateTime.Now));

            resource.ResourceMetadata = entry;
            return resource;
        }

        /// <summary>
        /// Builds the metadata for a new child item: folders get a parentFolderId slot and files a
        /// folders list with one id. Neither link is added when the parent folder has no id, and
        /// files also carry their binary data.
        /// </summary>
        private Resource GetInsertResource(DMContext context, IItem item, IFolder folder)
        {
            Resource resource = new Resource();

            if (item is IFile)
                resource.ResourceBinary = ((IFile)item).Data;

            RegistryEntry entry = new RegistryEntry();
            entry.creator = GetAuthor(context);
            entry.domainId = GetDomainId(context);
            entry.registryEntryDefinitionId = item.ItemType;
            entry.slots = new RegistryEntrySlots();
            entry.slots.slot = new SlotList();

            Participant recordTarget = new Participant();
            recordTarget.id = GetRecordTarget(context, folder.OwnerType);
            entry.slots.slot.Add(SlotFactory.GetSlot("recordTarget", recordTarget));

            if (item is IFolder && !String.IsNullOrEmpty(folder.Id))
            {
                entry.slots.slot.Add(SlotFactory.GetSlotGUID("parentFolderId", folder.Id));
            }

            if (item is IFile && !String.IsNullOrEmpty(folder.Id))
            {
                entry.slots.slot.Add(SlotFactory.GetSlotGUID("folders", folder.Id));
            }

            // Only properties that SlotFactory can turn into slots are sent; the same filter is
            // used in Update.
            foreach (KeyValuePair<string, object> property in item.Properties)
            {
                if (SlotFactory.HasSlotCreator(property.Key, property.Value))
                {
                    entry.slots.slot.Add(SlotFactory.GetCustomSlot(property.Key, property.Value));
                }
            }

            resource.ResourceMetadata = entry;
            return resource;
        }

        /// <summary>
        /// Fetches child folders and then files of the folder, setting each one's parent. A parent
        /// marked System passes that flag on, so everything below a GetRoots root is System too.
        /// </summary>
        private List<IItem> GetItems(DMContext context, IFolder folder)
        {
            List<IItem> items = new List<IItem>();
            List<IFolder> folders = GetFolders(context, folder);
            List<IFile> files = GetFiles(context, folder, RLUS.DataTypes.Enums.ResourceTypeCodes.ACT.ToString());
            foreach (IFolder curfolder in folders)
            {
                items.Add(curfolder);
                curfolder.Parent = folder;
                if ((folder.Attributes & ItemAttributes.System) == ItemAttributes.System)
                    curfolder.Attributes |= ItemAttributes.System;
            }
            foreach (IFile curfile in files)
            {
                items.Add(curfile);
                curfile.Parent = folder;
                if ((folder.Attributes & ItemAttributes.System) == ItemAttributes.System)
                    curfile.Attributes |= ItemAttributes.System;
            }

            return items;
        }

        /// <summary>
        /// Same as GetItems above, but files are limited to the given service id.
        /// </summary>
        private List<IItem> GetItems(DMContext context, IFolder folder, String serviceIdExtension, String serviceIdRoot)
        {
            List<IItem> items = new List<IItem>();
            List<IFolder> folders = GetFolders(context, folder);
            List<IFile> files = GetFiles(context, folder, RLUS.DataTypes.Enums.ResourceTypeCodes.ACT.ToString(), serviceIdExtension, serviceIdRoot);
            foreach (IFolder curfolder in folders)
            {
                items.Add(curfolder);
                curfolder.Parent = folder;
                if ((folder.Attributes & ItemAttributes.System) == ItemAttributes.System)
                    curfolder.Attributes |= ItemAttributes.System;
            }
            foreach (IFile curfile in files)
            {
                items.Add(curfile);
                curfile.Parent = folder;
                if ((folder.Attributes & ItemAttributes.System) == ItemAttributes.System)
                    curfile.Attributes |= ItemAttributes.System;
            }

            return items;
        }

        #endregion
        #region internal methods
        /// <summary>
        /// Turns a registry entry into a Template when its definition is TEMPLATE and into a File
        /// otherwise. Slots with a known extractor become properties, and all other slots are
        /// dropped.
        /// </summary>
        public IFile CreateFile(RegistryEntry entry)
        {

            IFile file = entry.registryEntryDefinitionId == "TEMPLATE" ? new Template() : new File();

            file.Id = entry.internalId;
            file.ItemType = entry.registryEntryDefinitionId;
            file.Creator = HL7Util.GetENText(entry.creator.Item);
            // When the creator has no readable name, the creator's id extension is used instead.
            if (String.IsNullOrEmpty(file.Creator))
                file.Creator = entry.creator.id.extension;

            foreach (Slot slot in entry.slots.slot)
            {
                if (SlotFactory.HasSlotExtractor(slot.name))
                {
                    file.Properties[slot.name] = SlotFactory.GetObject(slot.name, slot);
                }
            }

            return file;
        }

        /// <summary>
        /// Every folder is typed FOLDER whatever the entry's definition, and only slots with a
        /// known extractor become properties; Parent and OwnerType are left for the caller.
        /// </summary>
        private IFolder CreateFolder(RegistryEntry entry)
        {
            IFolder folder = new Folder();
            folder.Id = entry.internalId;
            folder.ItemType = RLUS.DataTypes.Enums.ResourceTypeCodes.FOLDER.ToString();
            foreach (Slot slot in entry.slots.slot)
            {
                if (SlotFactory.HasSlotExtractor(slot.name))
                {
                    folder.Properties[slot.name] = SlotFactory.GetObject(slot.name, slot);
                }
            }
            return folder;
        }

        #endregion
        #region general methods

        /// <summary>
        /// The author gets a new II holding the user's root and extension, rather than the
        /// context's own UserID object.
        /// </summary>
        private static Participant GetAuthor(DMContext context)
        {
            Participant author = new Participant();
            author.id = new II();
            author.id.root = context.UserID.root;
            author.id.extension = context.UserID.extension;

            return author;
        }
        private static II GetDomainId(DMContext context)
        {
            return new II(context.DomainID.root, context.DomainID.extension);
        }

        /// <summary>
        /// Builds an empty-filter query of a given type and size. A null name list selects all
        /// slots through GetFileSelectSlots, while a list selects only the named slots; passing a
        /// literal null to a params parameter binds it as a null array.
        /// </summary>
        private LocateResource NewQuery(String targetResource, Int32 maxResults, params String[] selectSlotNames)
        {
            LocateResource query = new LocateResource();
            query.QueryByParameter = new MetadataQuery();
            query.QueryByParameter.targetResourceDefinition = targetResource;
            query.QueryByParameter.maxResults = maxResults;
            query.QueryByParameter.select = new SlotSelect();
            query.QueryByParameter.select.Items = selectSlotNames == null ? GetFileSelectSlots() : new List<object>();
            query.QueryByParameter.where = new SlotQuery();
            query.QueryByParameter.where.slot = new SlotQuerySlotList();

            if (selectSlotNames != null)
                foreach (String slotName in selectSlotNames)
                {
                    SlotSelectSlot slot = new SlotSelectSlot();
                    slot.name = slotName;
                    query.QueryByParameter.select.Items.Add(slot);
                }

            return query;
        }

        /// <summary>
        /// Base query for every owner-scoped lookup: up to 100 entries of the given type whose
        /// recordTarget equals the given id. Callers add the select list and any further filters.
        /// </summary>
        private static LocateResource GetLocateResource(String entryType, II recordTargetId)
        {
            LocateResource query = new LocateResource();
            query.QueryByParameter = new MetadataQuery();
            query.QueryByParameter.targetResourceDefinition = entryType;
            query.QueryByParameter.maxResults = 100;
            query.QueryByParameter.select = new SlotSelect();
            query.QueryByParameter.where = new SlotQuery();
            query.QueryByParameter.where.slot = new SlotQuerySlotList();

            query.QueryByParameter.where.slot.Add(GetRecordTargetQuerySlot(recordTargetId));
            return query;
        }

        /// <summary>
        /// Folders are fetched with these five slots only; parentFolderId is not among them, which
        /// is why callers set Parent themselves.
        /// </summary>
        private static List<Object> GetFolderSelectSlots()
        {
            List<Object> select = new List<Object>();
            SlotSelectSlot slot;

            slot = new SlotSelectSlot();
            slot.name = "title";
            select.Add(slot);

            slot = new SlotSelectSlot();
            slot.name = "hasChildren";
            select.Add(slot);

            slot = new SlotSelectSlot();
            slot.name = "recordTarget";
            select.Add(slot);

            slot = new SlotSelectSlot();
            slot.name = "creationTime";
            select.Add(slot);

            slot = new SlotSelectSlot();
            slot.name = "description";
            select.Add(slot);


            return select;
        }

        /// <summary>
        /// Files select all slots at Reference scope, so every property slot can be turned into a
        /// property by CreateFile.
        /// </summary>
        private static List<Object> GetFileSelectSlots()
        {
            List<Object> results = new List<Object>();
            SlotSelectAllSlots allSelector = new SlotSelectAllSlots();
            allSelector.scope = RLUS.DataTypes.Enums.SlotScopeCode.Reference;
            results.Add(allSelector);
            return results;
        }

        private static SlotSelectSlot GetParentFolderSelectSlot(Boolean isFile)
        {
            SlotSelectSlot slot = new SlotSelectSlot();
            slot.name = isFile ? "folders" : "parentFolderId";
            return slot;
        }

        /// <summary>
        /// Files are matched on their folders list and folders on parentFolderId. A null id gives a
        /// NullQuery filter in place of an equality match.
        /// </summary>
        private static SlotQuerySlot GetParentFolderQuerySlot(String folderId, Boolean isFile)
        {
            SlotQuerySlot slot = new SlotQuerySlot();
            slot.name = isFile ? "folders" : "parentFolderId";

            GUIDFilter filter = new GUIDFilter();
            Object value = null;
            if (folderId != null)
            {
                value = new GUIDQuery()
                {
                    comparator = RLUS.DataTypes.Enums.ComparatorCode.EQ,
                    Value = folderId
                };
            }
            else
            {
                value = new NullQuery();
            }
            filter.Value = new List<object>(new object[] { value });

            slot.filters = new SlotQuerySlotFilters();
            slot.filters.Items = new List<Filter>();
            slot.filters.Items.Add(filter);
            return slot;
        }

        /// <summary>
        /// Matches folders whose parentFolderId is null, which is how roots built by the first
        /// GetInsertResource are stored.
        /// </summary>
        private static SlotQuerySlot GetRootFolderQuerySlot()
        {
            SlotQuerySlot slot = new SlotQuerySlot();
            slot.name = "parentFolderId";

            NullQuery valueQuery = new NullQuery();

            GUIDFilter filter = new GUIDFilter();
            filter.Value = new List<object>(new object[] { valueQuery });

            slot.filters = new SlotQuerySlotFilters();
            slot.filters.Items = new List<Filter>(new Filter[] { filter });

            return slot;
        }

        private static SlotQuerySlot GetRecordTargetQuerySlot(II id)
        {
            SlotQuerySlot slot = new SlotQuerySlot();
            slot.name = "recordTarget";

            ParticipantQuery participantQuery = new ParticipantQuery();
            participantQuery.comparator = RLUS.DataTypes.Enums.ComparatorCode.EQ;
            participantQuery.Item = id;
            ParticipantFilter participantFilter = new ParticipantFilter();

            participantFilter.Value = new List<object>(new object[] { participantQuery });

            slot.filters = new SlotQuerySlotFilters();
            slot.filters.Items = new List<Filter>();
            slot.filters.Items.Add(participantFilter);


            return slot;
        }
        #endregion
        #region recordTarget methods
        /// <summary>
        /// Throws when the context has no PatientId, so patient-scoped calls fail before any query
        /// is sent.
        /// </summary>
        public static II GetRecordTargetPatient(DMContext context)
        {
            if (context.PatientId == null)
                throw new Exception("No PatientId defined in context");
            return context.PatientId;
        }

        public static II GetRecordTargetOrganization(DMContext context)
        {
            if (context.OrganizationId == null)
                throw new Exception("No OrganizationId defined in context");
            return context.OrganizationId;
        }

        /// <summary>
        /// Returns a new II built from the user's root and extension, so the user is their own
        /// record target.
        /// </summary>
        public static II GetRecordTargetUser(DMContext context)
        {
            II recordTarget = new II();
            recordTarget.root = context.UserID.root;
            recordTarget.extension = context.UserID.extension;
            return recordTarget;
        }

        /// <summary>
        /// Organization is answered with the context's DomainID before the table is consulted, so
        /// the registered organization delegate is not reached from here. Owner types missing from
        /// the table throw.
        /// </summary>
        private II GetRecordTarget(DMContext context, RecordTargetType recordTargetType)
        {
            if (recordTargetType == RecordTargetType.Organization)
                return context.DomainID;
            if (!_getRecordTargetDelegates.ContainsKey(recordTargetType))
                throw new Exception("No record target extractor method defined.");
            return _getRecordTargetDelegates[recordTargetType](context);
        }

        /// <summary>
        /// A patient context with a non-empty RecordTargetList returns that list itself; otherwise
        /// a one-item list is built. Callers run one query per returned id.
        /// </summary>
        private List<II> GetRecordTargets(DMContext context, RecordTargetType recordTargetType)
        {
            if (recordTargetType == RecordTargetType.Organization)
                return new List<II>(new II[] { context.DomainID });
            if (recordTargetType == RecordTargetType.Patient && context.RecordTargetList != null && context.RecordTargetList.Count > 0)
                return context.RecordTargetList;
            else
                return new List<II>(new II[] { GetRecordTarget(context, recordTargetType) });
        }
        #endregion
        #endregion



        /// <summary>
        /// Removes the registry entry through the administrative proxy with no validation and no
        /// change to the local tree.
        /// </summary>
        public void RawDelete(DMContext context, IItem item)
        {
            AdministrativeProxy.DeleteRLUSEntry(item.Id);
        }

        /// <summary>
        /// Inserts an item under an id the caller already holds, as Insert does otherwise. The
        /// setId is kept as a GUID object rather than a string, and the entry is created with the
        /// item's current id.
        /// </summary>
        public void RawInsert(DMContext context, IItem item, IFolder folder)
        {

            MinoTia.DocumentManagement.ServiceAgent.Utilities.Validate.Insert(context, item, folder);

            item.CreationTime = DateTime.Now;
            if (item is IFile && !(item is ITemplate) && context.Encounter != null && context.Encounter.id != null && context.Encounter.id.Count > 0)
            {
                item.Properties["serviceId"] = context.Encounter.id[0];
                item.Properties["serviceTime"] = context.Encounter.effectiveTime;
            }

            if (item is ITemplate)
            {
                if (!item.Properties.ContainsKey("setId"))
                {
                    item.Properties.Add("setId", GUID.NewGUID(Guid.NewGuid()));
                }
                else if (item.Properties["setId"] == null || !(item.Properties["setId"] is GUID))
                {
                    item.Properties["setId"] = GUID.NewGUID(Guid.NewGuid());
                }
            }

            Resource resource = GetInsertResource(context, item, folder);
            // The caller's id is sent as the internalId, and the method throws if the service
            // assigns a different one, so the item never ends up with an id the service does not
            // know.
            resource.ResourceMetadata.internalId = item.Id;
            String id = Proxy.CreateResource(resource);
            if (id != item.Id)
                throw new Exception("BUG: newID!=oldId");
            item.Parent = folder;
            if (folder.Items != null)
            {
                folder.Items.Add(item);
            }
            if (item is IFolder)
            {
                ((IFolder)item).OwnerType = folder.OwnerType;
                folder.HasChildren = true;
            }

            try
            {
                if (item.ItemType == "TEMPLATE" || (item is IFolder && ((item as IFolder).OwnerType == RecordTargetType.Organization)))
                {
                    if (item is IFolder)
                    {
                        SecurityProperties sp = new SecurityProperties();
                        sp.SetOwner("RLUS-FolderTemplate", context.EisDomainID, item.Id, context.UserID.extension);
                    }
                    else if (item.ItemType == "TEMPLATE")
                    {
                        SecurityProperties sp = new SecurityProperties();
                        // The setId is cast to GUID here because this method always stores it as a
                        // GUID above; ownership is keyed by its Value.
                        sp.SetOwner("RLUS-Template", context.EisDomainID, ((GUID)item.Properties["setId"]).Value, context.UserID.extension);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
    }
}
