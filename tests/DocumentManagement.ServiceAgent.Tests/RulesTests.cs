using System;
using System.Collections.Generic;
using DocumentManagement.ServiceAgent;
using MinoTia.DocumentManagement;
using MinoTia.DocumentManagement.Metadata;
using MinoTia.DocumentManagement.ServiceAgent.Exceptions;
using MinoTia.DocumentManagement.ServiceAgent.Utilities;
using MinoTia.HL7.ITS;
using Xunit;

namespace DocumentManagement.ServiceAgent.Tests
{
    /// <summary>The rules that RlusServiceAgent checks before it calls RLUS, and TypeSerializer.</summary>
    public class RulesTests
    {
        private readonly RlusServiceAgent _agent = new RlusServiceAgent();
        private readonly DMContext _context = new DMContext { UserID = new II("2.16.840.1.113883.3.1", "rules") };

        [Fact]
        public void InsertIsRefusedIntoAReadOnlyFolderAndForANameTheFolderHolds()
        {
            Folder readOnly = new Folder { Id = "1", Name = "Archive", Attributes = ItemAttributes.ReadOnly };
            ServiceAgentException ex = Assert.Throws<ServiceAgentException>(() => _agent.Insert(_context, new Folder { Name = "New" }, readOnly));
            Assert.Equal("Operation is not permitted. Folder is read-only.", ex.Message);

            Folder folder = new Folder { Id = "1", Name = "Reports", Items = new List<IItem> { new File { Name = "Scan.pdf" } } };
            // The name clash is found regardless of case: Scan.pdf already in Items blocks
            // SCAN.PDF.
            ex = Assert.Throws<ServiceAgentException>(() => _agent.Insert(_context, new File { Name = "SCAN.PDF" }, folder));
            Assert.Equal("The folder \"Reports\" cannot be removed.  It still has content in it.", ex.Message);
        }

        [Fact]
        public void MoveIsRefusedIntoTheFoldersOwnSubfolderAndIntoTheFolderItIsIn()
        {
            Folder root = new Folder { Id = "root", Name = "User" };
            Folder folder = new Folder { Id = "a", Name = "A", Parent = root };
            // The parent chain root, A, B is what shows that B lies inside A.
            Folder subfolder = new Folder { Id = "b", Name = "B", Parent = folder };

            // Moving A into B, its own subfolder, is refused.
            ServiceAgentException ex = Assert.Throws<ServiceAgentException>(() => _agent.Move(_context, folder, subfolder));
            Assert.Equal("Folder cannot be moved \"{0}\" to target \"{1}\" since a subfolder has the same name.", ex.Message);

            // B already sits in A, so moving it there is refused.
            ex = Assert.Throws<ServiceAgentException>(() => _agent.Move(_context, subfolder, folder));
            Assert.Equal("The destination \"{0}\" and the target \"{1}\" are the same.", ex.Message);
        }

        [Fact]
        public void DeleteAndUpdateOfAReadOnlyItemAreRefused()
        {
            // With System set as well, the read-only refusal is still the one raised.
            File file = new File { Id = "f", Name = "Report.pdf", Attributes = ItemAttributes.ReadOnly | ItemAttributes.System };
            ServiceAgentException ex = Assert.Throws<ServiceAgentException>(() => _agent.Delete(file));
            Assert.Equal("Operation is not permitted. File is read-only.", ex.Message);

            Folder folder = new Folder { Id = "a", Name = "Archive", Attributes = ItemAttributes.ReadOnly };
            ex = Assert.Throws<ServiceAgentException>(() => _agent.Update(_context, folder));
            Assert.Equal("Operation is not permitted. Folder is read-only.", ex.Message);
        }

        [Fact]
        public void TypeSerializerConvertsEachRegisteredTypeBothWaysAndRefusesOthers()
        {
            // Dates with and without a time part, a string, a bool and an int must each come back
            // equal after ToString then ToObject.
            foreach (object value in new object[] { new DateTime(2026, 12, 10), new DateTime(2026, 12, 10, 14, 30, 15), "text", true, 42 })
            {
                string text = TypeSerializer.ToString(value, value.GetType());
                Assert.Equal(value, TypeSerializer.ToObject(text, value.GetType()));
            }
            // The generic overloads round-trip a string the same way.
            Assert.Equal("text", TypeSerializer.ToObject<string>(TypeSerializer.ToString<string>("text")));

            // Double has no serializer, and the message ends with the type's short name.
            Exception ex = Assert.Throws<Exception>(() => TypeSerializer.ToString(1.5, typeof(double)));
            Assert.Equal("There is no TypeSerializer for the type : Double", ex.Message);
        }
    }
}
