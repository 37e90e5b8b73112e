using System;
using System.IO;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Orchid.Notifications;
using Xunit;

using IF = BIM.IFC.Export.UI.IFCExportConfiguration;
using Map = BIM.IFC.Export.UI.IFCExportConfigurationsMap;

namespace Orchid.IfcExport.Tests
{
    // The setups and the current document live for the process, as in a Revit session.
    [Collection("Revit session")]
    public class IfcTests
    {
        /// <summary>
        /// Each run writes its documents and IFC files into a new folder under the temp path, named
        /// by a GUID, so separate runs never read one another's files.
        /// </summary>
        private static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private static readonly string[] BuiltIn = { "IFC2x3 Coordination View 2.0", "IFC4 Reference View", "IFC4 Design Transfer View" };

        // A project with its "{3D}" view active and the IFC add-in run once, as Dynamo for Revit has it.
        private static Autodesk.Revit.DB.Document OpenProject(string title = "Project", bool family = false)
        {
            // Passing family as true makes a family document, which InitProjectDocument refuses
            // before anything is exported.
            var document = new Autodesk.Revit.DB.Document(Path.Combine(Folder, title + ".rvt"), family);
            document.ActiveView = new View3D(document, "{3D}");
            // Both of these must point at the new document: nodes given a null document take
            // Revit.Application.Document.Current, and setups can be saved only while Map.Document
            // is set.
            Revit.Application.Document.Current = new Revit.Application.Document(document);
            Map.Document = document;
            return document;
        }

        /// <summary>
        /// The names of all setups that IFC.Settings offers, kept in the order it gives them.
        /// </summary>
        private static string[] Names() => IFC.Settings().Select(x => x.Name).ToArray();

        /// <summary>
        /// Passes only when the node throws and the exception message equals the given notification
        /// text exactly, so a different failure does not count.
        /// </summary>
        private static void AssertRefused(string message, Action node) => Assert.Equal(message, Assert.ThrowsAny<Exception>(node).Message);

        [Fact]
        public void ReadMeTellsToRunTheExporterFirst()
        {
            Assert.Contains("IfcExporter plugin manually", IFC.ReadMe());
        }

        [Fact]
        public void VersionAndFileFormatNodesListAndFindByName()
        {
            Assert.Equal(6, IFC.Version().Count);
            Assert.Equal(IFCVersion.IFC4RV, IFC.VersionByName("IFC4RV"));
            // An unknown name gives IFCVersion.Default rather than throwing, unlike the invalid
            // values refused in the SettingGeneral test below.
            Assert.Equal(IFCVersion.Default, IFC.VersionByName("IFC9"));
            Assert.Equal(4, IFC.FileFormat().Count);
            Assert.Equal(IFCFileFormat.IfcXMLZIP, IFC.FileFormatByName("IfcXMLZIP"));
        }

        [Fact]
        public void SettingsListInSessionBuiltInAndSavedSetups()
        {
            OpenProject();
            IFC.CreateSetting("Listed");
            // Superset rather than equality, because setups saved by earlier tests in the same
            // process are still listed.
            Assert.Superset(BuiltIn.Concat(new[] { "<In-Session Setup>", "Listed" }).ToHashSet(), Names().ToHashSet());
            // The in-session entry is the very object GetInSession keeps, not a copy of it.
            Assert.Same(IF.GetInSession(), IFC.SettingByName("<In-Session Setup>"));
            Assert.True(IFC.SettingByName(BuiltIn[1]).IsBuiltIn);
            // A name that matches no setup gives null.
            Assert.Null(IFC.SettingByName("Nobody's"));
        }

        [Fact]
        public void SetupsCannotBeSavedBeforeTheExporterRan()
        {
            OpenProject();
            // Clearing the map document returns the session to the state before the add-in ran;
            // the finally block restores it so later tests can still save.
            Map.Document = null;
            try
            {
                AssertRefused(IfcBaseNotif.InitializeIfcExporter, () => IFC.CreateSetting("Too early"));
                // While nothing can be saved, the setups saved by earlier tests are not offered,
                // so only the in-session setup and the three built-in ones are listed, in that
                // order.
                Assert.Equal(new[] { "<In-Session Setup>" }.Concat(BuiltIn), Names());
            }
            finally
            {
                Map.Document = Revit.Application.Document.Current.InternalDocument;
            }
            // After saving is possible again, the refused setup is still absent from the saved
            // list.
            Assert.DoesNotContain("Too early", Names());
        }

