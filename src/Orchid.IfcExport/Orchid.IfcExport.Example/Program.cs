using System;
using System.IO;
using System.Linq;

namespace Orchid.IfcExport.Example
{
    // Plays Dynamo for Revit's part: a project document is open, the IFC add-in has been run once,
    // and a graph calls the IFC nodes. The first argument names the IFC file (without extension).
    internal static class Program
    {
        internal static void Main(string[] args)
        {
            // Everything goes under the temp folder, so the example needs no saved project
            // location; with no argument the export lands beside Sample.rvt.
            string folder = Path.Combine(Path.GetTempPath(), "Orchid.IfcExport.Example");
            Directory.CreateDirectory(folder);
            var document = new Autodesk.Revit.DB.Document(Path.Combine(folder, "Sample.rvt"));
            var view = new Autodesk.Revit.DB.View3D(document, "{3D}");
            document.ActiveView = view;
            new Autodesk.Revit.DB.Element(document, "Existing");
            var phase = new Autodesk.Revit.DB.Element(document, "New Construction");
            var transaction = new Autodesk.Revit.DB.Transaction(document, "New view");
            transaction.Start();
            // The view phase is set inside a transaction because Export reads VIEW_PHASE as the
            // phase to put back after writing.
            view.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.VIEW_PHASE).Set(phase.Id);
            transaction.Commit();
            Revit.Application.Document.Current = new Revit.Application.Document(document);
            // Setting the map's document stands for having run the IFC add-in once; without it,
            // saving a setup fails.
            BIM.IFC.Export.UI.IFCExportConfigurationsMap.Document = document;

            Console.WriteLine(IFC.ReadMe());
            Console.WriteLine("Settings: " + string.Join(", ", IFC.Settings().Select(x => x.Name)));
            var setting = IFC.CreateSetting("Example");
            IFC.SettingGeneral(setting, "IFC4", "IfcZIP", 1, null);
            Console.WriteLine($"Setting: {setting.Name} ({setting.IFCVersion}, {setting.IFCFileType})");
            // With no argument the file becomes Sample in the same folder, and it gets the ifcZIP
            // extension from the IfcZIP format set above.
            Console.WriteLine(IFC.Export(null, setting, null, null, args.FirstOrDefault()));
        }
    }
}
