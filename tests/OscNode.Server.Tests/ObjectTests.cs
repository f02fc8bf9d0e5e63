/*
 * Tests the object server end to end through a running Node. Each test builds a Node from an XML
 * fragment of objects and calls Ready. It then talks to the node through Client and checks the
 * replies, the text collected in Node.Output, or the file written by /sys/save. Errors come back
 * on /error. For a member, the reply carries the member's address and then the message; for an
 * unknown address, it carries only the message.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Rug.Loading;
using Rug.Osc;
using Xunit;

namespace OscNode.Server.Tests
{
    public class ObjectTests
    {
        /// <summary>
        /// This is a disabled Tick at /tick with interval 20 and a Noise at /noise timed by it.
        /// Because the tick starts disabled, /noise/output pulses don't mix with replies until a
        /// test sets /tick/enabled.
        /// </summary>
        private const string TickAndNoise = "<Meta /><Tick Name=\"/tick\" Interval=\"20\" Enabled=\"false\" /><Noise Name=\"/noise\" TimingSource=\"/tick\" />";

        [Fact]
        public void StateSendsTheMembersAndValuesOfEveryObjectOrOfOne()
        {
            using (Node node = new Node(TickAndNoise))
            {
                node.Ready();

                node.Client.Send("/state");
                // Collection stops at the first /noise/timingSource message, so /tick/interval
                // must arrive before it in the full state dump.
                var all = node.Client.Receive(message => message.Address == "/noise/timingSource");

                Assert.Contains(all, message => message.Address == "/tick/interval" && (int)message[0] == 20);
                Assert.Contains(all, message => message.Address == "/noise/timingSource" && (string)message[0] == "/tick");

                node.Client.Send("/noise/state");
                // Collection stops at /noise/name, and the second assert then requires every
                // message up to that point to belong to /noise.
                var noise = node.Client.Receive(message => message.Address == "/noise/name", 1000);

                Assert.Contains(noise, message => message.Address == "/noise/enabled");
                Assert.DoesNotContain(noise, message => message.Address.StartsWith("/noise") == false);
            }
        }

        [Fact]
        public void MembersAreSetWithArgumentsAndSentBackWithout()
        {
            using (Node node = new Node(TickAndNoise))
            {
                node.Ready();

                // A message with an argument sets the member. Asking without arguments reads it
                // back, here 50 in place of the 20 from TickAndNoise.
                node.Client.Send("/tick/interval", 50);
                Assert.Equal(new object[] { "/tick/interval", 50 }, node.Client.Ask("/tick/interval"));
                // TickAndNoise gives the Noise no Enabled attribute, so this expects enabled to
                // default to true.
                Assert.Equal(new object[] { "/noise/enabled", true }, node.Client.Ask("/noise/enabled"));

                // An address with no object gives a two-part error. The member errors below give
                // three parts, with the member's address second.
                Assert.Equal(new object[] { "/error", "No object found at address \"/nothing/here\"." }, node.Client.Ask("/nothing/here"));
                Assert.Equal(new object[] { "/error", "/tick/interval", "Argument 0 is string expected int." }, node.Client.Ask("/tick/interval", "fifty"));
                Assert.Equal(new object[] { "/error", "/version", "Member is read only." }, node.Client.Ask("/version", "2.0"));
                // /noise/output takes eight floats, as the pulse test shows, so a single float is
                // too few.
                Assert.Equal(new object[] { "/error", "/noise/output", "Too few arguments." }, node.Client.Ask("/noise/output", 1f));
            }
        }

        [Fact]
        public void PatternsReachEveryMemberTheyMatch()
        {
            using (Node node = new Node("<Tick Name=\"/t1\" Interval=\"1000\" Enabled=\"false\" /><Tick Name=\"/t2\" Interval=\"1000\" Enabled=\"false\" /><Tick Name=\"/t3\" Interval=\"1000\" Enabled=\"false\" />"))
            {
                node.Ready();

                // [12] matches t1 and t2, {t1,t3} matches those two alternatives, ? matches any
                // one character, and * matches every name.
                node.Client.Send("/t[12]/interval", 5);
                node.Client.Send("/{t1,t3}/enabled", true);
                node.Client.Send("/t?/interval");
                // The predicate never matches, so the call returns whatever arrived within its 500
                // limit. ToDictionary throws on a repeated address, so each matched member must
                // reply once.
                var intervals = node.Client.Receive(message => false, 500).Where(message => message.Address.EndsWith("/interval")).ToDictionary(message => message.Address, message => message[0]);
                node.Client.Send("/*/enabled");
                var enabled = node.Client.Receive(message => false, 500).Where(message => message.Address.EndsWith("/enabled")).ToDictionary(message => message.Address, message => message[0]);

                // Only t1 and t2 got 5 from /t[12]/interval, so t3 keeps 1000. t2 was outside
                // {t1,t3}, so it keeps Enabled="false" from the XML.
                Assert.Equal(new object[] { 5, 5, 1000 }, new[] { intervals["/t1/interval"], intervals["/t2/interval"], intervals["/t3/interval"] });
                Assert.Equal(new object[] { true, false, true }, new[] { enabled["/t1/enabled"], enabled["/t2/enabled"], enabled["/t3/enabled"] });
            }
        }

        [Fact]
        public void MetaDescribesTypesAddressesAndUsage()
        {
            using (Node node = new Node(TickAndNoise))
            {
                node.Ready();

                node.Client.Send("/meta/type", "Noise");
                // /meta/type replies with one /type message per member, giving its address and its
                // argument types. Output is eight floats.
                Assert.Contains(node.Client.Receive(message => message.Address == "/type" && (string)message[0] == "/output"), message => message.Address == "/type" && (string)message[0] == "/output" && (string)message[1] == "float,float,float,float,float,float,float,float");

                Assert.Equal(new object[] { "/typeOf", "/noise", "Noise" }, node.Client.Ask("/meta/typeOf", "/noise"));
                Assert.Equal(new object[] { "/typeOf", "/tick/interval", "int" }, node.Client.Ask("/meta/typeOf", "/tick/interval"));
                // /scene is answered even though the XML declares no such object, and its usage
                // takes two ints.
                Assert.Equal(new object[] { "/usage", "/scene", "int,int", "Change the scene in the master scene group." }, node.Client.Ask("/meta/usage", "/scene"));

                // Only the reply address is checked for each bad query: an argument that isn't an
                // address, an address with no object, and an unknown type name.
                Assert.Equal("/error", node.Client.Ask("/meta/typeOf", "no address")[0]);
                Assert.Equal("/error", node.Client.Ask("/meta/typeOf", "/nothing")[0]);
                Assert.Equal("/error", node.Client.Ask("/meta/usage", "no address")[0]);
                Assert.Equal("/error", node.Client.Ask("/meta/type", "Nothing")[0]);
            }
        }

        [Fact]
        public void ScenesRunTheirScriptsAndScriptsRunAtBind()
        {
            // /start has no Enabled attribute, so it runs when the file is bound. Its comment line
            // is echoed to Output, its bad line is reported, and its last line sets the interval
            // to 11. /second is disabled and does not run at bind.
            string scenes = "<SceneGroup Name=\"/scenes\"><Scene Name=\"/1\" Id=\"1\">"
                + "<Script Name=\"/start\"><![CDATA[\n# a comment\nnot a line\n/tick/interval 11\n]]></Script>"
                + "<Script Name=\"/second\" Enabled=\"false\"><![CDATA[/tick/interval 22]]></Script></Scene></SceneGroup>";

            using (Node node = new Node("<Tick Name=\"/tick\" Interval=\"1000\" Enabled=\"false\" />" + scenes))
            {
                node.Ready();

                // 11 comes from /start running at bind and overrides the 1000 in the Tick element.
                Assert.Equal(new object[] { "/tick/interval", 11 }, node.Client.Ask("/tick/interval"));
                Assert.Contains("/scenes/1/start: # a comment", Node.Output);
                Assert.Contains("/scenes/1/start: Could not parse osc packet \"not a line\"", Node.Output);

                // By these asserts the second int picks a script by position from zero. Scene 1,
                // script 1 runs /second and gives 22; scene 1, script 0 below runs /start and
                // gives 11.
                node.Client.Send("/scene", 1, 1);
                Assert.Equal(new object[] { "/tick/interval", 22 }, node.Client.Ask("/tick/interval"));

                node.Client.Send("/scenes", 1, 0);
                Assert.Equal(new object[] { "/tick/interval", 11 }, node.Client.Ask("/tick/interval"));

                // An unknown scene is reported in Output rather than as an /error reply.
                node.Client.Send("/scenes", 9, 0);
                node.Ready();
                Assert.Contains("/scenes: Unknown scene 9, 0", Node.Output);
            }
        }

        [Fact]
        public void TheTickPulsesTheNoiseUntilItIsDisabled()
        {
            using (Node node = new Node(TickAndNoise))
            {
                node.Ready();

                // While the tick is disabled, the eight floats set on /noise/output read back
                // unchanged.
                Assert.Equal(new object[] { "/noise/output", 1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f }, node.Client.Ask("/noise/output", 1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f));

                node.Client.Send("/tick/enabled", true);
                var pulses = node.Client.Receive(message => false, 500).Where(message => message.Address == "/noise/output").ToList();

                // At a 20 interval a 500 window nominally holds about 25 pulses, so requiring 3
                // leaves room for slow timers. Each pulse must carry eight floats in [0, 1).
                Assert.True(pulses.Count >= 3, $"{pulses.Count} pulses");
                Assert.All(pulses, message => Assert.Equal(8, Enumerable.Range(0, message.Count).Count(index => message[index] is float value && value >= 0 && value < 1)));

                node.Client.Send("/tick/enabled", false);
                // This first window drains pulses already in flight after disabling, so only the
                // following window has to be free of them.
                node.Client.Receive(message => false, 300);
                Assert.DoesNotContain(node.Client.Receive(message => false, 500), message => message.Address == "/noise/output");
            }
        }

        [Fact]
        public void ARandomSceneRunsOneOfItsScriptsEachPulse()
        {
            // /a is disabled, so it doesn't run at bind and /probe keeps 1000 until the random
            // scene picks it.
            string scenes = "<SceneGroup Name=\"/scenes\"><Scene Name=\"/1\" Id=\"1\"><Script Name=\"/a\" Enabled=\"false\"><![CDATA[/probe/interval 7]]></Script></Scene></SceneGroup>";

            // The Scripts list holds an entry that is not an address alongside /scenes/1/a. The
            // later assert needs the valid script to still run.
            using (Node node = new Node("<Tick Name=\"/tick\" Interval=\"10\" Enabled=\"false\" /><Tick Name=\"/probe\" Interval=\"1000\" Enabled=\"false\" /><RandomScene Name=\"/random\" TimingSource=\"/tick\" Scripts=\"not an address;/scenes/1/a\" />" + scenes))
            {
                node.Ready();
                Assert.Equal(new object[] { "/probe/interval", 1000 }, node.Client.Ask("/probe/interval"));

                node.Client.Send("/tick/enabled", true);
                // With the tick at 10, the 500 sleep gives many pulses for /scenes/1/a to be
                // picked.
                Thread.Sleep(500);
                Assert.Equal(new object[] { "/probe/interval", 7 }, node.Client.Ask("/probe/interval"));
            }
        }

        [Fact]
        public void SysListsPortsSavesRestartsAndCloses()
        {
            string scenes = "<SceneGroup Name=\"/scenes\"><Scene Name=\"/1\" Id=\"1\"><Script Name=\"/a\" Enabled=\"false\"><![CDATA[# saved\n/tick/enabled true]]></Script></Scene></SceneGroup>";

            using (Node node = new Node(TickAndNoise + scenes))
            {
                node.Ready();

                // Only the reply address is checked, because the list of ports depends on the
                // machine.
                Assert.Equal("/sys/comPorts", node.Client.Ask("/sys/comPorts")[0]);

                node.Client.Send("/tick/interval", 55);
                node.Client.Send("/sys/save");
                node.Ready();
                Assert.Contains("Interval=\"55\"", File.ReadAllText(node.File));

                // The file is edited on disk to 66, so the later read proves that restart reloads
                // from the file and not from memory.
                File.WriteAllText(node.File, File.ReadAllText(node.File).Replace("Interval=\"55\"", "Interval=\"66\""));
                Assert.Equal(new object[] { "/sys/restart", "Host is restarting" }, node.Client.Ask("/sys/restart"));
                // Splitting into three parts means two occurrences: the first load and the reload
                // after restart.
                Assert.True(SpinWait.SpinUntil(() => Node.Output.Split("Loaded OscNode file").Length == 3, 5000));
                node.Ready();
                Assert.Equal(new object[] { "/tick/interval", 66 }, node.Client.Ask("/tick/interval"));
                Assert.Equal(new object[] { "/noise/timingSource", "/tick" }, node.Client.Ask("/noise/timingSource"));
                // The script's lines, including its comment line, survive the save and reload.
                Assert.Equal(new object[] { "/scenes/1/a/lines", "# saved", "/tick/enabled true" }, node.Client.Ask("/scenes/1/a/lines"));

                // Close is expected to return an exit code of 0.
                Assert.Equal(0, node.Close());
            }
        }

        [Fact]
        public void BoundsNamespaceObjectsAndStaticResourcesComeWithTheFile()
        {
            Resource resource = new Resource();
            // The resource is registered before the Node loads so its load is counted. The finally
            // block unregisters it even when an assert fails.
            StaticResourceMaster.RegisterStaticResource("test", resource);

            try
            {
                using (Node node = new Node("<Tick Name=\"/tick\" Interval=\"1000\" Bounds=\"1,2,3,4\" /><NamespaceObject Name=\"/group\"><Tick Name=\"/inner\" Interval=\"3\" /></NamespaceObject>"))
                {
                    node.Ready();
                    Assert.Equal(1, resource.Loaded);

                    Assert.Equal(new object[] { "/tick/bounds", 1f, 2f, 3f, 4f }, node.Client.Ask("/tick/bounds"));
                    node.Client.Send("/tick/bounds", 5f, 6f, 7f, 8f);
                    Assert.Equal(new object[] { "/tick/bounds", 5f, 6f, 7f, 8f }, node.Client.Ask("/tick/bounds"));
                    // Bounds needs four floats, so two are rejected.
                    Assert.Equal("/error", node.Client.Ask("/tick/bounds", 5f, 6f)[0]);

                    // A nested object's address joins the namespace name and its own: /group plus
                    // /inner.
                    Assert.Equal(new object[] { "/group/inner/interval", 3 }, node.Client.Ask("/group/inner/interval"));

                    node.Client.Send("/sys/save");
                    node.Ready();
                    // The save writes the defaults, Enabled True and Bounds 0,0,0,0, even though
                    // the source gave neither.
                    Assert.Contains("<NamespaceObject Enabled=\"True\" Bounds=\"0,0,0,0\" Name=\"/group\">", File.ReadAllText(node.File));
                    Assert.Contains("Bounds=\"5,6,7,8\"", File.ReadAllText(node.File));

                    Assert.Equal(0, node.Close());
                    // Each hook is expected to run once: load when the file loads and unload at
                    // Close.
                    Assert.Equal(1, resource.Unloaded);
                }
            }
            finally
            {
                StaticResourceMaster.UnregisterStaticResource("test");
            }
        }

        /// <summary>
        /// Counts how often the static resource master calls each hook.
        /// </summary>
        private class Resource : IStaticResource
        {
            public int Loaded { get; private set; }

            public int Unloaded { get; private set; }

            public void LoadResources(LoadContext context) => this.Loaded++;

            public void UnloadResources() => this.Unloaded++;
        }
    }
}
