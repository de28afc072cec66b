/*
 * WCF service contracts for RLUS: the runtime one creates, deletes, versions, locates, retrieves
 * and updates resources, and the administrative one creates, deletes and updates registry entries
 * alone. The proxies implement both over channels.
 */
using System.ServiceModel;
using RLUS.DataTypes.Fault;
using RLUS.DataTypes.Metadata;
using RLUS.DataTypes.Query;

namespace RLUS.Proxy
{
    [ServiceContract]
    public interface IRLUSRuntime
    {
        [OperationContract]
        [FaultContract(typeof(RootFolderExists))]
        string CreateResource(Resource resource);

        [OperationContract]
        string DeleteResource(string resourceId);

        [OperationContract]
        RegistryEntryList GetResourceVersions(string resourceId);

        /// <summary>
        /// Returns one registry entry rather than a list, for the resource id and the given target
        /// definition.
        /// </summary>
        [OperationContract]
        RegistryEntry GetLatestVersion(string resourceId, string targetResourceDefinition);

        /// <summary>
        /// Runs a MetadataQuery and returns the matching registry entries.
        /// </summary>
        [OperationContract]
        RegistryEntryList LocateResourceByParam(LocateResource query);

        [OperationContract]
        byte[] RetrieveResource(string resourceId);

        [OperationContract]
        string RetrieveResourceByParam(string resourceSemantic, string querySemantic, string query);

        [OperationContract]
        string UpdateResource(Resource resource);
    }

    [ServiceContract]
    public interface IRLUSAdministrative
    {
        [OperationContract]
        string CreateRLUSEntry(RegistryEntry resourceMetadata);

        [OperationContract]
        string DeleteRLUSEntry(string resourceId);

        [OperationContract]
        string UpdateRLUSEntry(RegistryEntry resourceMetadata);
    }
}
