/*
 * Covers the PACS view and the raw insert and delete calls of the RLUS agent, and each test uses a
 * fresh context. The PACS root is a folder with a fixed id placed under the user root. GetPACSRoot
 * then resolves to the folder of the context's patient beneath it. Only CDA files of document type
 * IQPACS are listed, and their data is the stored URI. The raw calls keep the caller's own id and
 * remove entries outright.
 */
using System;
using System.Linq;
using System.Text;
using DocumentManagement.ServiceAgent;
using MinoTia.DocumentManagement;
using MinoTia.Security.ResourceSecurityProperties;
using RLUS.DataTypes.Metadata;
using Xunit;

namespace DocumentManagement.ServiceAgent.Tests
{
    public class PacsTests : RlusTests
    {
        private const string PacsRootId = "11111111-2222-3333-4444-555555555555";

        [Fact]
        public void PacsRootFoldersAndFilesOfTheContextsPatient()
        {
            DMContext context = NewContext();
            // With no folder stored under the fixed id, GetPACSRoot returns a placeholder that
            // carries that id and has a message as its name.
            IFolder undefined = Agent.GetPACSRoot(context);
            Assert.Equal(PacsRootId, undefined.Id);
            Assert.Equal("PACS Server Root is not defined.", undefined.Name);

            Folder pacsRoot = new Folder { Id = PacsRootId, Name = "PACS" };
            Agent.RawInsert(context, pacsRoot, Agent.GetRoot(context, RecordTargetType.User));
            Folder patientFolder = new Folder { Name = "Patient 0042" };
            // No patient folder exists yet at this point, so GetPACSRoot yields the PACS root
            // itself and the new folder goes under it.
            Agent.Insert(context, patientFolder, Agent.GetPACSRoot(context));

            IFolder root = Agent.GetPACSRoot(context);
            Assert.Equal(patientFolder.Id, root.Id);
            Assert.Equal(new[] { patientFolder.Id }, Agent.GetPACSFolders(context, pacsRoot).Select(f => f.Id));
            // A new context has a different patient, so the same PACS root lists nothing for it.
            Assert.Empty(Agent.GetPACSFolders(NewContext(), pacsRoot));

            Agent.Insert(context, new File { Name = "CT", ItemType = "CDA", DocumentType = "IQPACS", Uri = @"\\pacs\ct\1" }, root);
            Agent.Insert(context, new File { Name = "Note", ItemType = "NOTE" }, root);
            IFile image = Agent.GetPACSFiles(context, root).Single();
            Agent.GetFileData(image);
            Assert.Equal(@"\\pacs\ct\1", Encoding.UTF8.GetString(image.Data));

            // The child is removed before the PACS root, and afterwards the placeholder comes
            // back.
            Agent.RawDelete(context, patientFolder);
            Agent.RawDelete(context, pacsRoot);
            Assert.Equal("PACS Server Root is not defined.", Agent.GetPACSRoot(context).Name);
        }

        [Fact]
        public void RawInsertKeepsTheItemsOwnIdAndRawDeleteRemovesTheEntry()
        {
            DMContext context = NewContext();
            IFolder folder = NewFolder(context, "Imports");
            string id = Guid.NewGuid().ToString();
            File received = new File { Id = id, Name = "Received", ItemType = "CDA", Data = Encoding.UTF8.GetBytes("received") };

            Agent.RawInsert(context, received, folder);
            Assert.Equal(id, received.Id);
            Assert.Equal(id, Agent.GetFiles(context, folder, "ACT").Single().Id);

            Agent.RawDelete(context, received);
            Assert.Null(Agent.GetFile(id));

            // A template gets a set id of its own, which RLUS keeps and the user owns.
            Template template = new Template { Id = Guid.NewGuid().ToString(), Name = "Received template", Data = Encoding.UTF8.GetBytes("<template/>") };
            Agent.RawInsert(context, template, Agent.GetRoot(context, RecordTargetType.User));
            // After RawInsert the set id is held as a GUID object, hence the cast.
            string setId = ((GUID)template.Properties["setId"]).Value;
            Assert.Equal(template.Id, Agent.GetFileBySetId(setId).Id);
            Assert.Equal(context.UserID.extension, new SecurityProperties().GetOwner("RLUS-Template", "EIS", setId));
        }
    }
}
