// Plain stand-in for Grasshopper (part of the Rhino host), for this project: only the members the
// plug-in calls.
using System;
using System.Drawing;

namespace Grasshopper.Kernel
{
    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }
        IGH_Attributes Attributes { get; }
        void CreateAttributes();
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        IGH_Attributes GetTopLevel { get; }
        IGH_DocumentObject DocObject { get; }
    }

    /// <summary>Attributes of a top-level object: its own top level.</summary>
    public class GH_Attributes : IGH_Attributes
    {
        public GH_Attributes(IGH_DocumentObject owner) => DocObject = owner;

        public PointF Pivot { get; set; }
        public bool Selected { get; set; }
        /// <summary>
        /// In this stub every attributes object is its own top level, while in Grasshopper the
        /// attributes of a param that sits on a component give the component's attributes here.
        /// </summary>
        public IGH_Attributes GetTopLevel => this;
        public IGH_DocumentObject DocObject { get; }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickName, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickName;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; } = Guid.NewGuid();

        /// <summary>Null until CreateAttributes; a component's own params keep none.</summary>
        public IGH_Attributes Attributes { get; private set; }

        public void CreateAttributes() => Attributes = new GH_Attributes(this);
    }
}
