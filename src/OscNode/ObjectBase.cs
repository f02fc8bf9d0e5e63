using Rug.Loading;
using Rug.Osc.Namespaces;
using Rug.Osc.Reflection;

namespace OscNode
{
    /// <summary>
    /// Provides a base class for all osc managed objects
    /// </summary>
    public class ObjectBase : IObject 
    {
        /// <summary>
        /// Enable or disable the object
        /// </summary>
        [OscMember]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// The name of the thread that the system calls should be made in
        /// </summary>
        [OscMember]
        [NonLoadableAttribute]
        public string ThreadName { get; protected set; } = "";

        [OscMember]
        public Bounds2D Bounds { get; set; } = Bounds2D.Empty;

        /// <summary>
        /// Defaults to /unnamed. Read-only, so this Name instance is never replaced.
        /// </summary>
        [OscMember]
        public Name Name { get; } = new Name("/unnamed", false);

        #region INamespaceObject

        [OscMethod(Usage = "Return all osc members and values.")]
        public virtual void State()
        {
            // Reports every OSC member and its current value through reflection.
            OscType.State(this);
        }

        #endregion

        #region IBindable

        /// <summary>
        /// Empty by default so derived classes override only what they need; Unbind is the same.
        /// </summary>
        public virtual void Bind()
        {

        }

        #endregion

        #region ILoadable

        public virtual void Load(LoadContext context, System.Xml.Linq.XElement node)
        {
            // Reflection-driven. OSC members are read from the XML node, except ones marked
            // NonLoadable such as ThreadName.
            OscType.Load(this, context, node);
        }

        public virtual void Save(LoadContext context, System.Xml.Linq.XElement element)
        {
            OscType.Save(this, context, element);
        }

        public virtual void Unbind()
        {

        }

        #endregion
    }
}
