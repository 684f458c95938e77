/*
 * Reduces a Revit foundation element to a rectangular footing record in centimetres. The element
 * is either a wall foundation under a straight wall or a structural family instance. Foot picks a
 * horizontal axis pair and an origin, then projects the tessellated edge points of every solid
 * onto that frame to get the plan box and height. It then fills a FootDto with concrete strength,
 * the existing rebar count and the stored design. Solids supplies the geometry, and ColumnsOn
 * separately finds structural columns whose bounding boxes reach into a band just above each
 * footing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace NorviNix;

/// <summary>
/// Fundaciones: zapatas aisladas (familias estructurales del OBJETO) y zapatas corridas (wall foundation del MURO).
/// Extrae la caja en el plano del muro, h, fc y la armadura que el ingeniero ya diseño (Seldezo REBAR).
/// </summary>
public static class Foundations
{
    /// <summary>
    /// Centimetres per foot, since Revit stores lengths in feet.
    /// </summary>
    const double FT = 30.48;
    /// <summary>
    /// Converts an internal point to a centimetre triple.
    /// </summary>
    static double[] P(XYZ p) => new[] { p.X * FT, p.Y * FT, p.Z * FT };

    /// <summary>
    /// Returns null with a warning for a curved wall and silently for other element types, and
    /// throws when the solids hold no volume.
    /// </summary>
    public static FootDto? Foot(Document doc, Element e, List<string> warn)
    {
        XYZ ax, perp, origin;
        string kind;
        if (e is WallFoundation wf)
        {
            var wall = doc.GetElement(wf.WallId) as Wall;
            var lc = wall?.Location as LocationCurve;
            if (lc?.Curve is not Autodesk.Revit.DB.Line line)
            {
                warn.Add($"Zapata corrida {e.Id.Value}: el muro no es recto; por ahora solo se arman corridas rectas."); return null;
            }
            // Dropping Z keeps the frame horizontal, and perp is ax turned 90° in plan, so ax
            // (1,0,0) gives perp (0,1,0).
            ax = new XYZ(line.Direction.X, line.Direction.Y, 0).Normalize();
            perp = XYZ.BasisZ.CrossProduct(ax);
            // Normalized parameter 0.5 is the wall line's midpoint.
            origin = line.Evaluate(0.5, true);
            kind = "wall";
        }
        else if (e is FamilyInstance fi)
        {
            var t = fi.GetTransform();
            // A vertical family X basis projects to zero length, so global X is used instead.
            ax = new XYZ(t.BasisX.X, t.BasisX.Y, 0); if (ax.GetLength() < 1e-6) ax = XYZ.BasisX;
            ax = ax.Normalize(); perp = XYZ.BasisZ.CrossProduct(ax);
            origin = t.Origin;
            kind = "isolated";
        }
        else return null;

        // Bounds start inverted so the first tessellated point overwrites them.
        double uMin = double.MaxValue, uMax = double.MinValue, vMin = uMin, vMax = uMax, zMin = uMin, zMax = uMax;
        double vol = 0;
        var topByZ = new List<(double z, double area)>();
        var botA = 0.0;

        foreach (var s in Solids(e))
        {
            vol += s.Volume;

            foreach (Edge ed in s.Edges)
                foreach (var p in ed.Tessellate())
                {
                    // u runs along the axis and v across it, both measured in plan from the
                    // origin.
                    var d = p - origin; var u = d.DotProduct(ax); var v = d.DotProduct(perp);
                    uMin = Math.Min(uMin, u); uMax = Math.Max(uMax, u); vMin = Math.Min(vMin, v); vMax = Math.Max(vMax, v);
                    zMin = Math.Min(zMin, p.Z); zMax = Math.Max(zMax, p.Z);
                }

            foreach (Face f in s.Faces)
            {
                if (f is not PlanarFace pf) continue;
                // Only faces within about 2.6° of horizontal count: top faces keep their
                // elevation, and the bottom keeps the largest area seen.
                if (pf.FaceNormal.Z > 0.999) topByZ.Add((pf.Origin.Z, pf.Area));
                if (pf.FaceNormal.Z < -0.999) botA = Math.Max(botA, pf.Area);
            }
        }
        if (vol <= 0) throw new InvalidOperationException("sin geometría sólida");

        // h = hasta dónde llega la huella de apoyo (área grande); así un dado o pedestal de encima no cuenta.
        double H = topByZ.Where(t => t.area >= 0.5 * botA).Select(t => t.z).DefaultIfEmpty(zMax).Max();
        // Lx lies along ax, Ly across it, and the height runs from the lowest point up to H.
        double Lx = (uMax - uMin) * FT, Ly = (vMax - vMin) * FT, hCm = (H - zMin) * FT;

        var ft = new FootDto
        {
            Uid = e.UniqueId, Id = e.Id.Value, Kind = kind,
            Mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "",
            Type = doc.GetElement(e.GetTypeId())?.Name ?? "",
            Family = (e as FamilyInstance)?.Symbol?.FamilyName ?? "Zapata corrida",
            Level = doc.GetElement(e.LevelId)?.Name ?? "",
            Ax = new[] { ax.X, ax.Y },
            Lx = Lx, Ly = Ly, H = hCm,
        };
        // Plan centre of the box, so uMin −1 and uMax 3 put it 1 ft along ax from the origin.
        var cc = origin + ax * ((uMin + uMax) / 2 - 0.0) + perp * ((vMin + vMax) / 2);
        ft.C = new[] { cc.X * FT, cc.Y * FT, H * FT };
        // The 0.05 ft tolerance is about 1.5 cm.
        if (H < zMax - 0.05) warn.Add($"Zapata {ft.Mark} ({e.Id.Value}): la familia trae un dado encima; se arma la zapata ({hCm:0} cm) y el dado queda fuera.");
        // Solid volume over box volume; a 2×2×1 ft box holding 3.4 ft³ gives 0.85 and a "15% less"
        // warning, checked only when no pedestal was detected.
        double rel = vol / (((uMax - uMin) * (vMax - vMin)) * (zMax - zMin));
        if (H >= zMax - 0.05 && rel < 0.9) warn.Add($"Zapata {ft.Mark} ({e.Id.Value}): no es un prisma rectangular ({(1 - rel) * 100:0}% menos); se arma como rectangular.");

        // Strength comes from the element's material, and the rebar count and design come from the
        // element itself.
        var mat = Extract.MaterialOf(doc, e);
        ft.Fc = Extract.ConcreteFcPublic(doc, mat, warn);
        ft.Existing = Extract.SeldezoRebars(e).Count;
        ft.Design = Storage.Read(e);
        return ft;
    }

    /// <summary>Los sólidos de la zapata: directos o dentro de instancias anidadas (la familia genérica tiene el sólido en un símbolo anidado), aplicando sus transformadas.</summary>
    static IEnumerable<Solid> Solids(Element e)
    {
        // Recurses through nested instances, whose instance geometry is already in model
        // coordinates, and skips near-zero-volume solids.
        static IEnumerable<Solid> Walk(GeometryElement ge)
        {
            foreach (GeometryObject o in ge)
            {
                if (o is Solid s && s.Volume > 1e-9) yield return s;
                else if (o is GeometryInstance gi) foreach (var x in Walk(gi.GetInstanceGeometry())) yield return x;
            }
        }
        var ge = e.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine });
        if (ge == null) yield break;
        foreach (var s in Walk(ge)) yield return s;
    }

    /// <summary>Columnas y pedestales que caen sobre una zapata (bbox en planta): el modelo estructural trae el pedestal, es la cara de concreto visible.</summary>
    public static IEnumerable<FamilyInstance> ColumnsOn(Document doc, IEnumerable<Element> foots)
    {
        // No footings means no columns.
        var fs = foots.ToList(); if (fs.Count == 0) yield break;
        // Column bounding boxes are gathered once, and columns without one are dropped.
        var all = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns)
            .WhereElementIsNotElementType().OfType<FamilyInstance>()
            .Select(f => { var b = f.get_BoundingBox(null); return (f, Min: b?.Min, Max: b?.Max); }).Where(t => t.Min != null).ToList();
        foreach (var fo in fs)
        {
            var b = fo.get_BoundingBox(null); if (b == null) continue;
            // The search box spans the footing's plan extent, from 0.2 ft below its top to 2.5 ft
            // above.
            var lo = new XYZ(b.Min.X, b.Min.Y, b.Max.Z - 0.2); var hi = new XYZ(b.Max.X, b.Max.Y, b.Max.Z + 2.5);
            // Axis-aligned overlap test, so a column touching two footings is yielded twice.
            foreach (var (f, mn, mx) in all)
                if (mn!.X <= hi.X && mx!.X >= lo.X && mn.Y <= hi.Y && mx.Y >= lo.Y && mn.Z <= hi.Z && mx.Z >= lo.Z) yield return f;
        }
    }
}
