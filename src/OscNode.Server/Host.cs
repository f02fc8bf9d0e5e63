/*
 * Hosts the root of an OSC object namespace on one connection: it loads the object tree from an
 * XML file, binds every object, advertises the connection for discovery and keeps the process
 * alive until a system object asks it to close or restart. A caller constructs it, calls Load,
 * then Start, then blocks in Wait. The Closing and Restarting handlers record the reason in
 * LifeCycle and release Wait, after which Dispose unbinds and tears down the tree. Load and Save
 * share syncLock, so a save requested over OSC cannot interleave with a load.
 */
using System;
using Rug;
using Rug.Osc;
using Rug.Osc.Connection;
using Rug.Osc.Reflection;
using Rug.Osc.Namespaces;
using Rug.Osc.Ahoy;
using Rug.Loading;

using System.Xml.Linq;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Net.NetworkInformation;

namespace OscNode.Server
{
    [Name("Host")]
    public class Host : IDisposable, IObject, INamespaceObject, ILoadable
    {
        /// <summary>
        /// Manual reset and initially unsignalled: once a close or restart request sets it, it
        /// stays set, so Wait returns at once for every later caller too.
        /// </summary>
        private readonly ManualResetEvent exitEvent = new ManualResetEvent(false);

        private readonly object syncLock = new object();

        private readonly object disposeLockObject = new object();
        /// <summary>
        /// True only while the first Dispose call is inside its try block; a nested call made
        /// during that time takes the other branch.
        /// </summary>
        bool insideDispose;

        private readonly IReporter reporter;

        private readonly IOscConnection connection;

        private readonly NamespaceRoot root;

        private AhoyServiceProvider ahoyService;

        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Holds the path exactly as passed to Load, before resolution; the Saving handler writes
        /// back to this path.
        /// </summary>
        [OscMemberAttribute(null, "")]
        public string ConfigurationFile { get; private set; }

		public Bounds2D Bounds { get; set; }

        public Name Name { get; } = new Name();

        public string ThreadName { get; private set; } = string.Empty;

        [OscNamespace("/")]
        public Namespace Namespace { get; }

		public HostLifeCycle LifeCycle { get; private set; }

        [OscMemberAttribute(null, "", Usage ="Gets the version of the host API.")]
        public string Version { get; private set; } = typeof(Host).Assembly.GetName().Version.ToString();
        public Host(IReporter reporter, IOscConnection connection)
        {
            Namespace = new Namespace(Name);

            // Done before any file is read, so that the types in these assemblies are known to
            // Loader when Load populates the tree.
            Loader.CacheLoadables(typeof(IOscConnection).Assembly);
            Loader.CacheLoadables(typeof(IOscMember).Assembly);
            Loader.CacheLoadables(typeof(IObject).Assembly);

            this.reporter = reporter;
            this.connection = connection;

            // The namespace root shares the connection's address manager, the same one whose
            // UnknownAddress event is hooked next.
            this.root = new NamespaceRoot(this.connection.OscAddressManager);

            this.connection.OscAddressManager.UnknownAddress += OscAddressManager_UnknownAddress;

            // The host places itself into its own root namespace.
            this.root.Namespace.Add(this);

			LifeCycle = HostLifeCycle.NotStarted;
        }

        private void OscAddressManager_UnknownAddress(object sender, UnknownAddressEventArgs e)
        {
            // Replies to any incoming message whose address matched no object, naming that address
            // in the error.
            OscConnection.Send(OscMessages.Error($"No object found at address \"{e.Address}\"."));
        }

        public bool Load(string path)
        {
            // Stored before the file check, so a later save request writes to this path even when
            // this load fails.
            ConfigurationFile = path;

            string newpath = Helper.ResolvePath(path);

            if (File.Exists(newpath) == false)
            {
				reporter.PrintWarning(ReportVerbosity.Critical, $"OscNode file \"{newpath}\" not found.");
				
                return false;
            }

            LoadContext context = new LoadContext(reporter);

            try
            {
                XDocument document = XDocument.Load(newpath);

                // Problems found while populating are gathered in context; they are reported next,
                // and a critical one makes the result false.
                this.Load(context, document.Root);

                context.ReportErrors();

                if (context.HasHadCriticalError)
                {
                    reporter.PrintError($"Failed to load OscNode file \"{newpath}\".");

                    return false;
                }

                reporter.PrintEmphasized($"Loaded OscNode file \"{newpath}\".");

                return true;
            }
            catch (Exception ex)
            {
                // Errors gathered before the exception are still reported, followed by the
                // exception message; the method returns false instead of rethrowing.
                context.ReportErrors(false);
                reporter.PrintError($"Exception while loading \"{newpath}\". {ex.Message}");

				return false;
            }
        }

        public bool Save(string path)
        {
            string newpath = Helper.ResolvePath(path);

            LoadContext context = new LoadContext(reporter);

            try
            {
                XDocument document = new XDocument();

                // The root element is always named Host; Save(context, element) fills in its
                // content.
                XElement root = new XElement("Host");

                document.Add(root);

                this.Save(context, root);

                context.ReportErrors(false);

                // Checked before document.Save, so a failed serialisation leaves any existing file
                // on disk untouched.
                if (context.HasHadCriticalError)
                {
                    reporter.PrintError($"Failed to save OscNode file \"{newpath}\".");

                    return false;
                }

                document.Save(newpath);

                context.Reporter.PrintEmphasized($"Saved OscNode file \"{newpath}\".");

                return true;
            }
            catch (Exception ex)
            {
                // The exception is reported through the context, using the path as given rather
                // than the resolved one.
                context.Error($"Exception while saving OscNode file \"{path}\". {ex.Message}");
                
				return false;
            }
        }

