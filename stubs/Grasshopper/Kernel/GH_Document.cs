// Plain stand-in for Grasshopper (part of the Rhino host), for this project: only the members the
// plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel
{
    /// <summary>Keeps its objects in order; solving does nothing.</summary>
    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();

        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            _objects.Insert(Math.Clamp(index, 0, _objects.Count), obj);
            return true;
        }

        /// <summary>Removes the object and the wires that start at its params.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            var gone = ParamsOf(obj).ToList();
            foreach (var param in _objects.SelectMany(ParamsOf))
                foreach (var source in gone) param.Sources.Remove(source);
            return true;
        }

        public void NewSolution(bool expireAllObjects)
        {
        }

        private static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj) =>
            obj is IGH_Component component ? component.Params.Input.Concat(component.Params.Output)
            : obj is IGH_Param param ? new[] { param }
            : Enumerable.Empty<IGH_Param>();
    }

    /// <summary>The open documents.</summary>
    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        private readonly List<GH_Document> _documents = new List<GH_Document>();

        public void AddDocument(GH_Document document) => _documents.Add(document);

        public IEnumerator<GH_Document> GetEnumerator() => _documents.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
