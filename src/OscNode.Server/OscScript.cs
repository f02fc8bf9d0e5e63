/*
 * A script is a list of trimmed text lines, read from the element's CDATA on Load and written back
 * the same way on Save. Running it prints lines starting with "#" as notes, skips empty lines, and
 * parses every other line as an OSC packet that is invoked on the shared address manager. Binding
 * an enabled script runs it once straight away.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Rug;
using Rug.Loading;
using Rug.Osc;
using Rug.Osc.Connection;
using Rug.Osc.Reflection;

namespace OscNode.Server
{
    [Name("Script")]
    public class OscScript : ObjectBase
    {
        [OscMember]
        [NonLoadable]
        public string[] Lines { get; set; }

        public override void Bind()
        {
            base.Bind();

            // A disabled script is still bound by the base class but is not run.
            if (Enabled == false)
                return;

            Run();
        }

        public override void Load(LoadContext context, XElement node)
        {
            base.Load(context, node);

            List<string> lines = new List<string>();

            using (StringReader reader = new StringReader(node.ReadCData(null)))
            {
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    // Trimming happens here, so an indented note such as "  # cue" still starts
                    // with "#" when Run checks it.
                    lines.Add(line.Trim());
                }                
            }

            Lines = lines.ToArray();
        }

        [OscMethod("/.", "Execute the script")]
        public void Run()
        {
            foreach (var line in Lines)
            {
                if (line.StartsWith("#"))
                {
                    OscConnection.Reporter.PrintEmphasized(Direction.Action, Name.OscAddress, line);
                    continue;
                }

                if (line.Length == 0)
                    continue;

                // A line that fails to parse, or whose invocation throws, is reported and skipped;
                // the remaining lines still run.
                if (OscPacket.TryParse(line, out OscPacket packet) == false)
                {
                    OscConnection.Reporter.PrintError(Direction.Action, Name.OscAddress, $"Could not parse osc packet \"{line}\"");
                }
                else
                {
                    try
                    {
                        OscConnection.OscAddressManager.Invoke(packet);
                    }
                    catch (System.Exception e)
                    {
                        OscConnection.Reporter.PrintException(e, "Exception while running script");
                    }
                }
            }
        }

        public override void Save(LoadContext context, XElement element)
        {
            base.Save(context, element);

            var text = new System.Text.StringBuilder();
            
            foreach (var line in Lines)
            {
                // Each line is followed by a newline, so the reader in Load splits the text back
                // into the same lines.
                text.AppendLine(line);
            }

            element.AppendCData(null, text.ToString());
        }
    }
}
