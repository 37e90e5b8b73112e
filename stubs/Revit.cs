// Stand-in for the Revit API (RevitAPI, RevitAPIUI): Revit is a host program and is not rebuilt here.
// It holds the members that Orchid.IfcExport calls, in plain form; Document.Export writes the options
// it was handed, one Name=Value line each, in place of Revit's IFC writer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Autodesk.Revit.DB.IFC;

namespace Autodesk.Revit.DB.Mechanical
{
    // IFC.cs imports this namespace; a namespace with no type is not kept in the assembly.
    internal static class Namespace { }
}

namespace Autodesk.Revit.DB
{
    public class Document
    {
        internal readonly List<Element> Elements = new List<Element>();
        private View activeView;

        public Document(string pathName, bool isFamilyDocument = false)
        {
            PathName = pathName;
            IsFamilyDocument = isFamilyDocument;
        }

        public string PathName { get; }
        public string Title => Path.GetFileNameWithoutExtension(PathName);
        public bool IsFamilyDocument { get; }
        public bool IsModifiable => OpenTransaction != null;
        internal Transaction OpenTransaction { get; set; }

        // Revit refuses a change to a document that has no open transaction.
        internal void EnsureModifiable()
        {
            if (!IsModifiable)
            {
                throw new InvalidOperationException("Modification outside of a transaction.");
            }
        }

        public View ActiveView
        {
            // A document with no active view throws here, whereas Revit's ActiveView gives null
            // for a document that is not the active one.
            get { return activeView ?? throw new InvalidOperationException("The document has no active view."); }
            set { activeView = value; }
        }

        // The stand-in has no element types: the views it makes take any type id.
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) => new ElementId(-1);

        public bool Export(string folder, string name, IFCExportOptions options)
        {
            string extension = options.Options.TryGetValue("IFCFileType", out string format) && format.EndsWith("ZIP") ? "ifcZIP" : "ifc";
            File.WriteAllLines(Path.Combine(folder, $"{name}.{extension}"), options.Options.Select(x => $"{x.Key}={x.Value}"));
            return true;
        }
    }

    /// <summary>
    /// Equals is not overridden, so two ids with the same number are unequal here, unlike Revit's
    /// ElementId, which compares the numbers.
    /// </summary>
    public class ElementId
    {
        private readonly int id;

        public ElementId(int id)
        {
            this.id = id;
        }

        public override string ToString() => id.ToString();
    }

    public enum ElementTypeGroup
    {
        ViewType3D
    }

    public enum BuiltInParameter
    {
        VIEW_PHASE
    }

    public class Element
    {
        private readonly Dictionary<BuiltInParameter, Parameter> parameters = new Dictionary<BuiltInParameter, Parameter>();

        public Element(Document document, string name)
        {
            Document = document;
            Name = name;
            document.Elements.Add(this);
            Id = new ElementId(document.Elements.Count);
        }

        public ElementId Id { get; }
        public string Name { get; }
        public Document Document { get; }

        public Parameter get_Parameter(BuiltInParameter parameter)
        {
            if (!parameters.ContainsKey(parameter))
            {
                parameters[parameter] = new Parameter(Document);
            }
            return parameters[parameter];
        }
    }

    public class View : Element
    {
        public View(Document document, string name) : base(document, name) { }
    }

    public class View3D : View
    {
        public View3D(Document document, string name) : base(document, name) { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            // The type id is ignored here, whereas Revit rejects an id that is not a 3D view
            // family type.
            document.EnsureModifiable();
            return new View3D(document, "3D View");
        }
    }

    public class Parameter
    {
        private readonly Document document;
        private ElementId value = new ElementId(-1);

        internal Parameter(Document document)
        {
            this.document = document;
        }

        public ElementId AsElementId() => value;

        public bool Set(ElementId id)
        {
            document.EnsureModifiable();
            value = id;
            return true;
        }
    }

    public class Transaction
    {
        private readonly Document document;

        public Transaction(Document document, string name)
        {
            // The name is dropped here, whereas Revit keeps it as the transaction's name, shown in
            // the undo list.
            this.document = document;
        }

        public void Start()
        {
            if (document.IsModifiable)
            {
                throw new InvalidOperationException("The document has an open transaction already.");
            }
            document.OpenTransaction = this;
        }

        public void Commit() => document.OpenTransaction = null;

        public void RollBack() => document.OpenTransaction = null;
    }

    public class ElementClassFilter
    {
        public ElementClassFilter(Type type)
        {
            Type = type;
        }

        internal Type Type { get; }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document)
        {
            elements = document.Elements;
        }

        public FilteredElementCollector WherePasses(ElementClassFilter filter)
        {
            elements = elements.Where(x => x.GetType() == filter.Type);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum IFCVersion
    {
        /// <summary>
        /// This enum has only six members, whereas Revit's IFCVersion has more, such as IFC2x2 and
        /// IFCCOBIE, so member counts and numeric values differ.
        /// </summary>
        Default, IFC2x3, IFC2x3CV2, IFC4, IFC4RV, IFC4DTV
    }
}

namespace Autodesk.Revit.DB.IFC
{
    public enum IFCFileFormat
    {
        Ifc, IfcXML, IfcZIP, IfcXMLZIP
    }

    public class IFCExportOptions
    {
        internal readonly Dictionary<string, string> Options = new Dictionary<string, string>();

        public IFCVersion FileVersion { set { AddOption(nameof(FileVersion), value.ToString()); } }

        public ElementId FilterViewId { set { AddOption(nameof(FilterViewId), value.ToString()); } }

        public void AddOption(string name, string value) => Options[name] = value;
    }
}

namespace Autodesk.Revit.UI
{
    public enum PostableCommand
    {
        Default3DView
    }

    public class RevitCommandId
    {
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId();
    }

    public class UIApplication
    {
        // Revit would run the command once the current one ends; this stand-in has no command queue.
        public void PostCommand(RevitCommandId commandId) { }
    }
}
