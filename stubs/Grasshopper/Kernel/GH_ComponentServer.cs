// Plain stand-in for Grasshopper (part of the Rhino host), for this project: only the members the
// plug-in calls, and a handful of registered objects.
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Special;

namespace Grasshopper.Kernel
{
    public interface IGH_ObjectProxy
    {
        IGH_InstanceDescription Desc { get; }
        bool Obsolete { get; }
        IGH_DocumentObject CreateInstance();
    }

    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        private readonly Func<IGH_DocumentObject> _create;

        public GH_ObjectProxy(Func<IGH_DocumentObject> create, bool obsolete = false)
        {
            _create = create;
            Obsolete = obsolete;
            Desc = create();
        }

        public IGH_InstanceDescription Desc { get; }
        public bool Obsolete { get; }
        public IGH_DocumentObject CreateInstance() => _create();
    }

    /// <summary>The objects that can be placed on a canvas.</summary>
    public class GH_ComponentServer
    {
        public List<IGH_ObjectProxy> ObjectProxies { get; } = new List<IGH_ObjectProxy>
        {
            // An older Addition, kept registered as obsolete so old files still open.
            new GH_ObjectProxy(() => new AdditionComponent(), obsolete: true),
            new GH_ObjectProxy(() => new GH_NumberSlider()),
            new GH_ObjectProxy(() => new AdditionComponent()),
            new GH_ObjectProxy(() => new MultiplicationComponent()),
            new GH_ObjectProxy(() => new CSharpScriptComponent())
        };
    }
}
