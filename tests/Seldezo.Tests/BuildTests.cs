/*
 * Runs without the shared bridge, on its own Application, UIApplication and initial model opened
 * in the first 3D view, to check that a column Inspect.CreateTest places at (100, 200) with height
 * 280 reads back the same through Extract.FromIds.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NorviNix;

namespace Seldezo.Tests;

public class BuildTests
{
    [Fact]
    public void Extract_reads_the_section_and_height_of_a_column_that_CreateTest_made()
    {
        var app = new Application();
        var ui = new UIApplication(app);
        var doc = Host.Model.Open(app);
        ui.Open(doc, new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View>().First());

        var made = Inspect.CreateTest(ui, new Inspect.TestSpec { Cols = { new[] { 100.0, 200.0 } }, H = 280 });
        var uid = ((List<string>)made["created"]).Single();
        var snap = Extract.FromIds(doc, new List<ElementId> { doc.GetElement(uid).Id }, "2026");

        var col = Assert.Single(snap.Columns);
        // The spec sets no section, so the 40 by 40 section and Fc 250 are what the code gives
        // when the spec leaves them unset.
        Assert.Equal(40, col.B, 6);
        Assert.Equal(40, col.H, 6);
        Assert.Equal(280, col.L, 6);
        Assert.Equal(new[] { 100.0, 200.0, 0 }, col.Base.Select(v => Math.Round(v, 6)));
        Assert.Equal(250, col.Fc);
    }
}
