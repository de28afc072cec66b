/*
 * Presents the .rdlc report templates stored under a ReportsRepository\CDA directory next to the
 * entry executable as a tree of folders and files. GetRoot builds the root folder, and each
 * folder's FOLDER_NAME property holds its absolute directory path. GetFolders and GetFiles read
 * that property back, list that directory one level deep through GetFirstLevelItems, and keep only
 * the wanted item kind. Each child folder gets the same property, so it can be passed back in to
 * browse one level deeper. The base directory is found again and checked on every call, so nothing
 * is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MinoTia.DocumentManagement.ServiceAgent.Properties;
using MinoTia.DocumentManagement;
using System.Reflection;

namespace DocumentManagement.ServiceAgent
{
    public class LocalSystemServiceAgent :
        IFileSystemServiceAgent
    {
        /// <summary>
        /// Written with backslashes and converted to the platform separator in GetReportsPath; the
        /// leading and trailing separators mean plain concatenation with the executable's directory
        /// yields a path ending in a separator.
        /// </summary>
        private const string relativePath = @"\ReportsRepository\CDA\";
        private const int bufferSize = 32768;        //32kb
        /// <summary>
        /// Property keys under which each item stores its paths: the file's relative name, the
        /// file's absolute path, and the folder's absolute path.
        /// </summary>
        private const string relFileName = "REL_FILE_NAME";
        private const string fileName = "FILE_NAME";
        private const string folderName = "FOLDER_NAME";
        private const string fileFilter = "*.rdlc";
        /// <summary>
        /// Display name given to the root folder in place of the directory's own name.
        /// </summary>
        private readonly string rootName = "Reports";

        #region Private Methods
        /// <summary>
        /// Resolves the repository base as the entry assembly's directory plus the relative path,
        /// and throws DirectoryNotFoundException when it is missing, so every caller fails early
        /// instead of listing nothing.
        /// </summary>
        private string GetReportsPath()
        {
            String reportPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + relativePath.Replace('\\', Path.DirectorySeparatorChar);
            if (!Directory.Exists(reportPath))
            {
                throw new DirectoryNotFoundException(reportPath);
            }
            return reportPath;
        }

        /// <summary>
        /// Strips the base path prefix and the extension, e.g. base "C:\App\ReportsRepository\CDA\"
        /// and "C:\App\ReportsRepository\CDA\Sub\a.rdlc" gives "Sub\a.rdlc", then
        /// ChangeExtension(..., "") gives "Sub\a.", and removing the last character leaves "Sub\a".
        /// The argument must lie under the base path, or Substring throws or cuts the wrong part.
        /// </summary>
        private string GetRelativePath(string fullName)
        {
            string path = fullName.Substring(GetReportsPath().Length);
            path = Path.ChangeExtension(path, "");
            path = path.Remove(path.Length - 1);
            return path;
        }

        /// <summary>
        /// Lists subdirectories first and then *.rdlc files in fullPath, both non-recursively, so
        /// folders always come before files in the result. Each item's Parent is set to root, and
        /// its Id is its absolute path.
        /// </summary>
        private List<IItem> GetFirstLevelItems(IFolder root, string fullPath)
        {
            List<IItem> items = new List<IItem>();
            string[] directories = Directory.GetDirectories(fullPath, "*", SearchOption.TopDirectoryOnly);
            foreach (var directory in directories)
            {
                IFolder iFolder = new Folder();
                DirectoryInfo directoryInfo = new DirectoryInfo(directory);
                iFolder.Name = directoryInfo.Name;
                iFolder.Parent = root;
                iFolder.CreationTime = directoryInfo.CreationTime;
                // GetFolders and GetFiles read this entry back, which is what lets a returned
                // folder be browsed further.
                iFolder.Properties.Add(folderName, directoryInfo.FullName);
                iFolder.Id = directoryInfo.FullName;
                items.Add(iFolder);
            }
            #region files
            string[] files = Directory.GetFiles(fullPath, fileFilter, SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                IFile iFile = new File();
                FileInfo fileInfo = new FileInfo(file);
                iFile.Parent = root;
                iFile.Name = fileInfo.Name;
                // File contents are not read here; Data is a single zero byte and only metadata is
                // filled in.
                iFile.Data = new byte[1] {0x00};
                iFile.Properties.Add(fileName, fileInfo.FullName);
                iFile.Id = fileInfo.FullName;
                iFile.ClassCode = "Reports";
                iFile.ItemType = "Report";
                iFile.DocumentType = "none";
                // The cast to int assumes the file is under 2 GB; larger lengths wrap.
                iFile.Size = (int)fileInfo.Length;
                // Calls GetReportsPath again, so the base directory is rechecked for every file.
                iFile.Properties.Add(relFileName, GetRelativePath(fileInfo.FullName));
                items.Add(iFile);
            }
            #endregion
            return items;
        }

        /// <summary>
        /// Names the folder "Reports" when relPath is null, empty, or has no path root. A relative
        /// name such as "Sub" therefore also gets the name "Reports", and only a rooted relPath
        /// keeps the directory's own name.
        /// </summary>
        private IFolder BuildIFolderFullPath(string fullPath, string relPath)
        {
            IFolder iFolder = new Folder();
            DirectoryInfo directoryInfo = new DirectoryInfo(fullPath);
            iFolder.CreationTime = directoryInfo.CreationTime;
            if (String.IsNullOrEmpty(relPath) || String.IsNullOrEmpty(Path.GetPathRoot(relPath)))
            {
                iFolder.Name = rootName;
            }
            else
            {
                iFolder.Name = directoryInfo.Name;
            }
            iFolder.Id = directoryInfo.FullName;
            iFolder.Properties.Add(folderName, directoryInfo.FullName);
            return iFolder;
        }
        /// <summary>
        /// Combines relPath with the base and normalises it with GetFullPath, so ".." segments are
        /// resolved; a rooted relPath replaces the base entirely in Path.Combine. Throws when the
        /// resulting directory does not exist.
        /// </summary>
        private IFolder BuildIFolder(string relPath)
        {
            string applicationPath = Path.Combine(GetReportsPath(), relPath);
            string fullPath = Path.GetFullPath(applicationPath);
            if (!Directory.Exists(fullPath))
            {
                throw new DirectoryNotFoundException(fullPath);
            }
            return BuildIFolderFullPath(fullPath, relPath);
        }
        #endregion
        #region Public Methods
        public void Copy(DMContext context, IItem item, IFolder folder, OverWriteDelegate overWrite)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void Copy(DMContext context, IItem item, IFolder folder)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public IFolder CreateRootFolder(DMContext context, RecordTargetType recordTargetType)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void Delete(IItem item)
        {
        }

        public IFile GetFile(string id)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public IFile GetFileBySetId(string setId)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void GetFileData(IFile file)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, bool excludeDeleted)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The folder must carry a FOLDER_NAME property, as folders from GetRoot and GetFolders do;
        /// otherwise the dictionary lookup fails or the cast yields null. The context argument is
        /// not used.
        /// </summary>
        public List<IFile> GetFiles(DMContext context, IFolder folder, string itemType)
        {
            //folder cannot be null
            //itemType is ignored in this implementation
            string fullPath = (string)folder.Properties[folderName];
            List<IItem> iItems = GetFirstLevelItems(folder, fullPath);
            List<IFile> files = new List<IFile>();
            foreach (IItem iItem in iItems)
            {
                // Files in the shared listing are kept and subfolders dropped, so only .rdlc files
                // directly in this directory are returned.
                if (iItem is IFile)
                {
                    IFile file = iItem as IFile;
                    files.Add(file);

                }
            }
            return files;
        }

        public List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, string itemType, DateTime beginDate)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        public List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, string itemType, IFolder parent)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType, string itemType)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public List<IFile> GetFiles(DMContext context, RecordTargetType recordTargetType)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Works like GetFiles but keeps only the subfolders. Each one carries its own FOLDER_NAME,
        /// so it can be passed straight back to either method.
        /// </summary>
        public List<IFolder> GetFolders(DMContext context, IFolder folder)
        {
            //folder cannot be null!!!
            string fullPath = (string)folder.Properties[folderName];
            List<IFolder> folders = new List<IFolder>();
            List<IItem> iItems = GetFirstLevelItems(folder, fullPath);
            foreach (IItem iItem in iItems)
            {
                if (iItem is IFolder)
                {
                    IFolder iFolder = iItem as IFolder;
                    folders.Add(iFolder);
                }
            }
            return folders;
        }

        public List<IFile> GetHistory(IFile file)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public IFile GetLatestVersion(IFile file)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public List<IFile> GetPACSFiles(DMContext context, IFolder folder)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public List<IFolder> GetPACSFolders(DMContext context, IFolder folder)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public IFolder GetPACSRoot(DMContext context)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// An empty relative path resolves to the repository base itself, which is named "Reports".
        /// The context and recordTargetType are not used.
        /// </summary>
        public IFolder GetRoot(DMContext context, RecordTargetType recordTargetType)
        {
            return BuildIFolder("");
        }

        /// <summary>
        /// Always returns exactly one root, the same one GetRoot builds; includeReceived is
        /// ignored.
        /// </summary>
        public List<IFolder> GetRoots(DMContext context, RecordTargetType recordTargetType, bool includeReceived)
        {
            return new List<IFolder>(new IFolder[] { GetRoot(context, recordTargetType) });
        }

        public void Insert(DMContext context, IItem item, IFolder folder)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void Move(DMContext context, IItem item, IFolder destination, OverWriteDelegate overWrite)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void Move(DMContext context, IItem item, IFolder destination)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void Refresh(DMContext context, IFolder folder)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void Refresh(DMContext context, IFolder folder, string serviceIdExtension, string serviceIdRoot)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void Rollback(DMContext context, IFile file, int version)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public IItem Update(DMContext context, IItem item)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        public void RawDelete(DMContext context, IItem item)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void RawInsert(DMContext context, IItem item, IFolder folder)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
        public IFolder GetRootWithCreateTemplateRoot(DMContext context, RecordTargetType recordTargetType)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
