/*
 * A numbered scene holding an ordered list of scripts, loaded from and saved to the scene's XML
 * element alongside its base members.
 */
using System.Xml.Linq;
using Rug.Loading;
using Rug.Osc.Namespaces;
using Rug.Osc.Namespaces.Collections;
using Rug.Osc.Reflection;

namespace OscNode.Server
{
    [Name("Scene")]
    public class OscScene : ObjectBase
    {
        [OscMember]
        public int Id { get; set; }

        public List<OscScript> Scripts { get; }
        
        [OscNamespace("/")]
        [NonLoadable]
        public Rug.Osc.Namespaces.Namespace Namespace { get; }

        public OscScene()
        {
            Namespace = new Namespace(Name);
            // The script list is created with the scene's own namespace, which is exposed at "/"
            // relative to the scene.
            Scripts = new List<OscScript>(Namespace);
        }

        public override void Load(LoadContext context, XElement node)
        {
            base.Load(context, node);

            // A null result from the loader is treated as no scripts.
            Scripts.AddRange(Loader.LoadObjects<OscScript>(context, node) ?? new OscScript[0]);
        }

        public override void Save(LoadContext context, XElement element)
        {
            base.Save(context, element);

            Loader.SaveObjects(context, element, Scripts);
        }
    }
}
