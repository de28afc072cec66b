/*
 * Declares the delegate that supplies the II record target for a given DMContext.
 */
using MinoTia.HL7.ITS;
using MinoTia.DocumentManagement;
using MinoTia.Utilities;

namespace DocumentManagement.ServiceAgent
{
    public delegate II GetRecordTargetDelegate(DMContext context);
}
