/*
 * Checks preconditions before document-management operations, delegating each check to Guard and
 * GuardSA; the methods return nothing, so failures surface only through those calls. Move and Copy
 * share one shape: null checks, read-only checks, a subfolder check for folders, and finally a
 * check that the destination differs from the current parent.
 */
using MinoTia.Utilities;
using System.IO;

namespace MinoTia.DocumentManagement.ServiceAgent.Utilities
{
    class Validate
    {
        #region API
        /// <summary>
        /// Both item and destination get the read-only check. A parentless file returns before the
        /// parent checks and skips the same-location check, while a parentless folder reaches the
        /// null-parent guard.
        /// </summary>
        internal static void Move(DMContext context, IItem item, IFolder destination)
        {
            Guard.IsNullOrEmpty(item, "Item is null");
            Guard.IsNullOrEmpty(destination, "Destination is null");

            GuardSA.IsReadOnly(item);
            GuardSA.IsReadOnly(destination);

            if (item is IFolder)
                GuardSA.IsDestinationSubfolderOfSource((IFolder)item, destination);

            IFolder parent = item.Parent;
            if (parent == null && item is IFile)
                return;

            Guard.IsNullOrEmpty(parent, "Item parent is null");
            GuardSA.IsDestinationSameAsSource(parent, destination);
        }

        /// <summary>
        /// Besides the null checks, the folder must have an Id, and GuardSA.HasChild is given the
        /// item's name and the folder.
        /// </summary>
        internal static void Insert(DMContext context, IItem item, IFolder folder)
        {
            Guard.IsNullOrEmpty(item, "Item is null");
            Guard.IsNullOrEmpty(folder, "Folder is null");
            Guard.IsNullOrEmpty(folder.Id, "Folder id is null");
            Guard.IsNullOrEmpty(context, "Context is null");

            GuardSA.IsReadOnly(folder);
            GuardSA.HasChild(item.Name, folder);
        }

        internal static void Update(DMContext context, IItem item)
        {
            Guard.IsNullOrEmpty(item, "Item is null");
            Guard.IsNullOrEmpty(context, "Context is null");

            GuardSA.IsReadOnly(item);
        }

        /// <summary>
        /// Unlike Move, only the destination folder gets the read-only check; the item itself is
        /// not checked.
        /// </summary>
        internal static void Copy(DMContext context, IItem item, IFolder folder)
        {
            Guard.IsNullOrEmpty(item, "Item is null");
            Guard.IsNullOrEmpty(folder, "Folder is null");
            Guard.IsNullOrEmpty(context, "Context is null");

            GuardSA.IsReadOnly(folder);

            if (item is IFolder)
                 GuardSA.IsDestinationSubfolderOfSource((IFolder)item, folder);

            IFolder parent = item.Parent;
            if (parent == null && item is IFile)
                return;

            Guard.IsNullOrEmpty(parent, "Item parent is null");
            GuardSA.IsDestinationSameAsSource(parent, folder);
        }

        internal static void Delete(IItem item)
        {
            Guard.IsNullOrEmpty(item, "Item is null");
            GuardSA.IsReadOnly(item);
        }

        #endregion

        #region UI

        /// <summary>
        /// The UI checks only test their arguments for null or empty.
        /// </summary>
        internal static void GetFileData(IFile file)
        {
            Guard.IsNullOrEmpty(file, "File is null");
        }

        internal static void GetFolders(DMContext context, IFolder folder)
        {
            Guard.IsNullOrEmpty(context, "Context is null");
            Guard.IsNullOrEmpty(folder, "Folder is null");
        }

        #endregion
    }
}
