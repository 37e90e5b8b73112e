/*
 * Resolves which Revit document a node works on: the Dynamo document it is given or, when that is
 * null, the current one. For project-only nodes it refuses a family document with an exception.
 */
using System;

namespace Orchid.RevitProject.Common
{
    internal static class Document
    {
        internal static Autodesk.Revit.DB.Document InitGenericDocument(Revit.Application.Document document)
        {
            return (document ?? Revit.Application.Document.Current).InternalDocument;
        }

        internal static Autodesk.Revit.DB.Document InitProjectDocument(Revit.Application.Document document)
        {
            Autodesk.Revit.DB.Document doc = InitGenericDocument(document);
            if (doc.IsFamilyDocument)
            {
                throw new Exception("This node needs a project document, not a family document.");
            }
            return doc;
        }
    }
}