        [Fact]
        public void DuplicateOfABuiltInSetupIsSaveable()
        {
            OpenProject();
            IF original = IFC.SettingByName(BuiltIn[2]);
            // The copy is saved as an ordinary setup that keeps the source's version, while the
            // built-in source keeps its own name and flag, so the copy is a separate object.
            IFC.DuplicateSetting(original, "Design copy");
            IF copy = IFC.SettingByName("Design copy");
            Assert.False(copy.IsBuiltIn);
            Assert.Equal(IFCVersion.IFC4DTV, copy.IFCVersion);
            Assert.True(original.IsBuiltIn && original.Name == BuiltIn[2]);
        }

        [Fact]
        public void ImportReadsAJsonSetupFromAPathWithVariables()
        {
            OpenProject();
            // The import path below contains %ORCHID_IFC_TEST%, which has to expand to the test
            // folder for the file to be found.
            Environment.SetEnvironmentVariable("ORCHID_IFC_TEST", Folder);
            File.WriteAllText(Path.Combine(Folder, "setup.json"), "{ \"Name\": \"Imported\", \"IFCVersion\": 3, \"IFCFileType\": \"IfcZIP\", " +
                "\"ExportBaseQuantities\": true, \"SpaceBoundaries\": 2, \"ExportUserDefinedPsetsFileName\": \"psets.txt\", \"ActivePhaseId\": 7 }");
            IFC.ImportSetting(Path.Combine("%ORCHID_IFC_TEST%", "setup.json"));
            IF imported = IFC.SettingByName("Imported");
            Assert.Equal(IFCVersion.IFC4, imported.IFCVersion);
            Assert.Equal(IFCFileFormat.IfcZIP, imported.IFCFileType);
            Assert.True(imported.ExportBaseQuantities);
            Assert.Equal(2, imported.SpaceBoundaries);
            Assert.Equal("psets.txt", imported.ExportUserDefinedPsetsFileName);
            // An IFCVersion name that is no enum member makes the import throw, and no setup named
            // Bad is saved.
            File.WriteAllText(Path.Combine(Folder, "bad.json"), "{ \"Name\": \"Bad\", \"IFCVersion\": \"IFC9\" }");
            Assert.ThrowsAny<Exception>(() => IFC.ImportSetting(Path.Combine(Folder, "bad.json")));
            Assert.DoesNotContain("Bad", Names());
        }

        [Fact]
        public void RenameAndRemoveChangeTheSavedNames()
        {
            OpenProject();
            // RenameSetting takes the setup object that CreateSetting returns, while RemoveSetting
            // takes a name and answers true when the removal succeeds.
            IFC.RenameSetting(IFC.CreateSetting("Old name"), "New name");
            Assert.Contains("New name", Names());
            Assert.DoesNotContain("Old name", Names());
            Assert.True(IFC.RemoveSetting("New name"));
            Assert.DoesNotContain("New name", Names());
        }

        [Fact]
        public void SettingGeneralTakesEnumsAsValueNameOrNumber()
        {
            OpenProject();
            // Enums are given here as an IFCVersion value and as the name "IfcZIP"; the number 2
            // picks Project from SiteTransformBasis (Shared 0, Site 1, Project 2).
            IFC.SettingGeneral(IFC.CreateSetting("General"), IFCVersion.IFC4, "IfcZIP", 2, 2L, true, false);
            IF general = IFC.SettingByName("General");
            Assert.Equal(IFCVersion.IFC4, general.IFCVersion);
            Assert.Equal(IFCFileFormat.IfcZIP, general.IFCFileType);
            Assert.Equal(Revit.IFC.Common.Enums.SiteTransformBasis.Project, general.SitePlacement);
            Assert.Equal(2, general.SpaceBoundaries);
            Assert.True(general.SplitWallsAndColumns);
            Assert.False(general.IncludeSteelElements);
            // Each value is refused with InvalidEnumType: "IFC9" and "ifc4" match no member name
            // exactly, 99 is no defined value, and 1.5 is not an integral number.
            foreach (object wrong in new object[] { "IFC9", 99L, "ifc4", 1.5 })
            {
                AssertRefused(IfcBaseNotif.InvalidEnumType, () => IFC.SettingGeneral(general, wrong, null, 1, null));
            }
            // A refused call leaves the saved version unchanged.
            Assert.Equal(IFCVersion.IFC4, IFC.SettingByName("General").IFCVersion);
        }

        [Fact]
        public void SettingAdditionalSavesItsOptions()
        {
            OpenProject();
            IFC.SettingAdditional(IFC.CreateSetting("Additional"), true, true, true, true, 3);
            IF additional = IFC.SettingByName("Additional");
            Assert.True(additional.Export2DElements && additional.ExportLinkedFiles && additional.VisibleElementsOfCurrentView && additional.ExportRoomsInView);
            Assert.Equal(0.75, additional.TessellationLevelOfDetail);
        }

