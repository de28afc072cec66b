/*
 * Checks how the RLUS agent finds or creates root folders for each record target. The first call
 * for a target creates the root and records the context's user as its owner, and later calls
 * return that same root. Entries made directly through the administrative proxy stand for roots
 * created elsewhere. They can give a patient a second root, or give a user only a received root,
 * and GetRoot refuses both. GetRoots lists received roots only when asked to include them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentManagement.ServiceAgent;
using MinoTia.DocumentManagement;
using MinoTia.Security.ResourceSecurityProperties;
using Xunit;

namespace DocumentManagement.ServiceAgent.Tests
{
    public class RootTests : RlusTests
    {
        [Fact]
        public void GetRootCreatesTheRootOnTheFirstCallAndFindsItOnTheNext()
        {
            DMContext context = NewContext();
            SecurityProperties security = new SecurityProperties();

            IFolder userRoot = Agent.GetRoot(context, RecordTargetType.User);
            Assert.Equal("User", userRoot.Name);
            // Ownership is looked up by resource type, EIS domain and the root's id.
            Assert.Equal(context.UserID.extension, security.GetOwner("RLUS-FolderTemplate", "EIS", userRoot.Id));
            Assert.Equal(userRoot.Id, Agent.GetRoot(context, RecordTargetType.User).Id);
            Agent.Insert(context, new Folder { Name = "Letters" }, userRoot);

            IFolder organizationRoot = Agent.GetRootWithCreateTemplateRoot(context, RecordTargetType.Organization);
            Assert.Equal("Organization", organizationRoot.Name);
            Assert.Equal(context.UserID.extension, security.GetOwner("RLUS-FolderTemplate", "EIS", organizationRoot.Id));
            Assert.Equal(organizationRoot.Id, Agent.GetRootWithCreateTemplateRoot(context, RecordTargetType.Organization).Id);

            IFolder patientRoot = Agent.GetRoot(context, RecordTargetType.Patient);
            Assert.Equal(patientRoot.Id, Agent.GetRoot(context, RecordTargetType.Patient).Id);
            // The folder inserted under the user root is expected in the patient root's listing
            // for the same context.
            Assert.Equal(new[] { "Letters" }, Agent.GetFolders(context, patientRoot).Select(f => f.Name));
        }

        [Fact]
        public void GetRootRefusesAPatientWithTwoRootsAndAUserWhoseOnlyRootIsReceived()
        {
            RlusAdministrativeProxyWrapper administrative = new RlusAdministrativeProxyWrapper();
            DMContext context = NewContext();
            Agent.GetRoot(context, RecordTargetType.Patient);
            // An entry without a role class code gives the patient a second root of its own.
            administrative.CreateRLUSEntry(RootEntry(context.PatientId, null));
            Exception ex = Assert.Throws<Exception>(() => Agent.GetRoot(context, RecordTargetType.Patient));
            Assert.StartsWith("LocalFileSystemServiceAgents only support single root folders.", ex.Message);

            DMContext receiver = NewContext();
            // The receiver's only root comes from a creator with role class code PROV.
            administrative.CreateRLUSEntry(RootEntry(receiver.UserID, "PROV"));
            ex = Assert.Throws<Exception>(() => Agent.GetRoot(receiver, RecordTargetType.User));
            Assert.Equal("User does not have access of templates.", ex.Message);
        }

        [Fact]
        public void GetRootsLeavesReceivedRootsOutUnlessAskedForEveryRecordTarget()
        {
            RlusAdministrativeProxyWrapper administrative = new RlusAdministrativeProxyWrapper();
            DMContext context = NewContext();
            IFolder own = Agent.GetRoot(context, RecordTargetType.Patient);
            MinoTia.HL7.ITS.II merged = NewPatientId();
            string mergedRoot = administrative.CreateRLUSEntry(RootEntry(merged, null));
            string received = administrative.CreateRLUSEntry(RootEntry(merged, "PROV"));
            // Listing roots across both patient ids needs RecordTargetList to name each of them.
            context.RecordTargetList = new List<MinoTia.HL7.ITS.II> { context.PatientId, merged };

            // With true the order is the context's own root, then the merged patient's root, then
            // the received one; false drops only the received root.
            Assert.Equal(new[] { own.Id, mergedRoot, received }, Agent.GetRoots(context, RecordTargetType.Patient, true).Select(f => f.Id));
            Assert.Equal(new[] { own.Id, mergedRoot }, Agent.GetRoots(context, RecordTargetType.Patient, false).Select(f => f.Id));
        }
    }
}
