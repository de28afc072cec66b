using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using MinoTia.DocumentManagement.Utilities;
using DataTypes = RLUS.DataTypes;
using RLUS.Proxy;
using System.Diagnostics;

namespace DocumentManagement.ServiceAgent
{
    /// <summary>
    /// Wraps the RLUS administrative proxy and rebuilds it after a channel fault, so one broken
    /// channel does not fail every later call.
    /// </summary>
    public class RlusAdministrativeProxyWrapper
    {
        private RLUSAdministrativeProxy _proxy;

        public RlusAdministrativeProxyWrapper()
        {
            // The channel is opened at construction, so a connection failure is thrown from the
            // constructor.
            InitializeProxy(null);
        }

        /// <summary>
        /// Calls made directly through this proxy skip the fault check and the rebuild.
        /// </summary>
        public RLUSAdministrativeProxy Proxy
        {
            get
            {
                return _proxy;
            }
        }

        /// <summary>
        /// Replaces the proxy. A passed exception is only logged. The old proxy is aborted, not
        /// closed, because closing a faulted WCF channel throws.
        /// </summary>
        private void InitializeProxy(System.ServiceModel.CommunicationException ex)
        {
            if (ex != null)
            {
                TraceUtil.WriteLine(ex);
            }
            if (_proxy != null)
            {
                TraceUtil.WriteLine("Restarting RLUSAdministrativeProxy - old state : [" + _proxy.State + "]");
                _proxy.Abort();
            }
            else
            {
                TraceUtil.WriteLine("Starting RLUSAdministrativeProxy");
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            _proxy = new RLUSAdministrativeProxy();
            _proxy.Open();

            sw.Stop();
            TraceUtil.WriteLine(string.Format("RLUSAdministrativeProxy started. Elapsed: {0:#,###} ms",
                sw.ElapsedMilliseconds));
        }

        private void CheckProxy()
        {
            // Only the Faulted state triggers a rebuild; a Closed proxy is used as is.
            if (_proxy.State == CommunicationState.Faulted)
            {
                InitializeProxy(null);
            }
        }


        #region IRlusProxy Members
        #region IRLUSAdministrative Members
        /// <summary>
        /// This method is used to create a Resource entry in RLUS
        /// </summary>
        /// <param name="resourceMetadata">Registry Entry</param>
        /// <returns>Resource Id</returns>
        /// <exception cref="RLUS.Exceptions.AuthenticationException">Throws while authentication fails for the corresponding
        /// user</exception>
        /// <exception cref="RLUS.Exceptions.ArgumentNullException">Throws while Resource Metadata is null</exception>
        /// <exception cref="RLUS.Exceptions.InvalidArgumentException">Throws while Resource Metadata is empty</exception>
        public String CreateRLUSEntry(DataTypes.Metadata.RegistryEntry resourceMetadata)
        {
            try
            {
                CheckProxy();
                return _proxy.CreateRLUSEntry(resourceMetadata);
            }
            catch (CommunicationException ex)
            {
                // FaultException is a CommunicationException, but it means the service answered,
                // so the channel is still usable and is not rebuilt.
                if (ex is FaultException)
                {
                    throw;
                }
                // The proxy is rebuilt but the call is not repeated. If the first attempt reached
                // the service, a retry could create a second entry.
                InitializeProxy(ex);
                throw;
            }

        }

        /// <summary>
        /// This method is used to delete a Resource entry in RLUS
        /// </summary>
        /// <param name="resourceId">Resource Id</param>
        /// <returns>Status - Success or Failure</returns>
        /// <exception cref="RLUS.Exceptions.AuthenticationException">Throws while authentication fails for the corresponding
        /// user</exception>
        /// <exception cref="RLUS.Exceptions.ArgumentNullException">Throws while Resource Id is null</exception>
        /// <exception cref="RLUS.Exceptions.InvalidArgumentException">Throws while Resource Id is empty</exception>
        public String DeleteRLUSEntry(String resourceId)
        {
            try
            {
                CheckProxy();
                return _proxy.DeleteRLUSEntry(resourceId);
            }
            catch (CommunicationException ex)
            {
                if (ex is FaultException)
                {
                    throw;
                }
                // The delete is retried once on the fresh proxy. A second failure goes to the
                // caller.
                InitializeProxy(ex);
                return _proxy.DeleteRLUSEntry(resourceId);
            }
        }

        /// <summary>
        /// This method is used to update a resource entry in RLUS
        /// </summary>
        /// <param name="resourceMetadata">Registry Entry</param>
        /// <returns>Status - Success or Failure</returns>
        /// <exception cref="RLUS.Exceptions.AuthenticationException">Throws while authentication fails for the corresponding
        /// user</exception>
        /// <exception cref="RLUS.Exceptions.ArgumentNullException">Throws while Resource Metadata is null</exception>
        /// <exception cref="RLUS.Exceptions.InvalidArgumentException">Throws while Resource Metadata is empty</exception>
        public String UpdateRLUSEntry(DataTypes.Metadata.RegistryEntry resourceMetadata)
        {
            try
            {
                CheckProxy();
                return _proxy.UpdateRLUSEntry(resourceMetadata);
            }
            catch (CommunicationException ex)
            {
                if (ex is FaultException)
                {
                    throw;
                }
                // The update is retried once on the fresh proxy. A second failure goes to the
                // caller.
                InitializeProxy(ex);
                return _proxy.UpdateRLUSEntry(resourceMetadata);
            }
        }
        #endregion
        #endregion
    }
}
