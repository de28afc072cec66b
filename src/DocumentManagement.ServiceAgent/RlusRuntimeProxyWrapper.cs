using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using MinoTia.DocumentManagement.Utilities;
using DataTypes = RLUS.DataTypes;
using RLUS.Proxy;

namespace DocumentManagement.ServiceAgent
{
    /// <summary>
    /// Wraps the RLUS runtime proxy and rebuilds it after a channel fault. Only
    /// CommunicationException is handled, so a TimeoutException, which is not one, passes through
    /// without a rebuild.
    /// </summary>
    public class RlusRuntimeProxyWrapper
    {
        private System.ServiceModel.Channels.Binding binding;
        private System.ServiceModel.EndpointAddress address;
        
        private RLUSRuntimeProxy _proxy;

        public RlusRuntimeProxyWrapper()
        {
            InitializeProxy(null);
        }

        /// <summary>
        /// binding and address are kept for every rebuild. Both must be non-null to be used;
        /// otherwise the proxy is built from configuration.
        /// </summary>
        public RlusRuntimeProxyWrapper(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress address)
        {
            this.address = address;
            this.binding = binding;
            InitializeProxy(null); 
        }

        /// <summary>
        /// Calls made directly through this proxy bypass the fault check and the rebuild.
        /// </summary>
        public RLUSRuntimeProxy Proxy
        {
            get
            {
                return _proxy;
            }
        }

        /// <summary>
        /// Replaces the proxy. The old one is aborted because closing a faulted channel throws. No
        /// explicit Open is done here; a WCF client opens on its first call.
        /// </summary>
        private void InitializeProxy(System.ServiceModel.CommunicationException ex)
        {
            if (ex != null)
            {
                TraceUtil.WriteLine(ex);
            }
            if (_proxy != null)
            {
                TraceUtil.WriteLine("Restarting RLUSRuntimeProxy - old state : [" + _proxy.State + "]");
                _proxy.Abort();
            }
            else
            {
                TraceUtil.WriteLine("Starting RLUSRuntimeProxy");
            }

            // A binding without an address, or the reverse, falls back silently to the configured
            // endpoint.
            if (binding != null && address != null)
            {
                _proxy = new RLUSRuntimeProxy(binding, address);

            }
            else
            {
                _proxy = new RLUSRuntimeProxy();
            }
            
        }

        private void CheckProxy()
        {
            // Only Faulted triggers a rebuild; a Closed proxy is reused as is.
            if (_proxy.State == CommunicationState.Faulted)
            {
                InitializeProxy(null);
            }
        }


        #region IRlusProxy Members

        #region IRLUSRuntime Members
        /// <summary>
        /// This method is used to create a Resource
        /// </summary>
        /// <param name="resource">Resource</param>
        /// <returns>Resource Id</returns>
        /// <exception>
        /// Throws RLUS.Exceptions.AuthenticationException and RLUS.Exceptions.ArgumentNullException
        /// while authentication fails and resource is null respectively
        /// </exception>
        /// <remarks>
        /// The input resource should not be null
        /// </remarks>
        public string CreateResource(DataTypes.Metadata.Resource resource)
        {
            try
            {
                CheckProxy();
                return _proxy.CreateResource(resource);
            }
            catch (CommunicationException ex)
            {
                // A FaultException is an answer from the service, not a broken channel, so it is
                // rethrown without a rebuild.
                if (ex is FaultException)
                {
                    throw;
                }
                // Rebuilt but not retried. If the lost call reached the service, a retry could
                // create a duplicate resource.
                InitializeProxy(ex);
                throw;
            }
        }

        /// <summary>
        /// This method is used to delete a Resource
        /// </summary>
        /// <param name="resourceId">Resource Id</param>
        /// <returns>Success or Failure</returns>
        /// <exception>
        /// Throws RLUS.Exceptions.AuthenticationException and RLUS.Exceptions.ArgumentNullException
        /// while authentication fails and resourceId is null empty respectively
        /// </exception>
        public string DeleteResource(String resourceId)
        {
            try
            {
                CheckProxy();
                return _proxy.DeleteResource(resourceId);
            }
            catch (CommunicationException ex)
            {
                if (ex is FaultException)
                {
                    throw;
                }
                // The delete is retried once; a second failure goes to the caller.
                InitializeProxy(ex);
                return _proxy.DeleteResource(resourceId);
            }
        }
        /// <summary>
        /// This method is used to get the resource versions present for the given user and track the current version
        /// </summary>
        /// <param name="resourceId">Resource Id</param>
        /// <returns>Resource entry list</returns>
        /// <exception>
        /// Throws RLUS.Exceptions.AuthenticationException and RLUS.Exceptions.ArgumentNullException
        /// while authentication fails and resourceId is null respectively
        /// </exception>
        public DataTypes.Metadata.RegistryEntryList GetResourceVersions(System.String resourceId)
        {
            try
            {
                CheckProxy();
                return _proxy.GetResourceVersions(resourceId);
            }
            catch (CommunicationException ex)
            {
                if (ex is FaultException)
                {
                    throw;
                }
                // This is a read, so one retry on the new proxy cannot change state twice.
                InitializeProxy(ex);
                return _proxy.GetResourceVersions(resourceId);
            }
        }


