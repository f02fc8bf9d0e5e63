/*
 * Static utilities for the node: resolving "~/" paths against the entry assembly's folder, moving
 * directories, turning text into file-safe, camel-case or hyphenated forms, and reading and
 * writing typed XML attributes in invariant culture. The GetAttributeValue overloads return the
 * supplied default when an attribute is missing or does not parse; the enum overload accepts only
 * enum types. Writers skip null or empty strings. Bounds2D is stored as one comma-separated
 * string, the same text the Bounds2D OSC serializer uses.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Rug
{
    internal static class Helper
    {
        /// <summary>
        /// Cached root path; null means it has not been computed yet.
        /// </summary>
        private static string applicationRootPath = null;        

        public static string ApplicationRootPath 
        {
            get
            {
                if(applicationRootPath == null)
                {
                    // Computed once from the entry assembly's folder and given a trailing
                    // separator, so "~/" can be replaced by it directly.
                    applicationRootPath = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName + Path.DirectorySeparatorChar;
                }
                return applicationRootPath;
            }
            set
            {
                applicationRootPath = value;
            }
        }

        public static string ResolvePath(string path)
        {
            // Example on Windows with root "C:\app\": "~/data/x.xml" first becomes
            // "C:\app\data/x.xml", then the remaining slash becomes "\".
            return path.Replace("~/", ApplicationRootPath).Replace('/', Path.DirectorySeparatorChar);
        }

        public static string UnResolvePath(string path)
        {
            // Reverses ResolvePath: the root prefix becomes "~/" and separators become forward
            // slashes.
            return path.Replace(ApplicationRootPath, "~/").Replace(Path.DirectorySeparatorChar, '/');
        }

        public static void EnsurePathExists(string filePath)
        {
            FileInfo file = new FileInfo(filePath);

            // Creates only the parent folder of filePath; the file itself is not created.
            if (file.Directory.Exists == false)
            {
                file.Directory.Create();
            }
        }

        public static string CleanFileName(string filename)
        {
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                // Each character that is not valid in a file name is replaced by "_", so the
                // length stays the same.
                filename = filename.Replace(invalidChar, '_');
            }

            return filename;
        }

        internal static void MoveDirectory(string directory, string resolvedDirectory, bool deleteOriginal)
        {
            // The paths are compared as exact strings; when they match, nothing is moved.
            if (directory.Equals(resolvedDirectory) == false)
            {
                DirectoryInfo sourceDir = new DirectoryInfo(directory);
                DirectoryInfo destDir = new DirectoryInfo(resolvedDirectory);

                if (destDir.Exists == false)
                {
                    destDir.Create();
                }

                foreach (FileInfo file in sourceDir.GetFiles())
                {
                    var destFile = new FileInfo(Path.Combine(destDir.FullName, file.Name));

                    // An existing file at the destination is deleted first, so the moved file
                    // replaces it.
                    if (destFile.Exists)
                    {
                        destFile.Delete();
                    }

                    file.MoveTo(destFile.FullName);
                }

                foreach (DirectoryInfo subDirectory in sourceDir.GetDirectories())
                {
                    // Subfolders are moved recursively with the same deleteOriginal setting.
                    MoveDirectory(subDirectory.FullName, Path.Combine(destDir.FullName, subDirectory.Name), deleteOriginal);
                }

                // Files are moved even when deleteOriginal is false; the flag only controls
                // whether the emptied source tree is removed.
                if (deleteOriginal)
                {
                    sourceDir.Delete(true);
                }
            }
        }

        public static string[] GetSerialPortNames()
        {
            return System.IO.Ports.SerialPort.GetPortNames();
        }

        public static bool IsNullOrEmpty(string str)
        {
            if (str == null)
                return true;

            if (str == string.Empty)
                return true;

            // Unlike string.IsNullOrEmpty, whitespace-only text also counts as empty.
            if (str.Trim().Length == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Matches each run of characters other than ASCII letters and digits, case-insensitively.
        /// </summary>
        private static Regex AlphaNumericFilter = new Regex(@"[^A-Z0-9]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static string ToLowerCamelCase(string original)
        {
            // Separators are turned into spaces so the split below gives the words: "Hello
            // world_foo" becomes "Hello world foo" and then "helloWorldFoo".
            string filtered = AlphaNumericFilter.Replace(original, " ");

            StringBuilder builder = new StringBuilder(filtered.Length);
            bool first = true;

            foreach (string chunk in filtered.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (first)
                {
                    first = false;
                    builder.Append(chunk.ToLowerInvariant());
                }
                else
                {
                    // Later chunks keep the rest of their letters as they are, so "XML data" gives
                    // "xmlData" and "a dEF" gives "aDEF".
                    builder.Append(char.ToUpperInvariant(chunk[0]));
                    builder.Append(chunk.Substring(1));
                }
            }

            return builder.ToString();
        }

        public static string ToLowerSplitWithHyphen(string original)
        {
            StringBuilder builder = new StringBuilder(original.Length);
            
            for(int i = 0; i < original.Length; i++)
            {
                // A hyphen goes before every uppercase letter except the first: "ThreadName" gives
                // "thread-name" and "ABC" gives "a-b-c".
                if(char.IsUpper(original, i) && i > 0)
                {
                    builder.Append("-");
                }

                builder.Append(char.ToLowerInvariant(original[i]));
            }

            return builder.ToString();
        }

        public static bool IsInvalidFileName(string filename)
        {
            return filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0;
        }

        public static void AppendAttributeAndValue(XElement element, string name, bool value)
        {
            AppendAttributeAndValue(element, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void AppendAttributeAndValue(XElement element, string name, int value)
        {
            AppendAttributeAndValue(element, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void AppendAttributeAndValue(XElement element, string name, uint value)
        {
            AppendAttributeAndValue(element, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void AppendAttributeAndValue(XElement element, string name, short value)
        {
            AppendAttributeAndValue(element, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void AppendAttributeAndValue(XElement element, string name, ushort value)
        {
            AppendAttributeAndValue(element, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void AppendAttributeAndValue(XElement element, string name, float value)
        {
            AppendAttributeAndValue(element, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void AppendAttributeAndValue(XElement element, string name, double value)
        {
            AppendAttributeAndValue(element, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void AppendAttributeAndValue(XElement element, string name, decimal value)
        {
            AppendAttributeAndValue(element, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void AppendAttributeAndValue<TResult>(XElement element, string name, TResult value) where TResult : struct, IConvertible
        {
            // Unlike the numeric overloads, this uses the default ToString without a culture.
            AppendAttributeAndValue(element, name, value.ToString());
        }

        public static void AppendAttributeAndValue(XElement element, string name, string value)
        {
            // Null or empty values add no attribute, so an empty string does not survive a save
            // and load.
            if (string.IsNullOrEmpty(value)) { return; }

            element.Add(new XAttribute(name, value));
        }

        public static XElement FindChild(string name, XElement node)
        {
            // Returns the first child with this name, or null if there is none.
            return node.Element(name);
        }

        public static TResult GetAttributeValue<TResult>(XElement node, string name, TResult @default) where TResult : struct, IConvertible
        {
            // Despite the constraint, only enum types are accepted; any other type throws at
            // runtime.
            if (typeof(TResult).IsEnum == false)
            {
                throw new NotSupportedException("TResult must be an enumeration type.");
            }

            TResult result;

            if (node.Attribute(name) != null)
            {
                try
                {
                    // Parsing ignores case; text that does not parse falls back to the default.
                    result = (TResult)Enum.Parse(typeof(TResult), node.Attribute(name).Value, true);
                }
                catch
                {
                    result = @default;
                }
            }
            else
            {
                return @default;
            }

            return result;
        }

        public static string GetAttributeValue(XElement node, string name, string @default)
        {
            if (node.Attribute(name) != null)
            {
                return node.Attribute(name).Value;
            }

            return @default;
        }

        public static int GetAttributeValue(XElement node, string name, int @default)
        {
            int result = @default;

            if (node.Attribute(name) != null)
            {
                // TryParse zeroes result on failure, so the default is returned explicitly rather
                // than result.
                if (int.TryParse(node.Attribute(name).Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
            }

            return @default;
        }

        public static uint GetAttributeValue(XElement node, string name, uint @default)
        {
            uint result = @default;

            if (node.Attribute(name) != null)
            {
                if (uint.TryParse(node.Attribute(name).Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
            }

            return @default;
        }

        public static short GetAttributeValue(XElement node, string name, short @default)
        {
            short result = @default;

            if (node.Attribute(name) != null)
            {
                if (short.TryParse(node.Attribute(name).Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
            }

            return @default;
        }

        public static ushort GetAttributeValue(XElement node, string name, ushort @default)
        {
            ushort result = @default;

            if (node.Attribute(name) != null)
            {
                if (ushort.TryParse(node.Attribute(name).Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
            }

            return @default;
        }

        public static float GetAttributeValue(XElement node, string name, float @default)
        {
            float result = @default;

            if (node.Attribute(name) != null)
            {
                if (float.TryParse(node.Attribute(name)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
            }
            
            return @default;
        }

        public static double GetAttributeValue(XElement node, string name, double @default)
        {
            double result = @default;

            if (node.Attribute(name) != null)
            {
                if (double.TryParse(node.Attribute(name)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
            }

            return @default;
        }

        public static decimal GetAttributeValue(XElement node, string name, decimal @default)
        {
            decimal result = @default;

            if (node.Attribute(name) != null)
            {
                if (decimal.TryParse(node.Attribute(name)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
            }

            return @default;
        }

        public static bool GetAttributeValue(XElement node, string name, bool @default)
        {
            bool result = @default;

            if (node.Attribute(name) != null)
            {
                // bool.TryParse accepts only "true" or "false" in any case; "yes" or "1" fall back
                // to the default here, unlike IsAttributeValueTrue.
                if (bool.TryParse(node.Attribute(name)?.Value, out result))
                {
                    return result;
                }
            }

            return @default;
        }

        public static bool IsAttributeValueTrue(XElement node, string name, bool @default)
        {
            if (node.Attribute(name) == null) return @default;

            // A present attribute with unrecognised text gives false, not the default.
            return IsTrueValue(node.Attribute(name)?.Value);
        }

        public static bool TryGetAttributeValue(XElement node, string name, out string value)
        {
            if (node.Attribute(name) != null)
            {
                value = node.Attribute(name)?.Value;
                return true;
            }

            value = null;
            return false;
        }

        public static void AppendCData(this XElement node, string tag, string content)
        {
            if (string.IsNullOrEmpty(content)) return;

            // An empty tag adds the CDATA directly to node; otherwise it is wrapped in a new child
            // element. Empty content adds nothing.
            node.Add(string.IsNullOrEmpty(tag) ? (object)new XCData(content) : new XElement(tag, new XCData(content)));
        }

        public static bool IsTrueValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;

            var clean = value.Trim();
            bool result = false;

            // "True" or "false" in any case decide the result; beyond that only "yes" in any case
            // and "1" count as true.
            if (bool.TryParse(clean, out result))
                return result;

            if ("yes".Equals(clean, System.StringComparison.InvariantCultureIgnoreCase)) return true;

            if ("1".Equals(clean)) return true;

            return false;
        }

        public static string ReadCData(this XElement node, string tag)
        {
            if(string.IsNullOrEmpty(tag))
            {
                return node.Value;
            }

            // A missing child element yields an empty string rather than null.
            return node.Element(tag)?.Value ?? string.Empty;
        }

        public static void AppendAttributeAndValue(XElement element, string name, OscNode.Bounds2D value)
        {
            AppendAttributeAndValue(element, name, SerializeBounds2D(value));
        }

        public static OscNode.Bounds2D GetAttributeValue(XElement node, string name, OscNode.Bounds2D @default)
        {
            if (node.Attribute(name) == null) return @default;

            try
            {
                // Malformed text falls back to the default instead of throwing.
                return DeserializeBounds2D(node.Attribute(name).Value);
            }
            catch { }

            return @default;

        }

        public static string SerializeBounds2D(OscNode.Bounds2D rect)
        {
            // Example: Bounds2D(1.5, 2, 10, 20) becomes "1.5,2,10,20", with invariant culture so
            // the decimal mark is always a dot.
            return string.Format("{0},{1},{2},{3}", rect.X.ToString(CultureInfo.InvariantCulture),
                rect.Y.ToString(CultureInfo.InvariantCulture),
                rect.Width.ToString(CultureInfo.InvariantCulture),
                rect.Height.ToString(CultureInfo.InvariantCulture));
        }

        public static OscNode.Bounds2D DeserializeBounds2D(string str)
        {
            // Fewer than four parts throws IndexOutOfRangeException and bad numbers throw
            // FormatException; parts after the fourth are ignored.
            string[] vals = str.Split(',');

            float x = float.Parse(vals[0], CultureInfo.InvariantCulture);
            float y = float.Parse(vals[1], CultureInfo.InvariantCulture);
            float width = float.Parse(vals[2], CultureInfo.InvariantCulture);
            float height = float.Parse(vals[3], CultureInfo.InvariantCulture);

            return new OscNode.Bounds2D(x, y, width, height);
        }
    }
}