        [Fact]
        public void SettingPropertySetsFileNamesOnlyWithTheirFlag()
        {
            OpenProject();
            IF property = IFC.CreateSetting("Property");
            // A file name is kept only when its flag is on: user.txt follows a true flag and is
            // stored, while mapping.txt follows a false flag and is saved as the empty string.
            IFC.SettingProperty(property, true, false, true, true, true, true, "user.txt", false, "mapping.txt");
            // The setup is read back by name, so the checks below see the saved setup and not only
            // the object that was passed in.
            property = IFC.SettingByName("Property");
            Assert.True(property.ExportInternalRevitPropertySets && property.ExportBaseQuantities && property.ExportSchedulesAsPsets);
            Assert.True(property.ExportSpecificSchedules && property.ExportUserDefinedPsets);
            Assert.False(property.ExportIFCCommonPropertySets || property.ExportUserDefinedParameterMapping);
            Assert.Equal("user.txt", property.ExportUserDefinedPsetsFileName);
            Assert.Equal("", property.ExportUserDefinedParameterMappingFileName);
        }

        [Fact]
        public void SettingAdvancedSavesItsOptions()
        {
            OpenProject();
            IFC.SettingAdvanced(IFC.CreateSetting("Advanced"), true, true, true, true, true, true, true, true, true, true, true);
            IF a = IFC.SettingByName("Advanced");
            Assert.True(a.ExportPartsAsBuildingElements && a.ExportSolidModelRep && a.UseActiveViewGeometry && a.UseFamilyAndTypeNameForReference
                && a.Use2DRoomBoundaryForVolume && a.IncludeSiteElevation && a.StoreIFCGUID && a.ExportBoundingBox
                && a.UseOnlyTriangulation && a.UseTypeNameOnlyForIfcType && a.UseVisibleRevitNameAsEntityName);
        }

        [Fact]
        public void SettingNodesRefuseABuiltInSetup()
        {
            OpenProject();
            IF builtIn = IFC.SettingByName(BuiltIn[0]);
            // Every setting node throws IFCBuiltInType for a built-in setup, and afterwards the
            // built-in setup still has its original version.
            AssertRefused(IfcBaseNotif.IFCBuiltInType, () => IFC.SettingGeneral(builtIn, "IFC4", null, 1, null));
            AssertRefused(IfcBaseNotif.IFCBuiltInType, () => IFC.SettingAdditional(builtIn));
            AssertRefused(IfcBaseNotif.IFCBuiltInType, () => IFC.SettingProperty(builtIn, false, true, false, false, false, false, null, false, null));
            AssertRefused(IfcBaseNotif.IFCBuiltInType, () => IFC.SettingAdvanced(builtIn));
            Assert.Equal(IFCVersion.IFC2x3CV2, IFC.SettingByName(BuiltIn[0]).IFCVersion);
        }

        [Fact]
        public void ExportWritesTheSetupViewAndPhaseThenRestoresThePhase()
        {
            Autodesk.Revit.DB.Document document = OpenProject("Exported");
            var view = new View3D(document, "Site");
            var phase = new Element(document, "Phase 2");
            // The nodes return the setup, so they chain; the third SettingAdditional flag turns on
            // VisibleElementsOfCurrentView, which makes the export filter by a view.
            IF setting = IFC.SettingAdditional(IFC.SettingGeneral(IFC.CreateSetting("Export"), "IFC4", "IfcZIP", 1, null), false, false, true);
            // The view's phase before the export, used to check that the chosen phase applies only
            // during the export and this one is put back afterwards.
            ElementId phaseBefore = view.get_Parameter(BuiltInParameter.VIEW_PHASE).AsElementId();
            string file = Path.Combine(Folder, "Exported");
            string message = IFC.Export(null, setting, new Revit.Elements.Views.View(view), new Revit.Elements.Element(phase), file);
            Assert.Equal("IFC file exported successfully", message);
            string[] lines = File.ReadAllLines(file + ".ifcZIP");
            Assert.Contains("FileVersion=IFC4", lines);
            Assert.Contains("VisibleElementsOfCurrentView=True", lines);
            Assert.Contains($"FilterViewId={view.Id}", lines);
            Assert.Contains($"ActivePhase={phase.Id}", lines);
            Assert.Same(phaseBefore, view.get_Parameter(BuiltInParameter.VIEW_PHASE).AsElementId());
            // No transaction is left open after the export.
            Assert.False(document.IsModifiable);
            // With no view given, the filter falls back to the document's active view; switching
            // the file type to Ifc makes the export write a plain .ifc file.
            IFC.SettingGeneral(setting, null, "Ifc", 1, null);
            IFC.Export(null, setting, null, null, file);
            Assert.Contains($"FilterViewId={document.ActiveView.Id}", File.ReadAllLines(file + ".ifc"));
        }

