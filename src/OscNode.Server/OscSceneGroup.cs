/*
 * Groups scenes by their Id and lets an OSC call switch scenes by running one script of the chosen
 * scene. Scenes come from child elements on Load and are written back from the dictionary's values
 * on Save.
 */
using System.Xml.Linq;
using Rug;
using Rug.Loading;
using Rug.Osc.Connection;
using Rug.Osc.Namespaces;
using Rug.Osc.Namespaces.Collections;
using Rug.Osc.Reflection;

namespace OscNode.Server
{
    [Name("SceneGroup")]
    public class OscSceneGroup : ObjectBase
    {
        public Dictionary<int, OscScene> Scenes { get; }

        [OscNamespace("/")]
        [NonLoadable]
        public Rug.Osc.Namespaces.Namespace Namespace { get; }

        public OscSceneGroup()
        {
            Namespace = new Rug.Osc.Namespaces.Namespace(Name);
            Scenes = new Dictionary<int, OscScene>(Namespace);
        }

        public override void Load(LoadContext context, XElement node)
        {
            base.Load(context, node);

            foreach (var scene in Loader.LoadObjects<OscScene>(context, node) ?? new OscScene[0])            
            {
                // The loaded Id becomes the key, so it is the number SwitchToScene expects.
                Scenes.Add(scene.Id, scene);
            }
        }

        public override void Save(LoadContext context, XElement element)
        {
            base.Save(context, element);

            Loader.SaveObjects(context, element, Scenes.Values);
        }

        [OscMethod("/.", "Change the active scene.")]
        public void SwitchToScene(int scene, int page = 0)
        {
            if (Scenes.TryGetValue(scene, out OscScene activeScene) == false)
            {
                // An unknown scene number is reported together with the requested page, and
                // nothing runs.
                OscConnection.Reporter.PrintError(Direction.Action, Name.OscAddress, $"Unknown scene {scene}, {page}");
            }
            else
            {
                if (activeScene.Scripts.Count == 0)
                    return;

                // The page is clamped to the script range: with three scripts, page 5 runs index 2
                // and page -1 runs index 0; a scene with no scripts has already returned above.
                activeScene.Scripts[System.Math.Min(System.Math.Max(page, 0), activeScene.Scripts.Count - 1)].Run();
            }
        }      
    }
}
