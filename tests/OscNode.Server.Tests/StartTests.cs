/*
 * Starts a Node from a file path instead of inline content. The shipped OscNode.xml, copied to a
 * temp path, must load and close with 0. A missing, truncated, badly typed or unknown-element file
 * must end the program with 1 and leave a matching report in Node.Output.
 */
using System.IO;
using Xunit;

namespace OscNode.Server.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheShippedFileLoadsAndTheNodeRunsUntilSysClose()
        {
            string file = Path.Combine(Path.GetTempPath(), "OscNodeShipped.xml");
            // The copy overwrites any earlier copy, so repeated runs start from the shipped
            // content.
            File.Copy(Path.Combine(System.AppContext.BaseDirectory, "OscNode.xml"), file, true);

            using (Node node = new Node(null, file: file))
            {
                node.Ready();

                Assert.Contains($"Loaded OscNode file \"{file}\".", Node.Output);
                Assert.Equal(0, node.Close());
            }
        }

        /// <summary>
        /// Null content means no file at all, giving the not-found report. The other cases are
        /// truncated XML, an int that can't be parsed, and an unknown element.
        /// </summary>
        [Theory]
        [InlineData(null, "not found.")]
        [InlineData("<Host><Tick", "Exception while loading")]
        [InlineData("<Host><Tick Interval=\"abc\" /></Host>", "Could not read \"abc\" as int.")]
        [InlineData("<Host><Bogus /></Host>", "Unknown element \"Bogus\".")]
        public void AFileThatDoesNotLoadIsReportedAndEndsTheProgramWithOne(string content, string report)
        {
            string file = Path.Combine(Path.GetTempPath(), "OscNodeBad.xml");
            // File.Delete does not throw when the file is absent. It clears any earlier case's
            // content so the null case really has no file.
            File.Delete(file);

            if (content != null)
            {
                File.WriteAllText(file, content);
            }

            using (Node node = new Node(null, file: file))
            {
                // Ready is not called, because the node is expected to end on its own with exit
                // code 1.
                Assert.Equal(1, node.ExitCode());
                Assert.Contains(report, Node.Output);
            }
        }
    }
}
