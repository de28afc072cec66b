/*
 * Guard checks for folder and item operations in the service agent; each returns quietly when its
 * rule holds and throws ServiceAgentException with a resource message otherwise, so callers run
 * them before acting.
 */
using System.ServiceModel;

using MinoTia.Utilities;
using MinoTia.DocumentManagement.ServiceAgent.Exceptions;
using Resources = MinoTia.DocumentManagement.ServiceAgent.Properties.Resources;

namespace MinoTia.DocumentManagement.ServiceAgent.Utilities
{
    public class GuardSA : Guard
    {
        public static void IsDestinationSubfolderOfSource(IFolder source, IFolder destination)
        {
            // Walks from the destination's parent up to the root, so the destination itself is
            // never compared; IsDestinationSameAsSource covers that case.
            for (IFolder parent = destination.Parent; parent != null; parent = parent.Parent)
            {
                if (parent.Id == source.Id)
                    throw new ServiceAgentException(Resources.ERROR_IsSubfolder);
            }
        }

        public static void IsDestinationSameAsSource(IFolder source, IFolder destination)
        {
            if (source.Id == destination.Id)
                throw new ServiceAgentException(Resources.ERROR_IsSame);
        }

        public static void IsTrue(bool expression, string message)
        {
            // Throws when expression is true, so callers pass the failing condition.
            if (expression) 
                throw new ServiceAgentException(message);
        }

        public static void IsReadOnly(IItem item)
        {
            // Bitwise test, so any attribute set that includes ReadOnly fails.
            if ((item.Attributes & Metadata.ItemAttributes.ReadOnly) == Metadata.ItemAttributes.ReadOnly)
            {
                string message = (item is IFile) ?
                    Resources.ERROR_ReadOnlyFile : Resources.ERROR_ReadOnlyFolder;

                throw new ServiceAgentException(string.Format(message, item.Name));
            }
        }

        public static void HasChild(string childName, IFolder parent)
        {
            // A null Items list counts as having no children.
            if (parent.Items != null)
            {
                foreach (IItem item in parent.Items)
                {
                    // Names match ignoring case, e.g. "Report" and "REPORT"; the message is
                    // formatted with the parent's name.
                    if (item.Name.ToLower() == childName.ToLower())
                        throw new ServiceAgentException(string.Format(Resources.ERROR_HasChild, parent.Name));
                }
            }
        }
    }
}
