// Stand-in written for this project for the maker's Rug.Loading library: loading and saving objects from XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Rug.Osc.Connection;

namespace Rug.Loading
{
    public interface ILoadable
    {
        void Load(LoadContext context, XElement node);

        void Save(LoadContext context, XElement element);
    }

    /// <summary>
    /// The element name of a loadable type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NameAttribute : Attribute
    {
        public string Name { get; }

        public NameAttribute(string name)
        {
            this.Name = name;
        }
    }

    /// <summary>
    /// A member that is not loaded from, or saved to, XML.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NonLoadableAttribute : Attribute
    {
    }

    public class LoadContext
    {
        private readonly List<string> errors = new List<string>();

        public IReporter Reporter { get; }

        public bool HasHadCriticalError { get; private set; }

        public LoadContext(IReporter reporter)
        {
            this.Reporter = reporter;
        }

        public void Error(string text)
        {
            this.errors.Add(text);
            this.HasHadCriticalError = true;
        }

        public void ReportErrors(bool clear = true)
        {
            foreach (string error in this.errors)
            {
                this.Reporter.PrintError(error);
            }

            if (clear)
            {
                this.errors.Clear();
            }
        }
    }

    public static class Loader
    {
        private static readonly Dictionary<string, Type> loadables = new Dictionary<string, Type>();

        public static void CacheLoadables(Assembly assembly)
        {
            lock (loadables)
            {
                foreach (Type type in assembly.GetTypes().Where(type => typeof(ILoadable).IsAssignableFrom(type) && type.IsAbstract == false && type.IsGenericTypeDefinition == false))
                {
                    loadables[GetTypeName(type)] = type;
                }
            }
        }

        internal static bool TryGetLoadable(string name, out Type type)
        {
            lock (loadables)
            {
                return loadables.TryGetValue(name, out type);
            }
        }

        internal static ILoadable LoadObject(LoadContext context, XElement element)
        {
            if (TryGetLoadable(element.Name.LocalName, out Type type) == false)
            {
                context.Error($"Unknown element \"{element.Name.LocalName}\".");

                return null;
            }

            ILoadable loadable = (ILoadable)Activator.CreateInstance(type);

            loadable.Load(context, element);

            return loadable;
        }

        public static T[] LoadObjects<T>(LoadContext context, XElement element)
        {
            return element.Elements()
                .Where(child => TryGetLoadable(child.Name.LocalName, out Type type) && typeof(T).IsAssignableFrom(type))
                .Select(child => (T)LoadObject(context, child))
                .ToArray();
        }

        public static void SaveObjects(LoadContext context, XElement element, IEnumerable<ILoadable> objects)
        {
            foreach (ILoadable loadable in objects)
            {
                XElement child = new XElement(GetTypeName(loadable.GetType()));

                loadable.Save(context, child);

                element.Add(child);
            }
        }

        public static string GetTypeName(Type type)
        {
            if (type.IsArray)
            {
                return GetTypeName(type.GetElementType()) + "[]";
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return "bool";
                case TypeCode.Int32: return "int";
                case TypeCode.Int64: return "long";
                case TypeCode.Single: return "float";
                case TypeCode.Double: return "double";
                case TypeCode.String: return "string";
            }

            return type.GetCustomAttribute<NameAttribute>()?.Name ?? type.Name;
        }
    }
}
