using System;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using DocumentManagement.ServiceAgent;
using MinoTia.DocumentManagement;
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
            Assert.Equal(CommunicationState.Closed, failedRuntime.State);
            Assert.Equal(CommunicationState.Closed, failedAdministrative.State);

            DMContext context = NewContext();
            Template template = new Template { Name = "Letter", Data = Encoding.UTF8.GetBytes("<letter/>") };
            string setId = Guid.NewGuid().ToString();
            template.Properties["setId"] = setId;
            Agent.Insert(context, template, Agent.GetRoot(context, RecordTargetType.User));

            XElement contents = XElement.Parse(runtime.RetrieveResourceByParam("TEMPLATE", "setId", setId));
            Assert.Equal(new[] { "<letter/>" }, contents.Elements("content").Select(c => c.Value));
            Assert.Equal(36, administrative.CreateRLUSEntry(RootEntry(NewPatientId(), null)).Length);
        }
    }
}
