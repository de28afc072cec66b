/*
 * Declares the document store's operations: finding or creating a record target's root folder,
 * listing folders and documents, inserting, copying, moving, deleting and updating items, reading
 * a document's content, and following its versions. Most calls take a DMContext naming the user,
 * domain and patient. Delete, GetFile, GetFileBySetId, GetFileData, GetHistory and
 * GetLatestVersion take none. One Copy overload and one Move overload take an OverWriteDelegate,
 * which answers for each clash of a source item with a destination item.
 */
using System;
using System.Collections.Generic;

namespace MinoTia.DocumentManagement
{
    /// <summary>A store of folders, documents and templates, kept for a patient, a user or the organization.</summary>
    public interface IFileSystemServiceAgent
    {
        void Copy(DMContext context, IItem item, IFolder folder, OverWriteDelegate overWrite);
        void Copy(DMContext context, IItem item, IFolder folder);
        IFolder CreateRootFolder(DMContext context, RecordTargetType recordTargetType);
        void Delete(IItem item);
        IFile GetFile(string id);
        IFile GetFileBySetId(string setId);
        /// <summary>
        /// Returns nothing: in the tests it fills the given file's Data in place.
        /// </summary>
        void GetFileData(IFile file);
        List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, bool excludeDeleted);
        List<IFile> GetFiles(DMContext context, IFolder folder, string itemType);
        /// <summary>
        /// In the tests this returns documents created before the date: a minute ahead of now finds
        /// a new document, a day back finds none.
        /// </summary>
        List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, string itemType, DateTime beginDate);
        /// <summary>
        /// A null parent finds documents that are in no folder.
        /// </summary>
        List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, string itemType, IFolder parent);
        List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, string itemType);
        List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType);
        List<IFolder> GetFolders(DMContext context, IFolder folder);
        List<IFile> GetHistory(IFile file);
        IFile GetLatestVersion(IFile file);
        List<IFile> GetPACSFiles(DMContext context, IFolder folder);
        List<IFolder> GetPACSFolders(DMContext context, IFolder folder);
        IFolder GetPACSRoot(DMContext context);
        IFolder GetRoot(DMContext context, RecordTargetType recordTargetType);
        List<IFolder> GetRoots(DMContext context, RecordTargetType recordTargetType, bool includeReceived);
        void Insert(DMContext context, IItem item, IFolder folder);
        void Move(DMContext context, IItem item, IFolder destination, OverWriteDelegate overWrite);
        void Move(DMContext context, IItem item, IFolder destination);
        void Refresh(DMContext context, IFolder folder);
        /// <summary>
        /// The serviceId is passed as extension, then root.
        /// </summary>
        void Refresh(DMContext context, IFolder folder, string serviceIdExtension, string serviceIdRoot);
        void Rollback(DMContext context, IFile file, int version);
        IItem Update(DMContext context, IItem item);
        void RawDelete(DMContext context, IItem item);
        void RawInsert(DMContext context, IItem item, IFolder folder);
        IFolder GetRootWithCreateTemplateRoot(DMContext context, RecordTargetType recordTargetType);
    }
}
