/*
 * Keeps a process-wide registry of resources keyed by string, and loads or unloads all of them
 * together. Registration, the untyped lookup, removal and the load and unload passes share one
 * lock. A flag records whether the last pass was a load, so a resource removed while loaded is
 * unloaded as it leaves.
 */
using Rug.Loading;
using System.Collections.Generic;

namespace OscNode
{
    public interface IStaticResource
    {
        void LoadResources(LoadContext context);
        void UnloadResources();
    }

    public static class StaticResourceMaster
    {
        private readonly static Dictionary<string, IStaticResource> staticResources = new Dictionary<string, IStaticResource>();
        private readonly static object syncObject = new object();

        public static bool ResourcesAreLoaded { get; private set; }

        public static void LoadResources(LoadContext context)
        {
            lock (syncObject)
            {
                // The flag is set before the loop, so it reads true even if a resource throws
                // partway through.
                ResourcesAreLoaded = true;
                
                foreach (var item in staticResources.Values) item.LoadResources(context);
            }
        }

        public static void RegisterStaticResource(string key, IStaticResource controller)
        {
            lock (syncObject)
            {
                IStaticResource contained;
                // Registering the same instance again under its key does nothing; a different
                // instance under a taken key throws.
                if (staticResources.TryGetValue(key, out contained))
                {
                    if (contained== controller) 
                        return;

                    throw new System.Exception(string.Format("The key {0} already represents a resource controller.", key));
                }

                staticResources.Add(key, controller);
            }
        }

        public static bool TryGetStaticResource(string key, out IStaticResource controller)
        {
            lock (syncObject)
            {
                return staticResources.TryGetValue(key, out controller);
            }
        }

        public static bool TryGetStaticResource<T>(string key, out T controller) where T : IStaticResource
        {
            IStaticResource result;

            // Returns false both when the key is absent and when the stored resource is not a T.
            if (staticResources.TryGetValue(key, out result) && result is T)
            {
                controller = (T)result;
                return true;
            }

            controller = default(T);
            return false;
        }

        public static void UnloadResources()
        {
            lock (syncObject)
            {
                ResourcesAreLoaded = false;

                foreach (var item in staticResources.Values) item.UnloadResources();
            }
        }

        public static void UnregisterStaticResource(string key)
        {
            lock (syncObject)
            {
                IStaticResource controller;

                // Unknown keys are ignored.
                if (staticResources.TryGetValue(key, out controller) == false) return;

                staticResources.Remove(key);

                // Only a loaded resource is unloaded, which keeps load and unload calls paired.
                if (ResourcesAreLoaded)
                    controller.UnloadResources();
            }
        }
    }
}
