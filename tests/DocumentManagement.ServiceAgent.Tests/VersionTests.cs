/*
 * Checks what Update does for each kind of item and how versions are found afterwards. A document
 * update yields a new item with its own id and the next version number, and the folder lists it in
 * place of the old one. A folder update renames the same object in place. A template update yields
 * a new item that keeps the set id. GetFileBySetId and GetFile look items up directly in RLUS.
 */
using System;
using System.Linq;
using System.Text;
using DocumentManagement.ServiceAgent;
using MinoTia.DocumentManagement;
using Xunit;

namespace DocumentManagement.ServiceAgent.Tests
{
    public class VersionTests : RlusTests
    {
        [Fact]
        public void UpdateOfADocumentMakesANewVersionThatTheFolderListsInstead()
        {
            DMContext context = NewContext();
            IFolder folder = NewFolder(context, "Letters");
            IFile first = InsertDocument(context, folder, "Referral", "CDA", "first");
            // Only the data changes before Update, yet a new item with a new id comes back.
            first.Data = Encoding.UTF8.GetBytes("second");

            IFile second = (IFile)Agent.Update(context, first);
            Assert.NotEqual(first.Id, second.Id);
            Assert.Same(folder, second.Parent);
            // The first insert is version 1, so one update gives 2.
            Assert.Equal(2, second.Properties["versionNumber"]);
            Assert.Equal(second.Id, Agent.GetLatestVersion(first).Id);
            // History runs oldest first.
            Assert.Equal(new[] { first.Id, second.Id }, Agent.GetHistory(second).Select(f => f.Id));
            // The folder lists only the latest version, not both.
            Assert.Equal(new[] { second.Id }, Agent.GetFiles(context, folder, "ACT").Select(f => f.Id));
            Agent.GetFileData(second);
            Assert.Equal("second", Encoding.UTF8.GetString(second.Data));
        }

        [Fact]
        public void UpdateOfAFolderRenamesItInPlace()
        {
            DMContext context = NewContext();
            IFolder folder = NewFolder(context, "Letters");
            folder.Name = "Correspondence";

            // A folder update returns the very object passed in, and that object keeps its id.
            Assert.Same(folder, Agent.Update(context, folder));
            IFolder listed = Agent.GetFolders(context, folder.Parent).Single();
            Assert.Equal(folder.Id, listed.Id);
            Assert.Equal("Correspondence", listed.Name);
        }

        [Fact]
        public void UpdateOfATemplateKeepsItsSetIdAndGetFileBySetIdFindsIt()
        {
            DMContext context = NewContext();
            Template template = new Template { Name = "Discharge", Data = Encoding.UTF8.GetBytes("<template/>") };
            Agent.Insert(context, template, Agent.GetRoot(context, RecordTargetType.User));
            // After Insert the set id is read back as a plain string.
            string setId = (string)template.Properties["setId"];
            template.Name = "Discharge letter";

            IFile updated = (IFile)Agent.Update(context, template);
            Assert.IsType<Template>(updated);
            Assert.NotEqual(template.Id, updated.Id);
            Assert.Equal(setId, updated.Properties["setId"]);
            IFile found = Agent.GetFileBySetId(setId);
            Assert.Equal(updated.Id, found.Id);
            Assert.Equal("Discharge letter", found.Name);

            // Versions of one set that RLUS lists side by side: the highest version number is the latest.
            string importedSetId = Guid.NewGuid().ToString();
            Template older = new Template { Name = "Referral v1", Data = Encoding.UTF8.GetBytes("<template/>") };
            Template newer = new Template { Name = "Referral v3", Data = Encoding.UTF8.GetBytes("<template/>") };
            // Both share one set id, with version numbers 1 and 3 set by hand and no version 2.
            older.Properties["setId"] = newer.Properties["setId"] = importedSetId;
            older.Properties["versionNumber"] = 1;
            newer.Properties["versionNumber"] = 3;
            Agent.Insert(context, older, template.Parent);
            Agent.Insert(context, newer, template.Parent);
            // GetFileBySetId returns newer, version 3, over older, version 1.
            Assert.Equal(newer.Id, Agent.GetFileBySetId(importedSetId).Id);
        }

        [Fact]
        public void GetFileFindsADocumentByIdAndNothingForAnIdRlusDoesNotHold()
        {
            DMContext context = NewContext();
            IFile document = InsertDocument(context, NewFolder(context, "Letters"), "Referral", "CDA", "referral");

            IFile found = Agent.GetFile(document.Id);
            Assert.Equal("Referral", found.Name);
            Assert.Equal("CDA", found.ItemType);
            // A fresh GUID matches nothing, and GetFile answers null rather than throwing.
            Assert.Null(Agent.GetFile(Guid.NewGuid().ToString()));
        }
    }
}
