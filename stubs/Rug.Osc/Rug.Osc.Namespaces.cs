// Stand-in written for this project for the maker's Rug.Osc.Namespaces library: object names, namespaces and the OSC address space of a root.
using System;
using System.Collections.Generic;
using System.Linq;
using Rug.Osc.Connection;
using Rug.Osc.Reflection;
using Rug.Osc.Reflection.Serialization;

namespace Rug.Osc.Namespaces
{
    public interface INamespaceObject
    {
        Name Name { get; }

        [OscMethod(Usage = "Return all osc members and values.")]
        void State();
    }

    /// <summary>
    /// An object's own part of its address; its address is its parent's address followed by that part.
    /// </summary>
    [OscSerializable]
    public class Name
    {
        private readonly bool isFixed;

        private string part;

        [OscValue]
        public string Value
        {
            get => this.part;
            set
            {
                if (this.isFixed == false)
                {
                    this.part = value;
                }
            }
        }

        public string OscAddress => (this.Parent?.OscAddress ?? string.Empty) + this.part;

        public NamespaceRoot Root { get; internal set; }

        internal Name Parent { get; set; }

        public Name() : this(string.Empty, true)
        {
        }

        public Name(string name, bool @fixed)
        {
            this.part = name;
            this.isFixed = @fixed;
        }

        public override string ToString() => this.OscAddress;
    }

    /// <summary>
    /// The objects under an owner's address; once attached to a root, each object in it is reachable over OSC.
    /// </summary>
    public class Namespace
    {
        private readonly List<INamespaceObject> objects = new List<INamespaceObject>();

        private NamespaceRoot root;

        private Name owner;

        internal INamespaceObject[] Objects
        {
            get
            {
                lock (this.objects)
                {
                    return this.objects.ToArray();
                }
            }
        }

        public Namespace()
        {
        }

        public Namespace(Name owner)
        {
            this.owner = owner;
        }

        public void Add(INamespaceObject item)
        {
            lock (this.objects)
            {
                this.objects.Add(item);
            }

            this.root?.Attach(item, this.owner);
        }

        internal void AttachTo(NamespaceRoot root, Name owner)
        {
            this.root = root;
            this.owner = this.owner ?? owner;

            foreach (INamespaceObject item in this.Objects)
            {
                root.Attach(item, this.owner);
            }
        }
    }

    public class NamespaceRoot : IDisposable
    {
        private readonly IOscAddressManager addressManager;

        private readonly List<INamespaceObject> objects = new List<INamespaceObject>();

        private readonly List<(string Address, OscTypeMember Member, Action<OscMessage> Handler)> members = new List<(string, OscTypeMember, Action<OscMessage>)>();

        public Namespace Namespace { get; } = new Namespace();

        /// <summary>
        /// Every attached object, parents before their children.
        /// </summary>
        public INamespaceObject[] Objects
        {
            get
            {
                lock (this.objects)
                {
                    return this.objects.ToArray();
                }
            }
        }

        private (string Address, OscTypeMember Member, Action<OscMessage> Handler)[] Members
        {
            get
            {
                lock (this.objects)
                {
                    return this.members.ToArray();
                }
            }
        }

        public NamespaceRoot(IOscAddressManager addressManager)
        {
            this.addressManager = addressManager;

            this.Namespace.AttachTo(this, null);
        }

        internal void Attach(INamespaceObject item, Name parent)
        {
            item.Name.Parent = parent;
            item.Name.Root = this;

            OscType type = OscType.Get(item.GetType());
            string address = item.Name.OscAddress;

            lock (this.objects)
            {
                this.objects.Add(item);
            }

            foreach (OscTypeMember member in type.Members)
            {
                string memberAddress = member.GetAddress(address);
                Action<OscMessage> handler = message => OscType.Invoke(item, member, memberAddress, message);

                lock (this.objects)
                {
                    this.members.Add((memberAddress, member, handler));
                }

                this.addressManager.Attach(memberAddress, handler);
            }

            foreach (Namespace space in type.GetNamespaces(item, false))
            {
                space.AttachTo(this, item.Name);
            }
        }

        public T FindObject<T>(string address) where T : class
        {
            return this.Objects.FirstOrDefault(item => item.Name.OscAddress == address) as T;
        }

        public IEnumerable<INamespaceObject> FindObjects(string pattern)
        {
            return this.Objects.Where(item => OscAddress.IsMatch(pattern, item.Name.OscAddress));
        }

        /// <summary>
        /// Sends the state of the object and of every object under its address.
        /// </summary>
        public void StateOf(string address, object target)
        {
            OscType.State(target);

            foreach (INamespaceObject item in this.Objects.Where(item => item != target && item.Name.OscAddress.StartsWith(address + "/")))
            {
                OscType.State(item);
            }
        }

        /// <summary>
        /// Sends the type of each member whose address the pattern matches; false when there is none.
        /// </summary>
        public bool TypeOf(string address)
        {
            var found = this.Members.Where(item => item.Member.Property != null && OscAddress.IsMatch(address, item.Address)).ToArray();

            foreach (var item in found)
            {
                OscConnection.Send(OscMessages.TypeOf(item.Address, item.Member.ValueType));
            }

            return found.Length > 0;
        }

        /// <summary>
        /// Sends the argument types and usage of each member whose address the pattern matches.
        /// </summary>
        public void Usage(string address)
        {
            var found = this.Members.Where(item => OscAddress.IsMatch(address, item.Address)).ToArray();

            foreach (var item in found)
            {
                OscConnection.Send("/usage", item.Address, item.Member.ArgumentTypes, item.Member.Attribute.Usage ?? string.Empty);
            }

            if (found.Length == 0)
            {
                OscConnection.Send(OscMessages.Error($"No member found at address \"{address}\"."));
            }
        }

        /// <summary>
        /// Detaches every member, then disposes every object that is disposable.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in this.Members)
            {
                this.addressManager.Detach(item.Address, item.Handler);
            }

            INamespaceObject[] items = this.Objects;

            lock (this.objects)
            {
                this.members.Clear();
                this.objects.Clear();
            }

            foreach (IDisposable item in items.OfType<IDisposable>())
            {
                item.Dispose();
            }
        }
    }
}

namespace Rug.Osc.Namespaces.Collections
{
    /// <summary>
    /// A list whose items are also added to a namespace.
    /// </summary>
    public class List<T> : System.Collections.Generic.List<T> where T : INamespaceObject
    {
        private readonly Namespace space;

        public List(Namespace space)
        {
            this.space = space;
        }

        public new void Add(T item)
        {
            base.Add(item);

            this.space.Add(item);
        }

        public new void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                this.Add(item);
            }
        }
    }

    /// <summary>
    /// A dictionary whose values are also added to a namespace.
    /// </summary>
    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> where TValue : INamespaceObject
    {
        private readonly Namespace space;

        public Dictionary(Namespace space)
        {
            this.space = space;
        }

        public new void Add(TKey key, TValue value)
        {
            base.Add(key, value);

            this.space.Add(value);
        }
    }
}
