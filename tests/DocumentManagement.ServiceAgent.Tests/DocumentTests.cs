/*
 * Checks what the agent stores on Insert and what it gives back through GetFiles, Refresh and
 * GetFileData. A document inserted while the context holds an Encounter takes that encounter's id
 * and time as serviceId and serviceTime, and the user id's extension as creator. A template keeps
 * its setId, gets no serviceId, and has the user recorded as owner through SecurityProperties. The
 * GetFiles overloads are tried by folder, type, record target, date and parent, both before and
 * after a document is unlinked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentManagement.ServiceAgent;
using MinoTia.DocumentManagement;
using MinoTia.HL7.ITS;
using MinoTia.Security.ResourceSecurityProperties;
using RLUS.DataTypes.Metadata;
using Xunit;

namespace DocumentManagement.ServiceAgent.Tests
{
    public class DocumentTests : RlusTests
    {
        private static Encounter NewEncounter(string id)
        {
            // The effectiveTime has only an inclusive low bound. ItemsElementName names items[0]
            // as low, so the two arrays must stay the same length.
            IVL_TS time = new IVL_TS();
            time.items = new QTY[] { new IVXB_TS { inclusive = true, value = "20261210090000" } };
            time.ItemsElementName = new[] { ItemsChoiceType2.low };
            return new Encounter { id = new List<II> { new II("2.16.840.1.113883.3.4", id) }, effectiveTime = time };
        }

        [Fact]
        public void InsertStoresFoldersDocumentsOfTheEncounterAndTemplates()
        {
            DMContext context = NewContext();
            context.Encounter = NewEncounter("visit-1");
            IFolder root = Agent.GetRoot(context, RecordTargetType.Patient);
            // Refresh loads root.Items, which Insert then extends, as asserted below.
            Agent.Refresh(context, root);

            Folder folder = new Folder { Name = "Labs" };
            Agent.Insert(context, folder, root);
            Assert.Same(root, folder.Parent);
            Assert.Contains(folder, root.Items);
            // HasChildren is read from a root fetched anew, so it reflects the store and not the
            // local object.
            Assert.True(Agent.GetRoots(context, RecordTargetType.Patient, false)[0].HasChildren);

            File document = new File { Name = "CBC", ItemType = "CDA", Data = Encoding.UTF8.GetBytes("<ClinicalDocument/>") };
            document.Properties["folders"] = GUID.NewGUID(folder.Id);
            Agent.Insert(context, document, folder);
            IFile stored = Agent.GetFiles(context, folder, "ACT").Single();
            Assert.Equal(document.Id, stored.Id);
            Assert.Equal("CBC", stored.Name);
            // The creator is never set on the File: it comes from the context's user id extension.
            Assert.Equal(context.UserID.extension, stored.Creator);
            // serviceId and serviceTime come from context.Encounter, set above.
            Assert.Equal("visit-1", ((II)stored.Properties["serviceId"]).extension);
            Assert.Equal("20261210090000", ((IVXB_TS)((IVL_TS)stored.Properties["serviceTime"]).items[0]).value);

            IFolder templates = Agent.GetRoot(context, RecordTargetType.User);
            Template template = new Template { Name = "Discharge letter", Data = Encoding.UTF8.GetBytes("<template/>") };
            string setId = Guid.NewGuid().ToString();
            template.Properties["setId"] = setId;
            Agent.Insert(context, template, templates);
            ITemplate storedTemplate = (ITemplate)Agent.GetFiles(context, templates, "TEMPLATE").Single();
            Assert.Equal(setId, storedTemplate.Properties["setId"]);
            // A template gets no serviceId even though the context still holds an Encounter.
            Assert.False(storedTemplate.Properties.ContainsKey("serviceId"));
            // The owner is keyed by the template's setId, not its entry id.
            Assert.Equal(context.UserID.extension, new SecurityProperties().GetOwner("RLUS-Template", "EIS", setId));
        }

        [Fact]
        public void GetFilesFindsDocumentsByFolderTypeRecordTargetDateAndParent()
        {
            DMContext context = NewContext();
            IFolder folder = NewFolder(context, "Results");
            IFile lab = InsertDocument(context, folder, "CBC", "CDA", "lab");
            IFile note = InsertDocument(context, folder, "Note", "NOTE", "note");
            Func<List<IFile>, IEnumerable<string>> ids = files => files.Select(f => f.Id);

            IFolder listed = Agent.GetFolders(context, folder.Parent).Single();
            Assert.Equal(folder.Id, listed.Id);
            Assert.Same(folder.Parent, listed.Parent);
            // ACT gives both documents, while an item type such as CDA gives only the matching
            // one.
            Assert.Equal(new[] { lab.Id, note.Id }, ids(Agent.GetFiles(context, folder, "ACT")));
            Assert.Equal(new[] { lab.Id }, ids(Agent.GetFiles(context, folder, "CDA")));
            // By record target, every document of the patient, in insertion order.
            Assert.Equal(new[] { lab.Id, note.Id }, ids(Agent.GetFiles(context, RecordTargetType.Patient)));
            Assert.Equal(new[] { note.Id }, ids(Agent.GetFiles(context, RecordTargetType.Patient, "NOTE")));
            // A minute ahead of now includes lab; a day back finds nothing.
            Assert.Equal(new[] { lab.Id }, ids(Agent.GetFiles(context, RecordTargetType.Patient, "CDA", DateTime.Now.AddMinutes(1))));
            Assert.Empty(Agent.GetFiles(context, RecordTargetType.Patient, "CDA", DateTime.Now.AddDays(-1)));
            // With a parent, only documents of that type in that folder.
            Assert.Equal(new[] { lab.Id }, ids(Agent.GetFiles(context, RecordTargetType.Patient, "CDA", folder)));

            // Delete through note, whose Parent is folder, unlinks it from folder.
            Agent.Delete(note);
            // A null parent finds documents in no folder: the unlinked note, but not lab, which is
            // still filed.
            Assert.Equal(new[] { note.Id }, ids(Agent.GetFiles(context, RecordTargetType.Patient, "NOTE", (IFolder)null)));
            Assert.Empty(Agent.GetFiles(context, RecordTargetType.Patient, "CDA", (IFolder)null));
            // true leaves out the unlinked note; false keeps it.
            Assert.Equal(new[] { lab.Id }, ids(Agent.GetFiles(context, RecordTargetType.Patient, true)));
            Assert.Equal(new[] { lab.Id, note.Id }, ids(Agent.GetFiles(context, RecordTargetType.Patient, false)));
        }

        [Fact]
        public void RefreshAddsNewItemsRemovesVanishedOnesAndFiltersByServiceId()
        {
            DMContext context = NewContext();
            IFolder folder = NewFolder(context, "Visits");
            // A second object for the same folder: items inserted through it reach folder only
            // when folder is refreshed.
            IFolder sameFolder = Agent.GetFolders(context, folder.Parent).Single();
            Agent.Refresh(context, sameFolder);

            // Only Visit is inserted while an Encounter is set, so it alone carries serviceId
            // visit-2.
            context.Encounter = NewEncounter("visit-2");
            InsertDocument(context, sameFolder, "Visit", "CDA", "visit");
            context.Encounter = null;
            Agent.Insert(context, new Folder { Name = "Old" }, sameFolder);
            InsertDocument(context, sameFolder, "Note", "CDA", "note");
            InsertDocument(context, sameFolder, "Other", "CDA", "other");
            Agent.Refresh(context, folder);
            // Old was inserted after Visit but comes first, so folders are listed before
            // documents. Every Parent is set to the refreshed object, not sameFolder.
            Assert.Equal(new[] { "Old", "Visit", "Note", "Other" }, folder.Items.Select(i => i.Name));
            Assert.All(folder.Items, i => Assert.Same(folder, i.Parent));

            // Deleted through the other object; the next Refresh of folder drops it.
            Agent.Delete(sameFolder.Items.Single(i => i.Name == "Other"));
            Agent.Refresh(context, folder);
            Assert.Equal(new[] { "Old", "Visit", "Note" }, folder.Items.Select(i => i.Name));

            IFolder byEncounter = Agent.GetFolders(context, folder.Parent).Single();
            // Old has no serviceId yet stays, so the filter keeps folders and drops only documents
            // of other encounters.
            Agent.Refresh(context, byEncounter, "visit-2", "2.16.840.1.113883.3.4");
            Assert.Equal(new[] { "Old", "Visit" }, byEncounter.Items.Select(i => i.Name));
        }

        [Fact]
        public void GetFileDataReadsTheContentFromRlusOrTheUriOfAnIqpacsDocument()
        {
            DMContext context = NewContext();
            IFolder folder = NewFolder(context, "Scans");
            InsertDocument(context, folder, "Report", "CDA", "<ClinicalDocument/>");
            // GetFiles returns documents without content: Data stays null until GetFileData.
            IFile stored = Agent.GetFiles(context, folder, "ACT").Single();
            Assert.Null(stored.Data);
            Agent.GetFileData(stored);
            Assert.Equal("<ClinicalDocument/>", Encoding.UTF8.GetString(stored.Data));

            // Id names no stored entry, yet Data gets filled: for an IQPACS document the test
            // expects the bytes of the Uri's text.
            File image = new File { Id = "no-such-entry", DocumentType = "IQPACS", Uri = @"\\pacs\studies\1.2.3" };
            Agent.GetFileData(image);
            Assert.Equal(@"\\pacs\studies\1.2.3", Encoding.UTF8.GetString(image.Data));
        }
    }
}