        [Fact]
        public void ExportWithNoFileWritesBesideASavedDocumentOnly()
        {
            OpenProject("Current");
            // With no document, setup or file, the current document is exported beside its .rvt
            // under its title, using a setup whose version is IFC2x3CV2.
            Assert.Equal("IFC file exported successfully", IFC.Export(null, null, null, null, null));
            Assert.Contains("FileVersion=IFC2x3CV2", File.ReadAllLines(Path.Combine(Folder, "Current.ifc")));
            // A document with an empty path is unsaved, so it has no folder to export beside and
            // has to be given a file.
            var unsaved = new Autodesk.Revit.DB.Document("");
            unsaved.ActiveView = new View3D(unsaved, "{3D}");
            AssertRefused("The document is not saved: give a file to export to.", () => IFC.Export(new Revit.Application.Document(unsaved), null, null, null, null));
            IFC.Export(new Revit.Application.Document(unsaved), null, null, null, Path.Combine(Folder, "Unsaved"));
            Assert.True(File.Exists(Path.Combine(Folder, "Unsaved.ifc")));
        }

        [Fact]
        public void ExportWithoutActiveViewUsesOrAddsThe3DView()
        {
            OpenProject();
            // This document is never made active, so it has no active view; the export picks its
            // view named {3D} rather than the other 3D view.
            var document = new Autodesk.Revit.DB.Document(Path.Combine(Folder, "No view.rvt"));
            new View3D(document, "Other");
            var view = new View3D(document, "{3D}");
            IF visible = IFC.SettingAdditional(IFC.CreateSetting("Visible"), false, false, true);
            IFC.Export(new Revit.Application.Document(document), visible, null, null, null);
            Assert.Contains($"FilterViewId={view.Id}", File.ReadAllLines(Path.Combine(Folder, "No view.ifc")));
            // This document has no view at all, so the export adds a single new 3D view inside a
            // transaction and closes that transaction again.
            var bare = new Autodesk.Revit.DB.Document(Path.Combine(Folder, "No 3D.rvt"));
            Assert.Equal("IFC file exported successfully", IFC.Export(new Revit.Application.Document(bare), visible, null, null, null));
            Element added = new FilteredElementCollector(bare).WherePasses(new ElementClassFilter(typeof(View3D))).Single();
            Assert.Contains($"FilterViewId={added.Id}", File.ReadAllLines(Path.Combine(Folder, "No 3D.ifc")));
            Assert.False(bare.IsModifiable);
        }

        [Fact]
        public void ExportOverwritesAnExistingFileOnlyWhenAsked()
        {
            OpenProject("Kept");
            string file = Path.Combine(Folder, "Kept.ifc");
            // When overwrite is false, a file already at the target is kept and the node reports
            // failure; passing true replaces the file.
            File.WriteAllText(file, "kept");
            Assert.Equal("IFC file was NOT exported!", IFC.Export(null, null, null, null, null, false));
            Assert.Equal("kept", File.ReadAllText(file));
            Assert.Equal("IFC file exported successfully", IFC.Export(null, null, null, null, null, true));
            Assert.NotEqual("kept", File.ReadAllText(file));
        }

        [Fact]
        public void ExportRefusesAFamilyDocument()
        {
            OpenProject("Family", true);
            // A family document is refused, and no IFC file is written for it.
            Assert.ThrowsAny<Exception>(() => IFC.Export(null, null, null, null, null));
            Assert.False(File.Exists(Path.Combine(Folder, "Family.ifc")));
        }

        [Fact]
        public void ExportClosesATransactionThatAFailedNodeLeftOpen()
        {
            Autodesk.Revit.DB.Document failed = OpenProject("Failed");
            // With the map cleared, SettingGeneral fails after its transaction has started, and
            // that transaction is left open on the document.
            Map.Document = null;
            AssertRefused(IfcBaseNotif.InitializeIfcExporter, () => IFC.SettingGeneral(IF.GetInSession(), null, null, 1, null));
            Assert.True(failed.IsModifiable);
            // The export on another document first rolls back the transaction the failed node left
            // open, so the failed document is no longer modifiable.
            OpenProject("Next");
            var bare = new Autodesk.Revit.DB.Document(Path.Combine(Folder, "Next, no view.rvt"));
            Assert.Equal("IFC file exported successfully", IFC.Export(new Revit.Application.Document(bare), null, null, null, null));
            Assert.False(failed.IsModifiable);
        }
    }
}