        /// <summary>
        /// Wires this host to the system object at /sys and caches the scene group at /scenes;
        /// either may be absent, in which case its features stay inactive. Unbind reverses exactly
        /// these steps, so the two must be kept in step or handlers would be attached twice.
        /// </summary>
        public void Bind()
        {
            Sys sys = this.root.FindObject<Sys>("/sys");

            if (sys != null)
            {
                sys.Closing += SysObject_Closing;
                sys.Restarting += SysObject_Restarting;
                sys.Saving += SysObject_Saving;
            }

            this.sceneGroup = this.root.FindObject<OscSceneGroup>("/scenes");
        }

        public void Unbind()
        {
            Sys sys = this.root.FindObject<Sys>("/sys");

            if (sys != null)
            {
                sys.Closing -= SysObject_Closing;
                sys.Restarting -= SysObject_Restarting;
                sys.Saving -= SysObject_Saving;
            }

            this.sceneGroup = null;
        }

        /// <summary>
        /// Calls Bind on every object in the root that implements IObject and skips the rest. Load
        /// runs this only after populating, so each object can look the others up by address.
        /// </summary>
        public void BindAll()
        {
            foreach (INamespaceObject item in this.root.Objects)
            {
                (item as IObject)?.Bind();
            }
        }

        public void UnbindAll()
        {
            foreach (INamespaceObject item in this.root.Objects)
            {
                (item as IObject)?.Unbind();
            }
        }

        /// <summary>
        /// LifeCycle is updated before the event is set, so the thread released from Wait can read
        /// whether to close or to restart.
        /// </summary>
        private void SysObject_Closing(object sender, EventArgs e)
        {
			this.LifeCycle = HostLifeCycle.Closing;

            this.exitEvent.Set();
        }
        
		private void SysObject_Restarting(object sender, EventArgs e)
        {
			this.LifeCycle = HostLifeCycle.Restarting;
			
            this.exitEvent.Set();
        }

        private void SysObject_Saving(object sender, EventArgs e)
        {
            // Rewrites the file the host was loaded from, through the path-based Save.
            this.Save(this.ConfigurationFile);
        }

        /// <summary>
        /// Populates the host from node under syncLock, then binds every object and loads static
        /// resources. On a critical error it returns before binding, which leaves the objects
        /// unbound.
        /// </summary>
        public void Load(LoadContext context, XElement node)
        {
            lock (this.syncLock)
            {
                OscType.Load(this, context, node);

                if (context.HasHadCriticalError)
                {
                    return;
                }

                BindAll();

                StaticResourceMaster.LoadResources(context);
            }
        }

        public void Save(LoadContext context, XElement element)
        {
            lock (this.syncLock)
            {
                OscType.Save(this, context, element);
            }
        }

        /// <summary>
        /// Blocks the calling thread until a close or restart request sets exitEvent; read
        /// LifeCycle afterwards to learn which one it was.
        /// </summary>
        public void Wait()
        {
            this.exitEvent.WaitOne();
        }

        /// <summary>
        /// Needs the connection's info to be an IOscNetworkConnectionInfo. It advertises one
        /// discovery service on that adapter with the descriptor and send and receive ports,
        /// records the calling thread's name and marks the host Running.
        /// </summary>
        public void Start()
        {
            IOscNetworkConnectionInfo info = this.connection.ConnectionInfo as IOscNetworkConnectionInfo;

            this.ahoyService = new AhoyServiceProvider(info.NetworkAdapterIPAddress);

            this.ahoyService.Add(new AhoyService(info.Descriptor, info.SendPort, info.ReceivePort, null));

            this.ahoyService.Start();

            this.ThreadName = Thread.CurrentThread.Name;

			this.LifeCycle = HostLifeCycle.Running;
        }

        /// <summary>
        /// Under disposeLockObject, the first call unbinds every object and disposes the root, and
        /// resets insideDispose even if that throws. Because C# locks are reentrant, a nested
        /// Dispose on the same thread during that work reaches the else branch, which disposes the
        /// discovery service and unloads static resources.
        /// </summary>
        public void Dispose()
        {
            lock (this.disposeLockObject)
            {
                if (this.insideDispose == false)
                {
                    try
                    {
                        this.insideDispose = true;
                        this.UnbindAll();

                        this.root.Dispose();
                    }
                    finally
                    {
                        this.insideDispose = false;
                    }
                }
                else
                {
                    this.ahoyService?.Dispose();
                    StaticResourceMaster.UnloadResources();
                }
            }
        }

        [OscMethod(null, "", Usage = "Return all osc members and values.")]
        public void State()
        {
            try
            {
                // Sends every OSC member and its value under the host's address; a failure is
                // reported back as an object error on this method's address instead of
                // propagating.
                this.root.StateOf(this.Name.OscAddress, this);
            }
            catch (Exception ex)
            {
                OscConnection.Send(OscMessages.ObjectError(OscType.GetMemberAddress(this.GetType(), this.Name.OscAddress, MethodBase.GetCurrentMethod().Name), ex.Message));
            }
        }

        /// <summary>
        /// Set by Bind from /scenes and cleared by Unbind; while it is null, Scene does nothing.
        /// </summary>
        private OscSceneGroup sceneGroup;

        [OscMethod(null, "", Usage = "Change the scene in the master scene group.")]
        public void Scene(int scene, int page = 0)
        {
            try
            {
                // page defaults to 0, so a message carrying only the value 3 switches to scene 3
                // on page 0.
                this.sceneGroup?.SwitchToScene(scene, page);
            }
            catch (Exception ex)
            {
                OscConnection.Send(OscMessages.ObjectError(OscType.GetMemberAddress(this.GetType(), this.Name.OscAddress, MethodBase.GetCurrentMethod().Name), ex.Message));
            }
        }
    }
}
