// Stand-in written for this project for the maker's Rug.Osc.Reflection library: OSC members of objects, their XML form and their OSC form.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Rug.Loading;
using Rug.Osc.Connection;
using Rug.Osc.Namespaces;
using Rug.Osc.Reflection.Serialization;

namespace Rug.Osc.Reflection.Serialization
{
    /// <summary>
    /// A type that stands, in XML and over OSC, for the value of its [OscValue] member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class OscSerializableAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OscValueAttribute : Attribute
    {
        public OscValueAttribute(string usage = "")
        {
        }
    }

    /// <summary>
    /// The IOscSerializer that reads and writes a type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class OscSerializerAttribute : Attribute
    {
        public Type SerializerType { get; }

        public OscSerializerAttribute(Type serializerType)
        {
            this.SerializerType = serializerType;
        }
    }

    public interface IOscSerializer
    {
        int ArgumentCount { get; }

        Type[] ArgumentTypes { get; }

        bool FromMessage(OscMessage message, ref int argumentIndex, out object value, out string errorMessage);

        bool ToMessage(object[] arguments, ref int argumentIndex, object value, out string errorMessage);

        string ToString(object value);

        bool TryFromString(LoadContext context, string valueString, out object value);
    }

    public interface IOscSerializer<T> : IOscSerializer
    {
    }
}

