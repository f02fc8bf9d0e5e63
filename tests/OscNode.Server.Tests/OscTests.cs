/*
 * Tests Rug.Osc packet handling without a Node. One test checks that messages and nested bundles
 * keep every argument type and their order through bytes. The other checks how script lines are
 * parsed and printed back.
 */
using System.Linq;
using Rug.Osc;
using Xunit;

namespace OscNode.Server.Tests
{
    public class OscTests
    {
        [Fact]
        public void PacketsKeepEveryTypeThroughBytesAndBundlesKeepTheirOrder()
        {
            OscMessage message = new OscMessage("/all", 1, 1.5f, "text", new byte[] { 1, 2, 3 }, 5L, 2.5d, true, false);
            OscBundle bundle = new OscBundle(7, message, new OscBundle(1, new OscMessage("/inner")), new OscMessage("/last"));

            // OscPacket.Read takes the bytes and their length, and the cast fails if a message
            // comes back as anything else.
            OscMessage read = (OscMessage)OscPacket.Read(message.ToByteArray(), message.ToByteArray().Length);
            OscBundle readBundle = (OscBundle)OscPacket.Read(bundle.ToByteArray(), bundle.ToByteArray().Length);

            Assert.Equal("/all", read.Address);
            // Each argument must come back as the same CLR type: int, float, string, byte array,
            // long, double and both bools.
            Assert.Equal(new object[] { 1, 1.5f, "text", new byte[] { 1, 2, 3 }, 5L, 2.5d, true, false }, Enumerable.Range(0, read.Count).Select(index => read[index]));
            Assert.Equal(7UL, readBundle.TimeTag);
            Assert.Equal("#bundle 7 { " + message + "; #bundle 1 { /inner }; /last }", readBundle.ToString());
            // OSC pads every packet to a multiple of four bytes.
            Assert.Equal(0, message.ToByteArray().Length % 4);
        }

        [Fact]
        public void ScriptLinesReadBackAsTheyAreWritten()
        {
            // Arguments are separated by commas. A quoted string may hold escaped quotes and
            // commas, L marks a long, d marks a double, an unsuffixed decimal is a float, and a
            // plain number is an int.
            Assert.True(OscPacket.TryParse("/a \"x, \\\"y\\\"\", 2L, 1.5, 1.0, true, 3, 0.25d", out OscPacket packet));

            OscMessage message = (OscMessage)packet;

            Assert.Equal(new object[] { "x, \"y\"", 2L, 1.5f, 1f, true, 3, 0.25d }, Enumerable.Range(0, message.Count).Select(index => message[index]));
            // Printing gives back the exact line, so 1.0 keeps its decimal and stays a float.
            Assert.Equal("/a \"x, \\\"y\\\"\", 2L, 1.5, 1.0, true, 3, 0.25d", message.ToString());
            Assert.True(OscPacket.TryParse("/noise/enabled false", out packet));
            Assert.Equal("/noise/enabled false", packet.ToString());

            // These are rejected: an empty line, no leading slash, a bare word, an unclosed quote,
            // an empty argument, a trailing comma, and a '#' in the address.
            foreach (string line in new[] { "", "no address", "/a word", "/a \"open", "/a 1,,2", "/a 1,", "/a#b 1" })
            {
                Assert.False(OscPacket.TryParse(line, out packet), line);
            }
        }
    }
}
