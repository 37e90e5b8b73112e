// Stand-in for Dynamo for Revit (DynamoCore, ProtoGeometry, RevitNodes): a host program, not rebuilt here.
// It holds the node attributes and the wrappers of Revit documents and elements that Orchid.IfcExport uses.
using System;

namespace Autodesk.DesignScript.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class DefaultArgumentAttribute : Attribute
    {
        public DefaultArgumentAttribute(string argumentExpression) { }
    }
}

namespace Dynamo.Graph.Nodes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class NodeCategoryAttribute : Attribute
    {
        public NodeCategoryAttribute(string category) { }
    }
}

namespace Revit.Application
{
    public class Document
    {
        public Document(Autodesk.Revit.DB.Document document)
        {
            InternalDocument = document;
        }

        // The document Dynamo runs in, set by the host.
        public static Document Current { get; set; }

        public Autodesk.Revit.DB.Document InternalDocument { get; }
    }
}

namespace Revit.Elements
{
    public class Element
    {
        public Element(Autodesk.Revit.DB.Element element)
        {
            InternalElement = element;
        }

        public Autodesk.Revit.DB.Element InternalElement { get; }
    }
}

namespace Revit.Elements.Views
{
    public class View : Element
    {
        public View(Autodesk.Revit.DB.View view) : base(view) { }
    }
}
