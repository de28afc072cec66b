using System;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using DocumentManagement.ServiceAgent;
using MinoTia.DocumentManagement;
using RLUS.DataTypes.Metadata;
using RLUS.Proxy;
using Xunit;

namespace DocumentManagement.ServiceAgent.Tests
{
    public class ProxyTests : RlusTests
    {
        [Fact]
        public void ProxyWrappersGoOnWorkingAfterACommunicationFailure()
        {
            RlusRuntimeProxyWrapper runtime = new RlusRuntimeProxyWrapper();
            RlusAdministrativeProxyWrapper administrative = new RlusAdministrativeProxyWrapper();
            // The channels in use before the failure are kept so their state can be checked once
            // the wrappers have recovered.
            RLUSRuntimeProxy failedRuntime = runtime.Proxy;
            RLUSAdministrativeProxy failedAdministrative = administrative.Proxy;
            RlusStandIn.Stop();
            try
            {
                Assert.ThrowsAny<CommunicationException>(() => runtime.RetrieveResourceByParam("TEMPLATE", "setId", "none"));
                Assert.ThrowsAny<CommunicationException>(() => administrative.CreateRLUSEntry(RootEntry(NewPatientId(), null)));
            }
            finally
            {
                RlusStandIn.Start();
            }
            // Both old channels end Closed while the wrappers go on working below, so each wrapper
            // must have dropped its failed channel for a new one.
            Assert.Equal(CommunicationState.Closed, failedRuntime.State);
            Assert.Equal(CommunicationState.Closed, failedAdministrative.State);

            DMContext context = NewContext();
            Template template = new Template { Name = "Letter", Data = Encoding.UTF8.GetBytes("<letter/>") };
            string setId = Guid.NewGuid().ToString();
            template.Properties["setId"] = setId;
            Agent.Insert(context, template, Agent.GetRoot(context, RecordTargetType.User));

            XElement contents = XElement.Parse(runtime.RetrieveResourceByParam("TEMPLATE", "setId", setId));
            Assert.Equal(new[] { "<letter/>" }, contents.Elements("content").Select(c => c.Value));
            // 36 is the length of a GUID in its hyphenated form, 32 hex digits plus 4 hyphens,
            // which is the form of the id CreateRLUSEntry returns here.
            Assert.Equal(36, administrative.CreateRLUSEntry(RootEntry(NewPatientId(), null)).Length);
        }

        [Fact]
        public void CreateAndUpdateAreNotSentTwiceWhenTheReplyIsLost()
        {
            // The reply is bigger than this client takes: the server stores the resource, the client gets an error.
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = 64 };
            RlusRuntimeProxyWrapper runtime = new RlusRuntimeProxyWrapper(binding, new EndpointAddress(Environment.GetEnvironmentVariable("RLUS_URL") + "RLUSRuntime.svc"));
            string setId = Guid.NewGuid().ToString();
            RegistryEntry entry = new RegistryEntry { registryEntryDefinitionId = "TEMPLATE", slots = new RegistryEntrySlots { slot = new SlotList { NewSlot("setId", setId) } } };
            Resource resource = new Resource { ResourceMetadata = entry, ResourceBinary = Encoding.UTF8.GetBytes("<letter/>") };

            Assert.ThrowsAny<CommunicationException>(() => runtime.CreateResource(resource));
            // A second wrapper with the default binding reads back what the limited one sent, and
            // exactly one content element means the create went out once.
            RlusRuntimeProxyWrapper reader = new RlusRuntimeProxyWrapper();
            Assert.Single(XElement.Parse(reader.RetrieveResourceByParam("TEMPLATE", "setId", setId)).Elements("content"));

            string id = reader.CreateResource(new Resource { ResourceMetadata = new RegistryEntry { registryEntryDefinitionId = "CDA", slots = new RegistryEntrySlots { slot = new SlotList() } } });
            RegistryEntry version = new RegistryEntry { registryEntryDefinitionId = "CDA", slots = new RegistryEntrySlots { slot = new SlotList { NewSlot("parentAct", new ActRelationship { actId = id }) } } };
            Assert.ThrowsAny<CommunicationException>(() => runtime.UpdateResource(new Resource { ResourceMetadata = version }));
            // The created resource plus the one lost update make 2 versions; a resent update would
            // have made 3.
            Assert.Equal(2, reader.GetResourceVersions(id).Count);
        }
    }
}
