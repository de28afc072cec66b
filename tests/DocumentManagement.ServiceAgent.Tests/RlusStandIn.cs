using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using DocumentManagement.ServiceAgent;
using Microsoft.AspNetCore.Builder;
using MinoTia.DocumentManagement;
using MinoTia.HL7.ITS;
using RLUS.DataTypes.Metadata;
using RlusServer;
using Xunit;

// One RLUS stand-in serves every test, and one test stops it for a while: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DocumentManagement.ServiceAgent.Tests
{
    /// <summary>Starts the RLUS stand-in (stubs/RlusServer) on a free loopback port and points RLUS_URL at it.</summary>
    internal static class RlusStandIn
    {
        /// <summary>
        /// The store also serves as the lock object, and it outlives Stop so a restart serves the
        /// same entries.
        /// </summary>
        private static readonly RlusStore _store = new RlusStore();
        private static WebApplication _app;
        private static string _url;

        public static void Start()
        {
            lock (_store)
            {
                // Start does nothing while the host runs, so every test constructor may call it.
                if (_app != null)
                    return;
                // The URL is chosen only on the first start; later starts reuse it so RLUS_URL and
                // existing channels stay valid.
                if (_url == null)
                {
                    // Port 0 makes the system pick a free loopback port, and the listener is
                    // stopped at once so the host can bind that port.
                    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    _url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
                    listener.Stop();
                    Environment.SetEnvironmentVariable("RLUS_URL", _url);
                }
                _app = RlusHost.Build(_url, _store);
                _app.StartAsync().GetAwaiter().GetResult();
            }
        }

        public static void Stop()
        {
            lock (_store)
            {
                _app.StopAsync().GetAwaiter().GetResult();
                // Clearing the host lets the next Start build a new one on the same URL.
                _app = null;
            }
        }
    }

    /// <summary>The tests that go through RLUS: each makes its own user, organization and patient.</summary>
    public abstract class RlusTests
    {
        protected readonly RlusServiceAgent Agent = new RlusServiceAgent();

        protected RlusTests()
        {
            RlusStandIn.Start();
        }

        protected static DMContext NewContext()
        {
            DMContext context = new DMContext();
            context.UserID = new II("2.16.840.1.113883.3.1", Guid.NewGuid().ToString());
            context.DomainID = new II("2.16.840.1.113883.3.2", Guid.NewGuid().ToString());
            // Each context gets new user, domain and patient ids, so no two tests share roots or
            // folders.
            context.PatientId = NewPatientId();
            context.EisDomainID = "EIS";
            return context;
        }

        protected static II NewPatientId()
        {
            return new II("2.16.840.1.113883.3.3", Guid.NewGuid().ToString());
        }

        /// <summary>A root folder made elsewhere; received when its creator carries a role class code.</summary>
        protected static RegistryEntry RootEntry(II recordTarget, string roleClassCode)
        {
            RegistryEntry entry = new RegistryEntry();
            entry.registryEntryDefinitionId = "FOLDER";
            entry.creator = new Participant { id = new II("2.16.840.1.113883.3.9", "sender") };
            // With null the creator carries no role class code, and the entry counts as the record
            // target's own root.
            if (roleClassCode != null)
                entry.creator.roleClassCode = new CV { code = roleClassCode };
            entry.slots = new RegistryEntrySlots { slot = new SlotList { NewSlot("title", "Received"), NewSlot("recordTarget", new Participant { id = recordTarget }) } };
            return entry;
        }

        protected static Slot NewSlot(string name, object value)
        {
            // Each slot holds its one value in a single-item list.
            return new Slot { name = name, slotValues = new SlotValueType { Item = new List<object> { value } } };
        }

        /// <summary>A patient folder with its content loaded, under a new patient root.</summary>
        protected IFolder NewFolder(DMContext context, string name)
        {
            IFolder root = Agent.GetRoot(context, RecordTargetType.Patient);
            Agent.Refresh(context, root);
            Folder folder = new Folder { Name = name };
            Agent.Insert(context, folder, root);
            Agent.Refresh(context, folder);
            return folder;
        }

        protected IFile InsertDocument(DMContext context, IFolder folder, string name, string itemType, string data)
        {
            File document = new File { Name = name, ItemType = itemType, Data = System.Text.Encoding.UTF8.GetBytes(data) };
            Agent.Insert(context, document, folder);
            return document;
        }
    }
}
