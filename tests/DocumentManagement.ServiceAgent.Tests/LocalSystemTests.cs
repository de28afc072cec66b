/*
 * Exercises the file-system agent against a ReportsRepository directory beside the entry assembly.
 * While that directory is absent, GetRoot fails. Once a CDA/Cardiology tree holding one report and
 * one text file exists, the root, its folder and its report file are browsed from it. The test
 * builds the tree itself and deletes it at the end, so it needs write access beside the running
 * program.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using DocumentManagement.ServiceAgent;
using MinoTia.DocumentManagement;
using Xunit;

namespace DocumentManagement.ServiceAgent.Tests
{
    public class LocalSystemTests
    {
        [Fact]
        public void BrowsesTheReportRepositoryBesideTheProgram()
        {
            string repository = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ReportsRepository");
            // Any tree left over from an earlier run is removed first, so the missing-directory
            // case below holds on every run.
            if (Directory.Exists(repository))
                Directory.Delete(repository, true);
            LocalSystemServiceAgent agent = new LocalSystemServiceAgent();
            DMContext context = new DMContext();
            Assert.Throws<DirectoryNotFoundException>(() => agent.GetRoot(context, RecordTargetType.User));

            string cardiology = Path.Combine(repository, "CDA", "Cardiology");
            Directory.CreateDirectory(cardiology);
            System.IO.File.WriteAllText(Path.Combine(cardiology, "Echo.rdlc"), "<Report/>");
            System.IO.File.WriteAllText(Path.Combine(cardiology, "notes.txt"), "not a report");
            try
            {
                IFolder root = agent.GetRoot(context, RecordTargetType.User);
                Assert.Equal("Reports", root.Name);
                Assert.Equal(root.Id, agent.GetRoots(context, RecordTargetType.User, false).Single().Id);

                IFolder folder = agent.GetFolders(context, root).Single();
                Assert.Equal("Cardiology", folder.Name);
                Assert.Same(root, folder.Parent);

                // The "Report" filter leaves notes.txt out, so Single sees only Echo.rdlc.
                IFile report = agent.GetFiles(context, folder, "Report").Single();
                Assert.Equal("Echo.rdlc", report.Name);
                // 9 is the byte length of the nine ASCII characters "<Report/>" written above.
                Assert.Equal(9, report.Size);
                Assert.Equal(Path.Combine("Cardiology", "Echo"), report.Properties["REL_FILE_NAME"]);
            }
            finally
            {
                Directory.Delete(repository, true);
            }
        }
    }
}
