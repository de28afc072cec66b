// How to call the library: browse the report layouts beside this program through LocalSystemServiceAgent,
// then keep a user's folders and documents in RLUS through RlusServiceAgent.
// Start the RLUS server (or its stand-in, see README) first, and set RLUS_URL to its address.
using System;
using System.Text;
using DocumentManagement.ServiceAgent;
using MinoTia.DocumentManagement;
using MinoTia.HL7.ITS;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // Who works, and for whom.
            DMContext context = new DMContext();
            context.UserID = new II("2.16.840.1.113883.3.1", "dr.smith");
            context.DomainID = new II("2.16.840.1.113883.3.2", "general-hospital");
            context.EisDomainID = "EIS";
            context.PatientId = new II("2.16.840.1.113883.3.3", "patient-0042");

            // The report layouts under ReportsRepository/CDA beside this program (this project ships a small one).
            IFileSystemServiceAgent reports = new LocalSystemServiceAgent();
            IFolder reportsRoot = reports.GetRoot(context, RecordTargetType.User);
            foreach (IFolder folder in reports.GetFolders(context, reportsRoot))
                foreach (IFile report in reports.GetFiles(context, folder, "Report"))
                    Console.WriteLine(reportsRoot.Name + "/" + folder.Name + "/" + report.Name + " (" + report.Size + " bytes)");

            IFileSystemServiceAgent rlus = new RlusServiceAgent();

            // The user's root folder: created on the first call, found on the next ones.
            IFolder root = rlus.GetRoot(context, RecordTargetType.User);
            Console.WriteLine("Root: " + root.Name);

            // A folder in it, and a document in that folder.
            Folder letters = new Folder { Name = "Letters" };
            rlus.Insert(context, letters, root);
            File referral = new File { Name = "Referral", ItemType = "CDA", Data = Encoding.UTF8.GetBytes("<ClinicalDocument>Referral to cardiology</ClinicalDocument>") };
            rlus.Insert(context, referral, letters);

            // Load the folder's content from RLUS, list it, and read a document's content back.
            rlus.Refresh(context, letters);
            foreach (IItem item in letters.Items)
                Console.WriteLine("  " + letters.Name + "/" + item.Name + " (" + item.ItemType + ", created " + item.CreationTime + ")");

            IFile document = (IFile)letters.Items[0];
            rlus.GetFileData(document);
            Console.WriteLine("Content: " + Encoding.UTF8.GetString(document.Data));
        }
    }
}
