/*
 * Exposes IFC export setups as Dynamo nodes: listing, looking up, creating, duplicating,
 * importing, renaming and removing saved setups, editing groups of export options, listing version
 * and file-format values, and exporting a document. Each lookup or change starts from a new map
 * built by Configurations from the in-session, built-in and saved setups. Changes add or remove
 * entries, then call UpdateSavedConfigurations to store the result. The Setting* editors reject
 * built-in setups, remove the old entry inside a named transaction through
 * InitializeConfigurations, apply the new values, and then re-add and save through
 * UpdateConfigurations, so those two helpers are called as a pair. Export turns a setup into
 * IFCExportOptions, sets the view's phase for the duration of the export, writes the file and then
 * restores the phase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;

using Dynamo.Graph.Nodes;
using Newtonsoft.Json;
using Revit.Application;
using Revit.Elements.Views;

using Orchid.Internals;
using Orchid.Notifications;

using IF = BIM.IFC.Export.UI.IFCExportConfiguration;
using ITX = Orchid.RevitProject.Common.Document;

namespace Orchid.IfcExport
{
    public class IFC
    {
        /// <summary>
        /// The private constructor stops the class from being created from outside, so only its
        /// static members are used.
        /// </summary>
        IFC() { }
        /// <summary>
        /// Returns fixed guidance text and reads no state.
        /// </summary>
        public static string ReadMe()
        {
            return "To be able to use the export nodes for \n" +
                "\"IFC for Revit\", please run the \n" +
                "IfcExporter plugin manually once the \n" +
                "Revit application is opened. \n" +
                "The IfcExporter needs to be initialized \n" +
                "before it is possible to update settings \n" +
                "or use saved settings!";
        }

        /// <summary>
        /// A new map is built on every access, in this order: in-session setup, built-in setups,
        /// saved setups. Changes made to one map are visible to later reads only after
        /// UpdateSavedConfigurations has stored them.
        /// </summary>
        internal static BIM.IFC.Export.UI.IFCExportConfigurationsMap Configurations
        {
            get
            {
                var configurations = new BIM.IFC.Export.UI.IFCExportConfigurationsMap();
                configurations.Add(BIM.IFC.Export.UI.IFCExportConfiguration.GetInSession());
                configurations.AddBuiltInConfigurations();
                configurations.AddSavedConfigurations();
                return configurations;
            }
        }

        /// <summary>
        /// Linear search for an exact, case-sensitive name match. It returns the first match in the
        /// map's value order, or null when no setup has that name.
        /// </summary>
        internal static BIM.IFC.Export.UI.IFCExportConfiguration GetConfiguration(string name)
        {
            return Configurations.Values.Where(x => x.Name == name).FirstOrDefault();
        }

        /// <summary>
        /// For a built-in setup, calls the configuration's public DeserializeFromJson method
        /// through reflection, passing a dictionary that holds only IsBuiltIn = false. Any
        /// exception, including a missing method, is swallowed and the setup is left as it was.
        /// Setups that are not built-in are not touched.
        /// </summary>
        internal static void EnsureSaveableConfiguration(BIM.IFC.Export.UI.IFCExportConfiguration setting)
        {
            if (setting.IsBuiltIn)
            {
                var netDic = new Dictionary<string, object> { { "IsBuiltIn", false } };
                try
                {
                    MethodInfo mi = typeof(BIM.IFC.Export.UI.IFCExportConfiguration).GetMethod("DeserializeFromJson");
                    mi.Invoke(setting, new object[] { netDic, new System.Web.Script.Serialization.JavaScriptSerializer() });
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Tries to post the Default 3D View command and ignores any failure. It then takes the
        /// first View3D named "{3D}". If there is none, it creates an isometric view of the
        /// document's default 3D view type inside a "Default 3D view" transaction. Export uses this
        /// when reading ActiveView throws.
        /// </summary>
        internal static Autodesk.Revit.DB.View3D GetDefaultView(Autodesk.Revit.DB.Document document)
        {
            // check if a 3D view already exists
            // add a new view if not
            UIApplication rUiApp = null;
            try
            {
                RevitCommandId commId = RevitCommandId.LookupPostableCommandId(PostableCommand.Default3DView);
                rUiApp.PostCommand(commId);
            }
            catch (Exception) { /* mute command failed warnings */ }
            var filter = new ElementClassFilter(typeof(Autodesk.Revit.DB.View3D));
            Autodesk.Revit.DB.View3D newView = new FilteredElementCollector(document).WherePasses(filter)
                .Where(x => x.Name == "{3D}")
                .FirstOrDefault() as Autodesk.Revit.DB.View3D;
            if (newView == null)
            {
                Services.TransactionEnsure(document, "Default 3D view");
                newView = Autodesk.Revit.DB.View3D.CreateIsometric(document, document.GetDefaultElementTypeId(ElementTypeGroup.ViewType3D));
                Services.TransactionDone();
            }
            return newView;
        }

        /// <summary>
        /// XML variants share the extension of their plain counterparts. For example, IfcXML gives
        /// "ifc" and IfcXMLZIP gives "ifcZIP". Any value not listed falls back to "ifc".
        /// </summary>
        internal static string GetExtension(BIM.IFC.Export.UI.IFCExportConfiguration setting)
        {
            switch (setting.IFCFileType)
            {
                case IFCFileFormat.Ifc: return "ifc";
                case IFCFileFormat.IfcXML: return "ifc";
                case IFCFileFormat.IfcZIP: return "ifcZIP";
                case IFCFileFormat.IfcXMLZIP: return "ifcZIP";
                default: return "ifc";
            }
        }

        public static List<IF> Settings()
        {
            return Configurations.Values.ToList();
        }

        /// <summary>
        /// The default argument targets the in-session setup by name. An unknown name returns null
        /// rather than throwing.
        /// </summary>
        [NodeCategory("Query")]
        public static IF SettingByName([DefaultArgument("\"<In-Session Setup>\"")] string name)
        {
            return GetConfiguration(name);
        }

        /// <summary>
        /// Starts from the default configuration and renames it, then adds and stores it. Any
        /// failure while adding or saving is replaced by an exception carrying
        /// IfcBaseNotif.InitializeIfcExporter, which matches the start-up requirement described in
        /// ReadMe.
        /// </summary>
        [NodeCategory("Create")]
        public static IF CreateSetting(string name)
        {
            IF setting = IF.CreateDefaultConfiguration();
            setting.Name = name;
            var configurations = Configurations;
            try
            {
                configurations.Add(setting);
                configurations.UpdateSavedConfigurations();
            }
            catch (Exception) { throw new Exception(IfcBaseNotif.InitializeIfcExporter); }
            return setting;
        }

        /// <summary>
        /// The input setup is cloned first, so the setup passed in keeps its name. The clone then
        /// goes through EnsureSaveableConfiguration, so a built-in source yields a copy with
        /// IsBuiltIn cleared whenever that reflection call succeeds.
        /// </summary>
        [NodeCategory("Create")]
        public static IF DuplicateSetting(IF setting, string name)
        {
            setting = setting.Clone();
            setting.Name = name;
            EnsureSaveableConfiguration(setting);
            var configurations = Configurations;
            try
            {
                configurations.Add(setting);
                configurations.UpdateSavedConfigurations();
            }
            catch (Exception) { throw new Exception(IfcBaseNotif.InitializeIfcExporter); }
            return setting;
        }

        /// <summary>
        /// Expands environment variables in the path, for example %USERPROFILE%\a.json, and reads
        /// the whole file as a JSON object into a dictionary. File and JSON errors are not caught.
        /// </summary>
        [NodeCategory("Create")]
        public static IF ImportSetting(string file)
        {
            file = Environment.ExpandEnvironmentVariables(file);
            string json = File.ReadAllText(file);
            var netDic = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            // ActivePhaseId is dropped before the values are applied, so it never reaches the new
            // setup.
            netDic.Remove("ActivePhaseId");
            IF setting = IF.CreateDefaultConfiguration();
            try
            {
                MethodInfo mi = typeof(BIM.IFC.Export.UI.IFCExportConfiguration).GetMethod("DeserializeFromJson");
                mi.Invoke(setting, new object[] { netDic, new System.Web.Script.Serialization.JavaScriptSerializer() });
            }
            catch (TargetInvocationException e) { throw e.InnerException; }

            var configurations = Configurations;
            try
            {
                configurations.Add(setting);
                configurations.UpdateSavedConfigurations();
            }
            catch (Exception) { throw new Exception(IfcBaseNotif.InitializeIfcExporter); }
            return setting;
        }

        /// <summary>
        /// The entry under the old name is removed before renaming, and that removal sits outside
        /// the try block. The renamed setup is passed through EnsureSaveableConfiguration, then
        /// re-added and stored under the new name.
        /// </summary>
        public static IF RenameSetting(IF setting, string name)
        {
            var configurations = Configurations;
            configurations.Remove(setting.Name); // delete the old one
            setting.Name = name;
            EnsureSaveableConfiguration(setting); // update the new one with json
            try
            {
                configurations.Add(setting);
                configurations.UpdateSavedConfigurations();
            }
            catch (Exception) { throw new Exception(IfcBaseNotif.InitializeIfcExporter); }
            return setting;
        }

        /// <summary>
        /// Returns true only after the removal has been stored. Failures throw instead of returning
        /// false.
        /// </summary>
        public static bool RemoveSetting(string name)
        {
            var configurations = Configurations;
            try
            {
                configurations.Remove(name);
                configurations.UpdateSavedConfigurations();
            }
            catch (Exception) { throw new Exception(IfcBaseNotif.InitializeIfcExporter); }
            return true;
        }

        /// <summary>
        /// Gets a document from ITX.InitGenericDocument(null) and opens a transaction named by the
        /// caller. It then removes and stores the setup's current entry. The returned map is meant
        /// for UpdateConfigurations, which puts the edited setup back.
        /// </summary>
        internal static BIM.IFC.Export.UI.IFCExportConfigurationsMap InitializeConfigurations(IF setting, string transactionName)
        {
            var document = ITX.InitGenericDocument(null);
            var configurations = Configurations;
            Services.TransactionEnsure(document, transactionName);
            try
            {
                configurations.Remove(setting.Name);
                configurations.UpdateSavedConfigurations();
            }
            catch (Exception) { throw new Exception(IfcBaseNotif.InitializeIfcExporter); }
            Services.TransactionDone();
            return configurations;
        }

        /// <summary>
        /// Must receive the map from InitializeConfigurations and the same setup, so that the
        /// removed entry is replaced under the setup's current name before storing. It then calls
        /// Services.TransactionDone.
        /// </summary>
        internal static void UpdateConfigurations(BIM.IFC.Export.UI.IFCExportConfigurationsMap configurations, IF setting)
        {
            configurations.Add(setting);
            configurations.UpdateSavedConfigurations();
            Services.TransactionDone();
        }

        /// <summary>
        /// Built-in setups are refused with IfcBaseNotif.IFCBuiltInType before anything changes.
        /// </summary>
        public static IF SettingGeneral(
            IF setting,
            [DefaultArgument("null")] object ifcVersion,
            [DefaultArgument("null")] object ifcFileFormat,
            [DefaultArgument("1")] int spaceBoundary,
            [DefaultArgument("null")] object projectLocation,
            bool splitByLevel = false,
            bool includeSteel = true)
        {
            if (setting.IsBuiltIn)
            {
                throw new Exception(IfcBaseNotif.IFCBuiltInType);
            }
            // Builds a transaction name from the declaring type and method name, giving
            // "IFC.SettingGeneral".
            string name = $"{MethodBase.GetCurrentMethod().DeclaringType.Name}.{MethodBase.GetCurrentMethod().Name}";

            // The enum arguments accept anything Services.ParseToEnum handles and are applied only
            // when not null, so null keeps the setup's current version, format and site placement.
            // The remaining arguments always overwrite their values.
            if (ifcVersion != null)
                setting.IFCVersion = (IFCVersion)Services.ParseToEnum(typeof(IFCVersion), ifcVersion);
            if (ifcFileFormat != null)
                setting.IFCFileType = (IFCFileFormat)Services.ParseToEnum(typeof(IFCFileFormat), ifcFileFormat);

            setting.SpaceBoundaries = spaceBoundary;
            setting.SplitWallsAndColumns = splitByLevel;
            setting.IncludeSteelElements = includeSteel;
            if (projectLocation != null)
                setting.SitePlacement = (Revit.IFC.Common.Enums.SiteTransformBasis)Services.ParseToEnum(
                    typeof(Revit.IFC.Common.Enums.SiteTransformBasis), projectLocation);

            var configurations = InitializeConfigurations(setting, name);
            UpdateConfigurations(configurations, setting);

            return setting;
        }

        /// <summary>
        /// Every flag is written on each call, so a flag not passed resets to false.
        /// </summary>
        public static IF SettingAdditional(
            IF setting,
            bool export2Dplan = false,
            bool linkedFiles = false,
            bool visibleElements = false,
            bool roomsInView = false,
            int levelOfDetail = 2)
        {
            if (setting.IsBuiltIn)
            {
                throw new Exception (IfcBaseNotif.IFCBuiltInType);
            }
            string name = $"{MethodBase.GetCurrentMethod().DeclaringType.Name}.{MethodBase.GetCurrentMethod().Name}";
            var configurations = InitializeConfigurations(setting, name);

            setting.Export2DElements = export2Dplan;
            setting.ExportLinkedFiles = linkedFiles;
            setting.VisibleElementsOfCurrentView = visibleElements;
            setting.ExportRoomsInView = roomsInView;
            // The level of detail is divided by 4.0. The default 2 becomes 0.5, and 4 becomes 1.0.
            // No range check is made on the integer.
            setting.TessellationLevelOfDetail = levelOfDetail / 4.0;

            UpdateConfigurations(configurations, setting);

            return setting;
        }

        /// <summary>
        /// The two file names are written only when their matching flag is true. Otherwise the
        /// setup keeps whatever file name it already had.
        /// </summary>
        public static IF SettingProperty(
            IF setting,
            [DefaultArgument("false")] bool revitProperty,
            [DefaultArgument("true")] bool commonProperty,
            [DefaultArgument("false")] bool baseQuantities,
            [DefaultArgument("false")] bool exportSchedules,
            [DefaultArgument("false")] bool specificSchedules,
            [DefaultArgument("false")] bool userProperty,
            [DefaultArgument("null")] string userPropertyFile,
            [DefaultArgument("false")] bool parameterMapping,
            [DefaultArgument("null")] string parameterMappingFile)
        {
            if (setting.IsBuiltIn)
            {
                throw new Exception (IfcBaseNotif.IFCBuiltInType);
            }
            string name = $"{MethodBase.GetCurrentMethod().DeclaringType.Name}.{MethodBase.GetCurrentMethod().Name}";
            var configurations = InitializeConfigurations(setting, name);

            setting.ExportInternalRevitPropertySets = revitProperty;
            setting.ExportIFCCommonPropertySets = commonProperty;
            setting.ExportBaseQuantities = baseQuantities;
            setting.ExportSchedulesAsPsets = exportSchedules;
            setting.ExportSpecificSchedules = specificSchedules;
            setting.ExportUserDefinedPsets = userProperty;
            if (userProperty)
            {
                setting.ExportUserDefinedPsetsFileName = userPropertyFile;
            }
            setting.ExportUserDefinedParameterMapping = parameterMapping;
            if (parameterMapping)
            {
                setting.ExportUserDefinedParameterMappingFileName = parameterMappingFile;
            }

            UpdateConfigurations(configurations, setting);

            return setting;
        }

        /// <summary>
        /// Every flag defaults to false and is always written, so a call that passes only some
        /// flags switches all the others off.
        /// </summary>
        public static IF SettingAdvanced(
            IF setting,
            bool exportParts = false,
            bool exportSolid = false,
            bool activeViewGeometry = false,
            bool familyAndType = false,
            bool roomBoundary = false,
            bool siteElevation = false,
            bool storeGuid = false,
            bool boundingBox = false,
            bool triangulation = false,
            bool typeNameOnly = false,
            bool visibleRevitName = false)
        {
            if (setting.IsBuiltIn)
            {
                throw new Exception (IfcBaseNotif.IFCBuiltInType);
            }
            string name = $"{MethodBase.GetCurrentMethod().DeclaringType.Name}.{MethodBase.GetCurrentMethod().Name}";
            var configurations = InitializeConfigurations(setting, name);

            setting.ExportPartsAsBuildingElements = exportParts;
            setting.ExportSolidModelRep = exportSolid;
            setting.UseActiveViewGeometry = activeViewGeometry;
            setting.UseFamilyAndTypeNameForReference = familyAndType;
            setting.Use2DRoomBoundaryForVolume = roomBoundary;
            setting.IncludeSiteElevation = siteElevation;
            setting.StoreIFCGUID = storeGuid;
            setting.ExportBoundingBox = boundingBox;
            setting.UseOnlyTriangulation = triangulation;
            setting.UseTypeNameOnlyForIfcType = typeNameOnly;
            setting.UseVisibleRevitNameAsEntityName = visibleRevitName;

            UpdateConfigurations(configurations, setting);

            return setting;
        }

        /// <summary>
        /// Lists every IFCVersion value in declaration order.
        /// </summary>
        public static List<IFCVersion> Version()
        {
            return Enum.GetValues(typeof(IFCVersion)).OfType<IFCVersion>().ToList();
        }

        /// <summary>
        /// Matches the enum member name exactly. An unknown name returns default(IFCVersion)
        /// instead of failing, so it cannot be told apart from the member whose value is zero.
        /// </summary>
        [NodeCategory("Query")]
        public static IFCVersion VersionByName([DefaultArgument("\"Default\"")] string name)
        {
            return Enum.GetValues(typeof(IFCVersion)).OfType<IFCVersion>()
                .Where(x => x.ToString() == name)
                .FirstOrDefault();
        }

        /// <summary>
        /// Lists every IFCFileFormat value in declaration order.
        /// </summary>
        public static List<IFCFileFormat> FileFormat()
        {
            return Enum.GetValues(typeof(IFCFileFormat)).OfType<IFCFileFormat>().ToList();
        }

        /// <summary>
        /// Same rule as VersionByName: an unknown name yields default(IFCFileFormat).
        /// </summary>
        [NodeCategory("Query")]
        public static IFCFileFormat FileFormatByName([DefaultArgument("\"Ifc\"")] string name)
        {
            return Enum.GetValues(typeof(IFCFileFormat)).OfType<IFCFileFormat>()
                .Where(x => x.ToString() == name)
                .FirstOrDefault();
        }

        /// <summary>
        /// Resolves the document, view, setup and target path, sets the view's phase, exports,
        /// restores the phase and reports the result as a message string. When the file exists and
        /// overwrite is false, nothing is written and the "NOT exported" message is returned.
        /// </summary>
        public static string Export(
            [DefaultArgument("null")] Revit.Application.Document document,
            [DefaultArgument("null")] IF setting,
            [DefaultArgument("null")] Revit.Elements.Views.View view,
            [DefaultArgument("null")] Revit.Elements.Element phase,
            [DefaultArgument("null")] string file,
            bool overwrite = true)
        {
            string name = $"{MethodBase.GetCurrentMethod().DeclaringType.Name}.{MethodBase.GetCurrentMethod().Name}";
            var doc = ITX.InitProjectDocument(document);
            // Services.KillTransactionManager runs before any view lookup or transaction in this
            // method.
            Services.KillTransactionManager();

            Autodesk.Revit.DB.View internalView = null;
            ElementId viewId = null;
            if (view != null)
            {
                internalView = view.InternalElement as Autodesk.Revit.DB.View;
                viewId = internalView.Id;
            }
            else
            {
                // If reading ActiveView throws, a default 3D view is found or created instead.
                try
                {
                    internalView = doc.ActiveView;
                }
                catch (Exception) { internalView = GetDefaultView(doc); }
                viewId = internalView.Id;
            }

            // A null setup falls back to a new default configuration. The chosen view id is passed
            // to UpdateOptions so the options are tied to that view.
            setting = setting ?? IF.CreateDefaultConfiguration();
            IFCExportOptions ifcExportOptions = new IFCExportOptions();
            setting.UpdateOptions(ifcExportOptions, viewId);

            // An unsaved document has an empty PathName, so no folder can be derived. In that case
            // a file argument is required, otherwise an exception is thrown. With no file given,
            // the path is the document's folder combined with its title.
            string currentFolder = doc.PathName == "" ? null : Path.GetDirectoryName(doc.PathName);
            file = file ?? Path.Combine(currentFolder ?? throw new Exception("The document is not saved: give a file to export to."), doc.Title);
            file = Environment.ExpandEnvironmentVariables(file);
            string fileName = Path.GetFileName(file);
            string folderName = Path.GetDirectoryName(file);
            string fileExt = GetExtension(setting);
            // The extension is added only for the existence check. For example, file
            // "C:\out\model" with IfcZIP checks "C:\out\model.ifcZIP", while doc.Export receives
            // the folder "C:\out" and the bare name "model".
            string fullFilePath = $"{file}.{fileExt}";
            bool fileExists = File.Exists(fullFilePath);

            Services.TransactionEnsure(doc, name);

            // The view's VIEW_PHASE is replaced by the given phase, or left at its current phase
            // when phase is null. The same id is passed to the exporter as the "ActivePhase"
            // option. The previous id is kept so the view can be reset after the export.
            Parameter param = internalView.get_Parameter(BuiltInParameter.VIEW_PHASE);
            ElementId previousPhaseId = param.AsElementId();
            ElementId activePhaseId = phase?.InternalElement.Id ?? previousPhaseId;
            param.Set(activePhaseId);
            ifcExportOptions.AddOption("ActivePhase", activePhaseId.ToString());

            string message = "IFC file was NOT exported!";
            if (overwrite || (!fileExists))
            {
                doc.Export(folderName, fileName, ifcExportOptions);
                message = "IFC file exported successfully";
            }

            // Restores the view's original phase whether or not a file was written.
            param.Set(previousPhaseId);

            // The transaction is ended through the document argument that was passed in, not the
            // resolved doc.
            Services.TransactionEnd(document);

            return message;
        }
    }
}
