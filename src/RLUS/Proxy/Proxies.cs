/*
 * WCF client proxies for the two RLUS services. RlusEndpoint builds a basic HTTP binding with
 * message and reader limits raised to their maxima, and an address made by appending the service
 * file name to the environment setting. Each proxy method forwards unchanged to ClientBase's
 * Channel, so faults and communication errors surface as exceptions to the caller.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using RLUS.DataTypes.Metadata;
using RLUS.DataTypes.Query;

namespace RLUS.Proxy
{
    /// <summary>The RLUS server's endpoints: its base address is the setting RLUS_URL (an environment variable).</summary>
    internal static class RlusEndpoint
    {
        internal static Binding Binding()
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            // The default limit is 65536 bytes; int.MaxValue lets large document binaries arrive
            // whole.
            binding.MaxReceivedMessageSize = int.MaxValue;
            // Max quotas lift the reader's limits on array length, string length and depth, which
            // large base64 content would exceed.
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
            return binding;
        }

        internal static EndpointAddress Address(string service)
        {
            // Plain concatenation, so the setting needs a trailing slash: .../rlus/ gives
            // .../rlus/RLUSRuntime.svc. Read on each call, so a change takes effect for the next
            // proxy; if unset, the address is just the file name, which is not an absolute URI and
            // fails.
            return new EndpointAddress(Environment.GetEnvironmentVariable("RLUS_URL") + service);
        }
    }

    public class RLUSRuntimeProxy : ClientBase<IRLUSRuntime>, IRLUSRuntime
    {
        public RLUSRuntimeProxy()
            : base(RlusEndpoint.Binding(), RlusEndpoint.Address("RLUSRuntime.svc"))
        {
        }

        /// <summary>
        /// Lets a caller supply its own binding and address and skip the environment setting.
        /// </summary>
        public RLUSRuntimeProxy(Binding binding, EndpointAddress address)
            : base(binding, address)
        {
        }

        /// <summary>
        /// ClientBase creates and opens Channel on first use; each call is a synchronous
        /// request-reply.
        /// </summary>
        public string CreateResource(Resource resource) { return Channel.CreateResource(resource); }
        public string DeleteResource(string resourceId) { return Channel.DeleteResource(resourceId); }
        public RegistryEntryList GetResourceVersions(string resourceId) { return Channel.GetResourceVersions(resourceId); }
        public RegistryEntry GetLatestVersion(string resourceId, string targetResourceDefinition) { return Channel.GetLatestVersion(resourceId, targetResourceDefinition); }
        public RegistryEntryList LocateResourceByParam(LocateResource query) { return Channel.LocateResourceByParam(query); }
        public byte[] RetrieveResource(string resourceId) { return Channel.RetrieveResource(resourceId); }
        public string RetrieveResourceByParam(string resourceSemantic, string querySemantic, string query) { return Channel.RetrieveResourceByParam(resourceSemantic, querySemantic, query); }
        public string UpdateResource(Resource resource) { return Channel.UpdateResource(resource); }
    }

    /// <summary>
    /// Has only the parameterless constructor, so its address always comes from the environment
    /// setting.
    /// </summary>
    public class RLUSAdministrativeProxy : ClientBase<IRLUSAdministrative>, IRLUSAdministrative
    {
        public RLUSAdministrativeProxy()
            : base(RlusEndpoint.Binding(), RlusEndpoint.Address("RLUSAdministrative.svc"))
        {
        }

        public string CreateRLUSEntry(RegistryEntry resourceMetadata) { return Channel.CreateRLUSEntry(resourceMetadata); }
        public string DeleteRLUSEntry(string resourceId) { return Channel.DeleteRLUSEntry(resourceId); }
        public string UpdateRLUSEntry(RegistryEntry resourceMetadata) { return Channel.UpdateRLUSEntry(resourceMetadata); }
    }
}
