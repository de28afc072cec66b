// Stand-in for the permission service's client (MinoTia.Security.ResourceSecurityProperties), which can't be had here.
// It does not call any permission service: it records each resource's owner in this process's memory
// and copies it from one resource to another.
using System.Collections.Concurrent;

namespace MinoTia.Security.ResourceSecurityProperties
{
    public class SecurityProperties
    {
        private static readonly ConcurrentDictionary<string, string> _owners = new ConcurrentDictionary<string, string>();

        public void SetOwner(string resourceType, string domain, string resourceId, string owner)
        {
            _owners[Key(resourceType, domain, resourceId)] = owner;
        }

        public void CopyPermissions(string sourceType, string sourceDomain, string sourceId,
            string destinationType, string destinationDomain, string destinationId)
        {
            string owner = GetOwner(sourceType, sourceDomain, sourceId);
            if (owner != null)
                _owners[Key(destinationType, destinationDomain, destinationId)] = owner;
        }

        public string GetOwner(string resourceType, string domain, string resourceId)
        {
            string owner;
            return _owners.TryGetValue(Key(resourceType, domain, resourceId), out owner) ? owner : null;
        }

        private static string Key(string resourceType, string domain, string resourceId)
        {
            return resourceType + "|" + domain + "|" + resourceId;
        }
    }
}
