// Stand-in for the "IFC for Revit" add-in (IFCExportUIOverride, Revit.IFC.Common), which no registry serves.
// It keeps export setups as the add-in does: the in-session one, the built-in ones and saved copies,
// saved only once the add-in has been run in the session (IFCExportConfigurationsMap.Document set).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;

namespace Revit.IFC.Common.Enums
{
    public enum SiteTransformBasis
    {
        Shared, Site, Project, Internal
    }
}

namespace BIM.IFC.Export.UI
{
    public class IFCExportConfiguration
    {
        private static IFCExportConfiguration inSession;

        private IFCExportConfiguration() { }

        public string Name { get; set; } = "<<Default>>";
        public bool IsBuiltIn { get; set; }
        public IFCVersion IFCVersion { get; set; } = IFCVersion.IFC2x3CV2;
        public IFCFileFormat IFCFileType { get; set; }
        public int SpaceBoundaries { get; set; } = 1;
        public bool SplitWallsAndColumns { get; set; }
        public bool IncludeSteelElements { get; set; } = true;
        public Revit.IFC.Common.Enums.SiteTransformBasis SitePlacement { get; set; }
        public bool Export2DElements { get; set; }
        public bool ExportLinkedFiles { get; set; }
        public bool VisibleElementsOfCurrentView { get; set; }
        public bool ExportRoomsInView { get; set; }
        public double TessellationLevelOfDetail { get; set; } = 0.5;
        public bool ExportInternalRevitPropertySets { get; set; }
        public bool ExportIFCCommonPropertySets { get; set; } = true;
        public bool ExportBaseQuantities { get; set; }
        public bool ExportSchedulesAsPsets { get; set; }
        public bool ExportSpecificSchedules { get; set; }
        public bool ExportUserDefinedPsets { get; set; }
        public string ExportUserDefinedPsetsFileName { get; set; } = "";
        public bool ExportUserDefinedParameterMapping { get; set; }
        public string ExportUserDefinedParameterMappingFileName { get; set; } = "";
        public bool ExportPartsAsBuildingElements { get; set; }
        public bool ExportSolidModelRep { get; set; }
        public bool UseActiveViewGeometry { get; set; }
        public bool UseFamilyAndTypeNameForReference { get; set; }
        public bool Use2DRoomBoundaryForVolume { get; set; }
        public bool IncludeSiteElevation { get; set; }
        public bool StoreIFCGUID { get; set; }
        public bool ExportBoundingBox { get; set; }
        public bool UseOnlyTriangulation { get; set; }
        public bool UseTypeNameOnlyForIfcType { get; set; }
        public bool UseVisibleRevitNameAsEntityName { get; set; }

        public static IFCExportConfiguration CreateDefaultConfiguration() => new IFCExportConfiguration();

        public static IFCExportConfiguration GetInSession()
        {
            return inSession ?? (inSession = new IFCExportConfiguration { Name = "<In-Session Setup>" });
        }

        public IFCExportConfiguration Clone() => (IFCExportConfiguration)MemberwiseClone();

        public void DeserializeFromJson(IDictionary<string, object> dictionary, JavaScriptSerializer serializer)
        {
            foreach (KeyValuePair<string, object> pair in dictionary)
            {
                PropertyInfo property = GetType().GetProperty(pair.Key);
                property?.SetValue(this, serializer.ConvertToType(pair.Value, property.PropertyType));
            }
        }

        public void UpdateOptions(IFCExportOptions options, ElementId filterViewId)
        {
            options.FileVersion = IFCVersion;
            if (VisibleElementsOfCurrentView)
            {
                options.FilterViewId = filterViewId;
            }
            string[] notOptions = { nameof(Name), nameof(IsBuiltIn), nameof(IFCVersion) };
            foreach (PropertyInfo property in GetType().GetProperties().Where(x => !notOptions.Contains(x.Name)))
            {
                options.AddOption(property.Name, $"{property.GetValue(this)}");
            }
        }
    }

    public class IFCExportConfigurationsMap
    {
        private static List<IFCExportConfiguration> saved = new List<IFCExportConfiguration>();
        private readonly Dictionary<string, IFCExportConfiguration> configurations = new Dictionary<string, IFCExportConfiguration>();

        // The document the add-in was run in; null until it has been run once in the session.
        public static Document Document { get; set; }

        public IEnumerable<IFCExportConfiguration> Values => configurations.Values;

        public void Add(IFCExportConfiguration configuration) => configurations.Add(configuration.Name, configuration);

        public void Remove(string name) => configurations.Remove(name);

        public void AddBuiltInConfigurations()
        {
            Add(BuiltIn("IFC2x3 Coordination View 2.0", IFCVersion.IFC2x3CV2));
            Add(BuiltIn("IFC4 Reference View", IFCVersion.IFC4RV));
            Add(BuiltIn("IFC4 Design Transfer View", IFCVersion.IFC4DTV));
        }

        private static IFCExportConfiguration BuiltIn(string name, IFCVersion version)
        {
            IFCExportConfiguration configuration = IFCExportConfiguration.CreateDefaultConfiguration();
            configuration.Name = name;
            configuration.IFCVersion = version;
            configuration.IsBuiltIn = true;
            return configuration;
        }

        public void AddSavedConfigurations()
        {
            if (Document != null)
            {
                saved.ForEach(x => Add(x.Clone()));
            }
        }

        public void UpdateSavedConfigurations()
        {
            if (Document == null)
            {
                throw new System.InvalidOperationException("The IFC export add-in has not been run in this session.");
            }
            saved = Values.Where(x => !x.IsBuiltIn && x != IFCExportConfiguration.GetInSession()).Select(x => x.Clone()).ToList();
        }
    }
}
