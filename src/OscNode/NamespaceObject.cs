/*
 * Extends ObjectBase with a Namespace created at construction and tagged with the address "/".
 */
using Rug.Loading;
using Rug.Osc;
using Rug.Osc.Namespaces;
using Rug.Osc.Reflection;

namespace OscNode
{
    public class NamespaceObject : ObjectBase
    {
        [OscNamespaceAttribute("/")]
        public Namespace Namespace { get; private set; } = new Namespace();
    }
}
