/*
 * Plain data holders for a request and for two result shapes. ViewRequest holds a list of ViewItem
 * entries, which in turn nest AxisMark, SlabRep and MarkItem lists, along with string tables,
 * ConfSec rows, marks, a SheetSet of SheetSpec entries and PlanOverride adjustments. ViewResult
 * and PreviewResult report errors, warnings, sheets and counts. None of these classes has any
 * behavior. Properties with initializers start with a default, while the others stay null or zero
 * until set, so code that reads them must handle null lists and arrays.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorviNix;

public class ViewItem
{
    /// <summary>
    /// Kind starts as "col", and the three collections below start empty instead of null.
    /// </summary>
    public string Kind { get; set; } = "col";
    public string Tag { get; set; } = "";
    public List<string> Uids { get; set; } = new();
    public List<double[]> Stations { get; set; } = new();
    /// <summary>
    /// These arrays and the list properties after them have no initializer and are null unless set.
    /// </summary>
    public double[] O { get; set; }
    public double[] Ax { get; set; }
    public double B { get; set; }
    public double H { get; set; }
    public double L { get; set; }
    public double[] A { get; set; }
    public double[] E { get; set; }
    public double W { get; set; }
    public double D { get; set; }
    public List<string> Letters { get; set; }
    public List<string> CutTags { get; set; }
    public string Span { get; set; }
    public double Cover { get; set; }
    public double Cover2 { get; set; }
    public double Fc { get; set; }
    public List<AxisMark> Axes { get; set; }
    public List<string> Tags { get; set; }
    public string Title { get; set; }

    public string Level { get; set; }
    public List<SlabRep> Reps { get; set; }
    /// <summary>
    /// Each entry of Holes is itself a list of double arrays, so both the outer and the inner lists
    /// can vary in length.
    /// </summary>
    public List<List<double[]>> Holes { get; set; }
    public List<MarkItem> Labels { get; set; }
}

/// <summary>
/// Number and Title are null unless set, while Key starts as an empty string.
/// </summary>
public class SheetSpec
{
    public string Number { get; set; }
    public string Title { get; set; }
    public string Key { get; set; } = "";
}

/// <summary>
/// Prefix defaults to "E-" and Mode to "ncs". Sheets starts empty, but Info is null until set.
/// </summary>
public class SheetSet
{
    public Dictionary<string, string> Info { get; set; }
    public string Prefix { get; set; } = "E-";
    public string Mode { get; set; } = "ncs";
    public List<SheetSpec> Sheets { get; set; } = new();
}

public class ConfSec
{
    public double B { get; set; }
    public double H { get; set; }
    public int N { get; set; }
    public double Db { get; set; }
    public string End { get; set; }
    public string Tag { get; set; } = "";
    public string Name { get; set; } = "";
    public string Long { get; set; } = "";
    public string Tie { get; set; } = "";
}

/// <summary>
/// Kind defaults to "bot". Pts starts empty while Axis stays null, so only Pts can be enumerated
/// without a null check.
/// </summary>
public class SlabRep
{
    public string Kind { get; set; } = "bot";
    public List<double[]> Axis { get; set; }
    public List<double[]> Pts { get; set; } = new();
    public bool Edge { get; set; }
    public string Label { get; set; } = "";
}

public class AxisMark
{
    public double[] P { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>
/// Without explicit values, Sheets and PlanTags are true, Scale is 25, Rot is "mx" and TitleBlock
/// is empty. SheetSet, Overrides and every table or mark list are null.
/// </summary>
public class ViewRequest
{
    public List<ViewItem> Items { get; set; } = new();
    public bool Sheets { get; set; } = true;
    public bool PlanTags { get; set; } = true;
    public int Scale { get; set; } = 25;
    public string TitleBlock { get; set; } = "";
    public string Rot { get; set; } = "mx";
    public List<string> Notes { get; set; }
    /// <summary>
    /// Each table is stored as a list of rows, and each row is a list of cell strings.
    /// </summary>
    public List<List<string>> Laps { get; set; }
    public List<List<string>> FootTable { get; set; }
    public string FootTitle { get; set; }
    public List<ConfSec> Conf { get; set; }
    public string ConfTitle { get; set; }
    public List<List<string>> ConfTable { get; set; }
    public List<MarkItem> Marks { get; set; }
    public List<MarkItem> ConfMarks { get; set; }
    public SheetSet SheetSet { get; set; }
    public List<PlanOverride> Overrides { get; set; }
    public Dictionary<string, string> Families { get; set; }
    public string Log { get; set; }
}

// Ajuste a mano de una vista: escala, título en hoja y posición en su hoja (mm).
public class PlanOverride
{
    public string View { get; set; }
    public int Scale { get; set; }
    public string Title { get; set; }
    /// <summary>
    /// At is null and Scale is 0 unless they are set.
    /// </summary>
    public double[] At { get; set; }
}

/// <summary>
/// MarkItem is shared by ViewItem.Labels, ViewRequest.Marks and ViewRequest.ConfMarks.
/// </summary>
public class MarkItem
{
    public string Uid { get; set; }
    public string Text { get; set; }
    public double W { get; set; }
}

/// <summary>
/// Ok starts as false and every list starts empty, so an unfilled result reads as a failure with no
/// messages.
/// </summary>
public class ViewResult
{
    public bool Ok { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> Views { get; set; } = new();
    public List<string> Sheets { get; set; } = new();
    public int Tags { get; set; }
    public int Dims { get; set; }
}

/// <summary>
/// PreviewResult has the same fields as ViewResult except that it has no Views list and adds
/// Seconds.
/// </summary>
public class PreviewResult
{
    public bool Ok { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> Sheets { get; set; } = new();
    public int Tags { get; set; }
    public int Dims { get; set; }
    public double Seconds { get; set; }
}
