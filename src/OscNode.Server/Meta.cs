/*
 * Serves introspection queries at the OSC address "/meta". Type describes a named type, TypeOf
 * reports the types of objects matched by an address pattern, and Usage asks the namespace root to
 * report usage for an address. Each lookup goes through the root of this object's name. When there
 * is no root, the lookup does nothing. Failures are sent back over OscConnection as object errors
 * addressed to the member that failed, built from this type, "/meta" and the calling method's
 * name.
 */
using System.Reflection;
using Rug.Loading;
using Rug.Osc;
using Rug.Osc.Connection;
using Rug.Osc.Namespaces;
using Rug.Osc.Reflection;

namespace OscNode.Server
{    
    [Name("Meta")]
    public class Meta : IObject
    {
        [OscMember]
        public bool Enabled { get; set; } = true;

        public Name Name { get; } = new Name("/meta", true);
        public string ThreadName { get; } = string.Empty;

        public Bounds2D Bounds { get; set; }

        public void Bind()
        {
            
        }

        public void Load(LoadContext context, System.Xml.Linq.XElement node)
        {
        }

        public void Save(LoadContext context, System.Xml.Linq.XElement element)
        {
        }

        public void State()
        {
            try
            {
                // With no root this is a no-op; any exception while reporting state becomes an
                // object error for the State member instead of propagating.
                Name.Root?.StateOf(Name.OscAddress, this);
            }
            catch (System.Exception e)
            {
                OscConnection.Send(OscMessages.ObjectError(OscType.GetMemberAddress(GetType(), Name.OscAddress, System.Reflection.MethodBase.GetCurrentMethod().Name), e.Message));
            }
        }

        public void Unbind()
        {            
        }

        [OscMethod(null, "", Usage = "Return the description of a type.")]
        public void Type(string typeName)
        {
            OscType type;

            // A type is only known once its type information has been loaded; an unknown name
            // sends an error rather than throwing.
            if (OscType.TryGetType(typeName, out type) == false)
            {
                OscConnection.Send(OscMessages.ObjectError(OscType.GetMemberAddress(GetType(), Name.OscAddress, System.Reflection.MethodBase.GetCurrentMethod().Name), "No type information has been loaded for type \"{0}\".", typeName));
            }
            else
            {
                type.Describe();                
            }
        }

        [OscMethod(null, "", Usage = "Return the type of object at the address.")]
        public void TypeOf(string queryAddress)
        {
            // The root address "/" is let through explicitly; any other string must pass the
            // address pattern check or the query ends with an error.
            if (queryAddress != "/" && OscAddress.IsValidAddressPattern(queryAddress) == false)
            {
                OscConnection.Send(OscMessages.ObjectError(OscType.GetMemberAddress(GetType(), Name.OscAddress, System.Reflection.MethodBase.GetCurrentMethod().Name), "Query address \"{0}\" is not a valid osc address.", queryAddress));
                return;
            }

            var root = Name.Root;

            if (root == null)
                return;

            bool objectsFound = false;

            // A pattern can match several objects, and each match sends its own TypeOf reply.
            foreach (var o in root.FindObjects(queryAddress))
            {
                OscConnection.Send(OscMessages.TypeOf(o.Name.OscAddress, o.GetType()));
                objectsFound = true;
            }

            if (objectsFound)
                return;
            // The root is asked directly only when no object matched; a true result means it
            // answered, otherwise a not-found error is sent.
            if (root.TypeOf(queryAddress)) return;
            OscConnection.Send(OscMessages.ObjectError(OscType.GetMemberAddress(GetType(), Name.OscAddress, System.Reflection.MethodBase.GetCurrentMethod().Name), "No object found at address \"{0}\".", queryAddress));
        }

        [OscMethod(null, "", Usage = "Return the usage of an address.")]
        public void Usage(string address)
        {
            if (address != "/" && OscAddress.IsValidAddressPattern(address) == false)
            {
                OscConnection.Send(OscMessages.ObjectError(OscType.GetMemberAddress(GetType(), Name.OscAddress, System.Reflection.MethodBase.GetCurrentMethod().Name), "Address \"{0}\" is not a valid osc address.", address));
                return;
            }

            Name.Root?.Usage(address);
        }
    }
}
