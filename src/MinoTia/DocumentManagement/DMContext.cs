using System.Collections.Generic;
using MinoTia.HL7.ITS;

namespace MinoTia.DocumentManagement
{
    /// <summary>Who works, for whom and in which encounter: the context of every service agent call.</summary>
    public class DMContext
    {
        public II UserID { get; set; }
        public II DomainID { get; set; }
        public string EisDomainID { get; set; }
        public string OrganizationName { get; set; }
        public II PatientId { get; set; }
        public II OrganizationId { get; set; }
        public List<II> RecordTargetList { get; set; }
        public Encounter Encounter { get; set; }
    }

    public class Encounter
    {
        public List<II> id;
        public IVL_TS effectiveTime;
    }
}