namespace Rug.Osc.Reflection
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public class OscMemberAttribute : Attribute
    {
        /// <summary>
        /// The member's address under its object: null for its name in lower camel case, "/." for the object's own address.
        /// </summary>
        public string Address { get; }

        public string Usage { get; set; }

        public OscMemberAttribute(string address = null, string usage = "")
        {
            this.Address = address;
            this.Usage = usage;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class OscMethodAttribute : OscMemberAttribute
    {
        public OscMethodAttribute(string address = null, string usage = "") : base(address, usage)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class OscOutputAttribute : Attribute
    {
        public OscOutputAttribute(string address = null, string usage = "")
        {
        }
    }

    /// <summary>
    /// A property whose namespace holds child objects; "/" puts them under the object's own address.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OscNamespaceAttribute : Attribute
    {
        public OscNamespaceAttribute(string address)
        {
        }
    }

    public interface IOscMember
    {
    }

    internal class OscTypeMember : IOscMember
    {
        public string Name { get; }

        public OscMemberAttribute Attribute { get; }

        public PropertyInfo Property { get; }

        public MethodInfo Method { get; }

        public bool Loadable { get; }

        /// <summary>
        /// The [OscValue] member of an [OscSerializable] property type, which stands for the property's value.
        /// </summary>
        private readonly PropertyInfo valueProperty;

        public OscTypeMember(MemberInfo member, OscMemberAttribute attribute, bool nonLoadable)
        {
            this.Name = member.Name;
            this.Attribute = attribute;
            this.Method = member as MethodInfo;
            this.Property = member as PropertyInfo;

            if (this.Property != null && this.Property.PropertyType.GetCustomAttribute<OscSerializableAttribute>() != null)
            {
                this.valueProperty = this.Property.PropertyType.GetProperties().First(property => property.GetCustomAttribute<OscValueAttribute>() != null);
            }

            this.Loadable = this.Property != null && nonLoadable == false && this.CanSet;
        }

        public Type ValueType => this.valueProperty?.PropertyType ?? this.Property?.PropertyType;

        public bool CanSet => (this.valueProperty ?? this.Property).SetMethod?.IsPublic == true;

        public string Part => this.Attribute.Address ?? "/" + OscType.LowerCamelCase(this.Name);

        public string GetAddress(string objectAddress) => this.Part == "/." ? objectAddress : objectAddress + this.Part;

        public string ArgumentTypes => string.Join(",", this.Method != null ? this.Method.GetParameters().Select(parameter => Loader.GetTypeName(parameter.ParameterType)) : (OscType.GetSerializer(this.ValueType)?.ArgumentTypes ?? new[] { this.ValueType }).Select(Loader.GetTypeName));

        public object GetValue(object target)
        {
            object value = this.Property.GetValue(target);

            return this.valueProperty == null || value == null ? value : this.valueProperty.GetValue(value);
        }

        public void SetValue(object target, object value)
        {
            if (this.valueProperty == null)
            {
                this.Property.SetValue(target, value);
            }
            else
            {
                this.valueProperty.SetValue(this.Property.GetValue(target), value);
            }
        }
    }

    /// <summary>
    /// The OSC members and namespaces of a type, and how they are loaded, saved, read, set and called.
    /// </summary>
    public class OscType
    {
        private static readonly ConcurrentDictionary<Type, OscType> types = new ConcurrentDictionary<Type, OscType>();

        private static readonly ConcurrentDictionary<Type, IOscSerializer> serializers = new ConcurrentDictionary<Type, IOscSerializer>();

        private readonly List<PropertyInfo> namespaces = new List<PropertyInfo>();

        internal List<OscTypeMember> Members { get; } = new List<OscTypeMember>();

        private OscType(Type type)
        {
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                OscMemberAttribute attribute = FindAttribute<OscMemberAttribute>(type, property);

                if (property.GetCustomAttribute<OscNamespaceAttribute>(true) != null)
                {
                    this.namespaces.Add(property);
                }
                else if (attribute != null)
                {
                    this.Members.Add(new OscTypeMember(property, attribute, FindAttribute<NonLoadableAttribute>(type, property) != null));
                }
            }

            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(method => method.IsSpecialName == false))
            {
                OscMethodAttribute attribute = FindAttribute<OscMethodAttribute>(type, method);

                if (attribute != null)
                {
                    this.Members.Add(new OscTypeMember(method, attribute, true));
                }
            }
        }

        internal static OscType Get(Type type) => types.GetOrAdd(type, key => new OscType(key));

        /// <summary>
        /// The attribute on the member, else on the member of the same name of an interface that the type implements.
        /// </summary>
        private static T FindAttribute<T>(Type type, MemberInfo member) where T : Attribute
        {
            return member.GetCustomAttribute<T>(true) ?? type.GetInterfaces()
                .SelectMany(face => face.GetMember(member.Name))
                .Where(other => other.MemberType == member.MemberType)
                .Select(other => other.GetCustomAttribute<T>(true))
                .FirstOrDefault(attribute => attribute != null);
        }

        internal IEnumerable<Namespace> GetNamespaces(object target, bool loadableOnly)
        {
            return this.namespaces
                .Where(property => loadableOnly == false || property.GetCustomAttribute<NonLoadableAttribute>(true) == null)
                .Select(property => property.GetValue(target) as Namespace)
                .Where(value => value != null);
        }

        public static string GetMemberAddress(Type type, string objectAddress, string memberName)
        {
            OscTypeMember member = Get(type).Members.FirstOrDefault(item => item.Name == memberName);

            return member?.GetAddress(objectAddress) ?? objectAddress + "/" + LowerCamelCase(memberName);
        }

        internal static string LowerCamelCase(string name) => char.ToLowerInvariant(name[0]) + name.Substring(1);

        public static bool TryGetType(string name, out OscType type)
        {
            type = Loader.TryGetLoadable(name, out Type loadable) ? Get(loadable) : null;

            return type != null;
        }

        /// <summary>
        /// Sends, for each member: its address part, its argument types and its usage.
        /// </summary>
        public void Describe()
        {
            foreach (OscTypeMember member in this.Members)
            {
                OscConnection.Send("/type", member.Part, member.ArgumentTypes, member.Attribute.Usage ?? string.Empty);
            }
        }

        public static void Load(object target, LoadContext context, XElement node)
        {
            OscType type = Get(target.GetType());

            foreach (OscTypeMember member in type.Members.Where(item => item.Loadable))
            {
                XAttribute attribute = node.Attribute(member.Name);

                if (attribute != null && TryFromString(context, member.ValueType, attribute.Value, out object value))
                {
                    member.SetValue(target, value);
                }
            }

            foreach (Namespace space in type.GetNamespaces(target, true))
            {
                foreach (XElement child in node.Elements())
                {
                    if (Loader.LoadObject(context, child) is INamespaceObject item)
                    {
                        space.Add(item);
                    }
                }
            }
        }

        public static void Save(object target, LoadContext context, XElement element)
        {
            OscType type = Get(target.GetType());

            foreach (OscTypeMember member in type.Members.Where(item => item.Loadable))
            {
                object value = member.GetValue(target);

                if (value != null)
                {
                    element.SetAttributeValue(member.Name, ToText(member.ValueType, value));
                }
            }

            foreach (Namespace space in type.GetNamespaces(target, true))
            {
                Loader.SaveObjects(context, element, space.Objects.OfType<ILoadable>());
            }
        }

        /// <summary>
        /// Sends the value of every member of the object to the member's address.
        /// </summary>
        public static void State(object target)
        {
            string address = (target as INamespaceObject)?.Name.OscAddress ?? string.Empty;

            foreach (OscTypeMember member in Get(target.GetType()).Members.Where(item => item.Property != null))
            {
                SendValue(target, member, member.GetAddress(address));
            }
        }

        /// <summary>
        /// Handles a message sent to a member: a method is called, a property is set by arguments or sent back without them.
        /// </summary>
        internal static void Invoke(object target, OscTypeMember member, string address, OscMessage message)
        {
            string error;

            if (member.Method != null)
            {
                error = Call(target, member.Method, message);
            }
            else if (message.Count == 0)
            {
                error = SendValue(target, member, address);
            }
            else if (member.CanSet == false)
            {
                error = "Member is read only.";
            }
            else
            {
                int index = 0;

                error = FromArguments(member.ValueType, message, ref index, out object value);

                if (error == null)
                {
                    member.SetValue(target, value);
                }
            }

            if (error != null)
            {
                OscConnection.Send(OscMessages.ObjectError(address, error));
            }
        }

        private static string Call(object target, MethodInfo method, OscMessage message)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            int index = 0;

            for (int i = 0; i < parameters.Length; i++)
            {
                if (index >= message.Count && parameters[i].HasDefaultValue)
                {
                    values[i] = parameters[i].DefaultValue;

                    continue;
                }

                string error = FromArguments(parameters[i].ParameterType, message, ref index, out values[i]);

                if (error != null)
                {
                    return error;
                }
            }

            try
            {
                method.Invoke(target, values);

                return null;
            }
            catch (TargetInvocationException ex)
            {
                return ex.InnerException.Message;
            }
        }

        private static string SendValue(object target, OscTypeMember member, string address)
        {
            List<object> arguments = new List<object>();

            ToArguments(member.ValueType, member.GetValue(target), arguments);

            OscConnection.Send(address, arguments.ToArray());

            return null;
        }

        internal static IOscSerializer GetSerializer(Type type)
        {
            return serializers.GetOrAdd(type, key =>
            {
                Type serializerType = key.GetCustomAttribute<OscSerializerAttribute>()?.SerializerType;

                return serializerType == null ? null : (IOscSerializer)Activator.CreateInstance(serializerType, true);
            });
        }

        private static bool TryFromString(LoadContext context, Type type, string text, out object value)
        {
            IOscSerializer serializer = GetSerializer(type);

            if (serializer != null)
            {
                return serializer.TryFromString(context, text, out value);
            }

            try
            {
                if (type.IsArray)
                {
                    string[] items = text.Split(';', StringSplitOptions.RemoveEmptyEntries);
                    Array array = Array.CreateInstance(type.GetElementType(), items.Length);

                    for (int i = 0; i < items.Length; i++)
                    {
                        array.SetValue(Convert.ChangeType(items[i], type.GetElementType(), CultureInfo.InvariantCulture), i);
                    }

                    value = array;
                }
                else if (type == typeof(Uri))
                {
                    value = new Uri(text);
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                }
                else
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }

                return true;
            }
            catch (Exception ex)
            {
                context.Error($"Could not read \"{text}\" as {Loader.GetTypeName(type)}. {ex.Message}");

                value = null;

                return false;
            }
        }

        private static string ToText(Type type, object value)
        {
            IOscSerializer serializer = GetSerializer(type);

            if (serializer != null)
            {
                return serializer.ToString(value);
            }

            if (value is Array array)
            {
                return string.Join(";", array.Cast<object>().Select(item => ToText(type.GetElementType(), item)));
            }

            return (value as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? value.ToString();
        }

        private static string FromArguments(Type type, OscMessage message, ref int index, out object value)
        {
            IOscSerializer serializer = GetSerializer(type);

            if (serializer != null)
            {
                return serializer.FromMessage(message, ref index, out value, out string serializerError) ? null : serializerError;
            }

            if (type.IsArray)
            {
                Array array = Array.CreateInstance(type.GetElementType(), message.Count - index);

                for (int i = 0; i < array.Length; i++)
                {
                    string itemError = FromArguments(type.GetElementType(), message, ref index, out object item);

                    if (itemError != null)
                    {
                        value = null;

                        return itemError;
                    }

                    array.SetValue(item, i);
                }

                value = array;

                return null;
            }

            value = null;

            if (index >= message.Count)
            {
                return "Too few arguments.";
            }

            object argument = message[index++];

            try
            {
                if (type == typeof(Uri))
                {
                    value = new Uri((string)argument);
                }
                else if (type.IsEnum)
                {
                    value = argument is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, argument);
                }
                else
                {
                    value = Convert.ChangeType(argument, type, CultureInfo.InvariantCulture);
                }

                return null;
            }
            catch (Exception)
            {
                return $"Argument {index - 1} is {Loader.GetTypeName(argument.GetType())} expected {Loader.GetTypeName(type)}.";
            }
        }

        private static void ToArguments(Type type, object value, List<object> arguments)
        {
            IOscSerializer serializer = GetSerializer(type);

            if (serializer != null)
            {
                object[] values = new object[serializer.ArgumentCount];
                int index = 0;

                serializer.ToMessage(values, ref index, value, out string error);

                arguments.AddRange(values);
            }
            else if (value is Array array && value is byte[] == false)
            {
                foreach (object item in array)
                {
                    ToArguments(type.GetElementType(), item, arguments);
                }
            }
            else if (value is bool || value is int || value is long || value is float || value is double || value is string || value is byte[])
            {
                arguments.Add(value);
            }
            else
            {
                arguments.Add(value == null ? string.Empty : ToText(type, value));
            }
        }
    }
}
