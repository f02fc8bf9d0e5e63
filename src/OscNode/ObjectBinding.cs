/*
 * Holds a reference to another object by its address text: Bind looks the name up from the owner's
 * root, and Unbind drops the reference.
 */
using Rug.Osc.Namespaces;
using Rug.Osc.Reflection;
using Rug.Osc.Reflection.Serialization;

namespace OscNode
{
    [OscSerializable()]
    public class ObjectBinding<T> where T : class, IObject
    {
        private IObject owner;

        [OscMember()]
        [OscValue("")]
        public string Name { get; set; }
        
        public T Value { get; private set; }

        public ObjectBinding(IObject owner)
        {
            this.owner = owner;
        }

        public void Bind() { Value = owner.Name.Root.FindObject<T>(Name); }

        public void Unbind()
        {
            if(Value != null)
            {
                // Copies the bound object's current address back into Name, so a later Bind can
                // find it again.
                Name = Value.Name.OscAddress;
            }

            Value = null;
        }
    }
}
