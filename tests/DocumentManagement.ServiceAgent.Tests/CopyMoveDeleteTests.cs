/*
 * Checks how the agent's Copy, Move and Delete change folder contents, read back through GetFiles
 * and GetFolders. A copied document keeps its id and is linked into a second folder. A copied
 * folder gets a new id and brings along its documents. Move updates both the store and the loaded
 * Items and Parent of the objects involved. Clashes with a same-named document are settled by the
 * overwrite delegate.
 */
using System.Collections.Generic;
using System.Linq;
using DocumentManagement.ServiceAgent;
using MinoTia.DocumentManagement;
using Xunit;

namespace DocumentManagement.ServiceAgent.Tests
{
    public class CopyMoveDeleteTests : RlusTests
    {
        private IEnumerable<string> Files(DMContext context, IFolder folder)
        {
            // ACT lists documents of every item type, so this gives all the folder's document ids.
            return Agent.GetFiles(context, folder, "ACT").Select(f => f.Id);
        }

        /// <summary>A new folder beside the given one, with its content loaded.</summary>
        private IFolder NewSibling(DMContext context, IFolder folder, string name)
        {
            Folder sibling = new Folder { Name = name };
            // The sibling is inserted under folder.Parent, so the given folder must have its
            // Parent set. Refresh loads Items, which stays null until loaded; the move test
            // compares target.Items afterwards.
            Agent.Insert(context, sibling, folder.Parent);
            Agent.Refresh(context, sibling);
            return sibling;
        }

        [Fact]
        public void CopyLinksADocumentIntoAnotherFolderAndCopiesAFolderWithItsContent()
        {
            DMContext context = NewContext();
            IFolder source = NewFolder(context, "Source");
            IFile scan = InsertDocument(context, source, "Scan", "CDA", "scan");
            IFolder target = NewSibling(context, source, "Target");

            // Copying a document adds a link, not a second document: both folders list the same
            // id.
            Agent.Copy(context, scan, target);
            Assert.Equal(new[] { scan.Id }, Files(context, source));
            Assert.Equal(new[] { scan.Id }, Files(context, target));

            // Copying a folder makes a new folder of the same name with a new id, but the document
            // inside keeps scan's id.
            Agent.Copy(context, source, target);
            IFolder copy = Agent.GetFolders(context, target).Single();
            Assert.Equal("Source", copy.Name);
            Assert.NotEqual(source.Id, copy.Id);
            Assert.Equal(new[] { scan.Id }, Files(context, copy));
        }

        [Fact]
        public void CopyOfASameNameDocumentFollowsTheOverwriteDelegate()
        {
            DMContext context = NewContext();
            IFolder source = NewFolder(context, "Source");
            IFile scan = InsertDocument(context, source, "Scan", "CDA", "new");
            IFolder target = NewSibling(context, source, "Target");
            // This name differs from "Scan" only in case, yet the No answer below leaves no second
            // document, so the names count as a clash.
            IFile old = InsertDocument(context, target, "scan", "CDA", "old");

            // No leaves the target as it was.
            Agent.Copy(context, scan, target, (s, d) => OverWriteOption.No);
            Assert.Equal(new[] { old.Id }, Files(context, target));

            // Yes puts scan in place of old, so only scan's id remains.
            Agent.Copy(context, scan, target, (s, d) => OverWriteOption.Yes);
            Assert.Equal(new[] { scan.Id }, Files(context, target));
        }

        [Fact]
        public void MoveTakesADocumentAndAFolderToAnotherFolder()
        {
            DMContext context = NewContext();
            IFolder source = NewFolder(context, "Inbox");
            IFile scan = InsertDocument(context, source, "Scan", "CDA", "scan");
            Folder sub = new Folder { Name = "Sub" };
            Agent.Insert(context, sub, source);
            IFolder target = NewSibling(context, source, "Archive");

            Agent.Move(context, scan, target);
            Agent.Move(context, sub, target);
            Assert.Empty(source.Items);
            // Both items arrive in the order they were moved, and the loaded Items lists change
            // along with the store.
            Assert.Equal(new IItem[] { scan, sub }, target.Items);
            Assert.Same(target, sub.Parent);
            Assert.Empty(Files(context, source));
            Assert.Empty(Agent.GetFolders(context, source));
            Assert.Equal(new[] { scan.Id }, Files(context, target));
            Assert.Equal(new[] { sub.Id }, Agent.GetFolders(context, target).Select(f => f.Id));
        }

        [Fact]
        public void MoveOfASameNameDocumentFollowsTheOverwriteDelegate()
        {
            DMContext context = NewContext();
            IFolder source = NewFolder(context, "Inbox");
            IFile scan = InsertDocument(context, source, "Scan", "CDA", "new");
            IFolder target = NewSibling(context, source, "Archive");
            IFile old = InsertDocument(context, target, "Scan", "CDA", "old");

            // No keeps scan in source and old in target.
            Agent.Move(context, scan, target, (s, d) => OverWriteOption.No);
            Assert.Equal(new[] { scan.Id }, Files(context, source));
            Assert.Equal(new[] { old.Id }, Files(context, target));

            // Yes removes old and takes scan out of source.
            Agent.Move(context, scan, target, (s, d) => OverWriteOption.Yes);
            Assert.Empty(Files(context, source));
            Assert.Equal(new[] { scan.Id }, Files(context, target));
        }

        [Fact]
        public void DeleteUnlinksADocumentFromItsFolderOnlyAndDeletesFoldersAndUnfiledDocuments()
        {
            DMContext context = NewContext();
            IFolder first = NewFolder(context, "First");
            IFile scan = InsertDocument(context, first, "Scan", "CDA", "scan");
            IFolder second = NewSibling(context, first, "Second");
            // scan is now linked into two folders.
            Agent.Copy(context, scan, second);

            // scan's Parent is first, so only that link goes and second still lists it.
            Agent.Delete(scan);
            Assert.Empty(Files(context, first));
            Assert.Equal(new[] { scan.Id }, Files(context, second));

            // The document read again through GetFile is deleted outright, so GetFile then returns
            // null.
            Agent.Delete(Agent.GetFile(scan.Id));
            Assert.Null(Agent.GetFile(scan.Id));
            Agent.Delete(second);
            // Deleting second leaves first as the only folder under the root.
            Assert.Equal(new[] { first.Id }, Agent.GetFolders(context, first.Parent).Select(f => f.Id));
        }
    }
}