        /// <summary>
        /// Get the Latest RegistryEntry for the resourceId provided
        /// </summary>
        /// <param name="resourceId">ResourceId for which Latest version needs to be retrieved</param>
        /// <param name="targetResourceDefinition">Specifies the Document Type to be retrieved. The possible values are 
        /// Document,Folder,Any</param>
        /// <returns>RegistryEntry</returns>
        /// <exception>
        /// Throws RLUS.Exceptions.AuthenticationException,RLUS.Exceptions.ArgumentNullException and 
        /// RLUS.Exceptions.InvalidArgumentException while authentication fails, if targetResourceDefinition 
        /// is null and if targetResourceDefinition is not one of the possible values respectively
        /// </exception>
        public DataTypes.Metadata.RegistryEntry GetLatestVersion(System.String resourceId, System.String targetResourceDefinition)
        {
            try
            {
                CheckProxy();
                return _proxy.GetLatestVersion(resourceId, targetResourceDefinition);
            }
            catch (CommunicationException ex)
            {
                if (ex is FaultException)
                {
                    throw;
                }
                // Retried once after the rebuild; a second failure goes to the caller.
                InitializeProxy(ex);
                return _proxy.GetLatestVersion(resourceId, targetResourceDefinition);
            }
        }

        /// <summary>
        /// This method is used to locate the resources that matches the query parameters for the given user
        /// </summary>
        /// <param name="query">Query parameters</param>
        /// <returns>Resource Registry Entry list</returns>
        /// <exception>
        /// Throws RLUS.Exceptions.AuthenticationException, RLUS.Exceptions.ArgumentNullException and
        /// RLUS.Exceptions.InvalidArgumentException while authentication fails, 
        /// query is null or source query doesn't match the expected equivalent class
        /// </exception>
        public DataTypes.Metadata.RegistryEntryList LocateResourceByParam(DataTypes.Query.LocateResource query)
        {
            try
            {
                CheckProxy();
                return _proxy.LocateResourceByParam(query);
            }
            catch (CommunicationException ex)
            {
                if (ex is FaultException)
                {
                    throw;
                }
                // Retried once after the rebuild; a second failure goes to the caller.
                InitializeProxy(ex);
                return _proxy.LocateResourceByParam(query);
            }
        }

        /// <summary>
        /// This is used to retrieve the content of the corresponding resource for a user
        /// </summary>
        /// <param name="resourceId">Resource Id</param>
        /// <returns>Resource content</returns>
        /// <exception>
        /// Throws RLUS.Exceptions.AuthenticationException and RLUS.Exceptions.ArgumentNullException 
        /// while authentication fails or resourceId is null respectively
        /// </exception>
        public byte[] RetrieveResource(System.String resourceId)
        {
            try
            {
                CheckProxy();
                return _proxy.RetrieveResource(resourceId);
            }
            catch (CommunicationException ex)
            {
                if (ex is FaultException)
                {
                    throw;
                }
                // Retried once after the rebuild; a second failure goes to the caller.
                InitializeProxy(ex);
                return _proxy.RetrieveResource(resourceId);
            }
        }

        /// <summary>
        /// This method is used to retrieve the resources that matches the query parameters for the corresponding user.
        /// </summary>
        /// <param name="resourceSemantic">resource semantic type</param>
        /// <param name="querySemantic">query semantic type</param>
        /// <param name="query">query</param>
        /// <returns>resource semantic type based XML array</returns>
        /// <exception>
        /// Throws RLUS.Exceptions.AuthenticationException and RLUS.Exceptions.ArgumentNullException
        /// while authentication fails and any input is null respectively
        /// </exception>
        public String RetrieveResourceByParam(System.String resourceSemantic, System.String querySemantic, 
            System.String query)
        {
            try
            {
                CheckProxy();
                return _proxy.RetrieveResourceByParam(resourceSemantic, querySemantic, query);
            }
            catch (CommunicationException ex)
            {
                if (ex is FaultException)
                {
                    throw;
                }
                // Retried once after the rebuild; a second failure goes to the caller.
                InitializeProxy(ex);
                return _proxy.RetrieveResourceByParam(resourceSemantic, querySemantic, query);
            }
        }

        /// <summary>
        /// This is used to update the resource for a given user. If the targetVersion attribute
        /// of the resource is specified then the Target Version Existing flag is set in the 
        /// registry entry resource metadata
        /// </summary>
        /// <param name="resource">Resource to be updated</param>
        /// <returns>Resource Id of the updated resource</returns>
        /// <exception>
        /// Throws RLUS.Exceptions.AuthenticationException and RLUS.Exceptions.ArgumentNullException
        /// while authentication fails or resource is null respectively
        /// </exception>
        public string UpdateResource(DataTypes.Metadata.Resource resource)
        {
            try
            {
                CheckProxy();
                return _proxy.UpdateResource(resource);
            }
            catch (CommunicationException ex)
            {
                if (ex is FaultException)
                {
                    throw;
                }
                // As with CreateResource, the proxy is rebuilt but the update is not repeated, so
                // the caller sees the communication error.
                InitializeProxy(ex);
                throw;
            }
        }

        #endregion

        #endregion
    }
}
