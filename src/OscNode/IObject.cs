/*
 * Defines a four-float rectangle value and the base interface for node objects. The rectangle
 * carries its own OSC serializer, which reads and writes it as four consecutive float arguments in
 * X, Y, Width, Height order and converts it to and from text through the comma-separated form in
 * Rug.Helper. IObject exposes Enabled, ThreadName and Bounds as OSC members and Bind and Unbind as
 * OSC methods, on top of namespace and loading support.
 */
using Rug.Loading;
using Rug.Osc.Namespaces;
using Rug.Osc.Reflection;
using Rug.Osc.Reflection.Serialization;
using System;

namespace OscNode
{
    /// <summary>
    /// The attribute links the struct to the nested serializer, so OSC reflection sends a Bounds2D
    /// as four float arguments rather than one value.
    /// </summary>
    [OscSerializer(typeof(Bounds2D.Bounds2DOscSerializer))]
    public struct Bounds2D
    {
        /// <summary>
        /// All four values are zero; ObjectBase uses this as the starting Bounds.
        /// </summary>
        public static readonly Bounds2D Empty = new Bounds2D(0, 0, 0, 0);

        /// <summary>
        /// Fields are declared with Height before Width, but the constructor, the serializer and
        /// the text form all use the X, Y, Width, Height order.
        /// </summary>
        public float X;
        public float Y;
        public float Height;
        public float Width;

        /// <summary>
        /// Takes width before height, matching the argument order used by every serializer path.
        /// </summary>
        public Bounds2D(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        class Bounds2DOscSerializer : IOscSerializer<Bounds2D>
        {
            private const string TooFewArguments = "Too few arguments.";
            private const string UnexpectedArgument = "Argument {0} is {1} expected {2}.";

            /// <summary>
            /// Each Bounds2D occupies exactly four OSC arguments; the range checks below and the
            /// buffer size both use this count.
            /// </summary>
            public int ArgumentCount { get { return 4; } }

            /// <summary>
            /// Untyped entry point that delegates to the typed overload and boxes the result, so
            /// both overloads share one set of checks.
            /// </summary>
            public bool FromMessage(Rug.Osc.OscMessage message, ref int argumentIndex, out object value, out string errorMessage)
            {
                Bounds2D result;

                var success = FromMessage(message, ref argumentIndex, out result, out errorMessage);

                value = result;

                return success;
            }

            public bool FromMessage(Rug.Osc.OscMessage message, ref int argumentIndex, out Bounds2D value, out string errorMessage)
            {
                // One slot per OSC argument, filled in order and then passed to the constructor.
                float[] values = new float[ArgumentCount];

                // Checks there is room before reading: with 6 arguments, index 2 reads 2 to 5 and
                // ends at 6, while index 3 fails because 3 + 4 > 6.
                if (argumentIndex + ArgumentCount > message.Count)
                {
                    errorMessage = TooFewArguments;
                    value = new Bounds2D();
                    return false;
                }

                for (int i = 0; i < values.Length; i++)
                {
                    // Only float arguments are accepted; an int or double fails here.
                    // argumentIndex has already moved past any earlier floats when this check
                    // fails.
                    if ((message[argumentIndex] is float) == false)
                    {
                        errorMessage = string.Format(UnexpectedArgument, argumentIndex, Loader.GetTypeName(message[argumentIndex].GetType()), Loader.GetTypeName(typeof(float)));
                        value = new Bounds2D();
                        return false;
                    }

                    // Reading advances the caller's argumentIndex, so after success it points just
                    // past the fourth float.
                    values[i] = ((float)message[argumentIndex++]);
                }

                value = new Bounds2D(values[0], values[1], values[2], values[3]);

                errorMessage = string.Empty;

                return true;
            }

            public bool ToMessage(object[] arguments, ref int argumentIndex, object value, out string errorMessage)
            {
                return ToMessage(arguments, ref argumentIndex, (Bounds2D)value, out errorMessage);
            }

            public bool ToMessage(object[] arguments, ref int argumentIndex, Bounds2D value, out string errorMessage)
            {
                // The caller's array must have four free slots from argumentIndex; otherwise
                // nothing is written.
                if (argumentIndex + ArgumentCount > arguments.Length)
                {
                    errorMessage = TooFewArguments;
                    return false;
                }

                // Writes in the same order FromMessage reads, leaving argumentIndex four places
                // further on.
                arguments[argumentIndex++] = value.X;
                arguments[argumentIndex++] = value.Y;
                arguments[argumentIndex++] = value.Width;
                arguments[argumentIndex++] = value.Height;

                errorMessage = string.Empty;

                return true;
            }

            public string ToString(Bounds2D value)
            {
                return Rug.Helper.SerializeBounds2D(value);
            }

            public string ToString(object value)
            {
                if ((value is Bounds2D) == false)
                {
                    // Any other type is rejected with an exception instead of a false result.
                    throw new ArgumentException("Value is not a Bounds2D", "value");
                }

                return ToString((Bounds2D)value);
            }

            /// <summary>
            /// A parse failure does not throw to the caller: the exception message goes to
            /// context.Error, the value becomes all zeros and the result is false.
            /// </summary>
            public bool TryFromString(LoadContext context, string valueString, out Bounds2D value)
            {
                try
                {
                    value = Rug.Helper.DeserializeBounds2D(valueString);
                    return true;
                }
                catch (Exception ex)
                {
                    context.Error(string.Format("Exception while parsing Bounds2D. {0}", ex.Message));
                }

                value = new Bounds2D();

                return false;
            }

            public bool TryFromString(LoadContext context, string valueString, out object value)
            {
                Bounds2D result;

                var success = TryFromString(context, valueString, out result);

                value = result;

                return success;
            }

            /// <summary>
            /// Each entry describes one of the four argument slots, in the same order as
            /// ArgumentNames.
            /// </summary>
            public Type[] ArgumentTypes { get; } = new Type[] { typeof(float), typeof(float), typeof(float), typeof(float) };

            public string[] ArgumentNames { get; } = new string[] { "X", "Y", "Width", "Height" };

            public Type SerializerType { get; } = typeof(Bounds2D);
        }
    }

    /// <summary>
    /// IObject provides the base functionality for most of the objects that run a network node.
    /// </summary>
    public interface IObject : INamespaceObject, ILoadable
    {
        /// <summary>
        /// Enable the object, if the object is disabled then it will not receive any callbacks like 'Start','End' or 'Update'
        /// </summary>
        [OscMember]
        bool Enabled { get; set; }

        /// <summary>
        /// Exposed as an OSC member with only a getter, and marked with NonLoadableAttribute.
        /// </summary>
        [OscMember]
        [NonLoadableAttribute]
        string ThreadName { get; }

        /// <summary>
        /// Sent and received through Bounds2DOscSerializer as four floats.
        /// </summary>
        [OscMember]
        Bounds2D Bounds { get; set; }

        /// <summary>
        /// Binds the object to its dependents, for example a ArgumentMonitor binds the IListSource of values()
        /// Bind is also called from the ILoadable.Bind() method 
        /// </summary>
        [OscMethod()]
        void Bind();

        /// <summary>
        /// Callable over OSC; ObjectBase implements it as an empty virtual method.
        /// </summary>
        [OscMethod()]
        void Unbind();
    }
}
