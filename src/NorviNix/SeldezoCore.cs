using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace NorviNix;

// ---------------------------------------------------------------------------
// DTOs — JSON <-> C#. Un schema, una sola definición: si cambia uno, cambia el
// otro a la vez (viven juntos a propósito). Campos opcionales con default para
// que el addin siga leyendo reportes de versiones anteriores.
// ---------------------------------------------------------------------------

public class Snapshot
{
    /// <summary>
    /// Defaults to 1 when the field is absent.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Document { get; set; } = "";
    public string Revit { get; set; } = "";
    public string SentAt { get; set; } = "";
    /// <summary>
    /// Collections default to empty, so an omitted array deserializes as an empty list, not null.
    /// </summary>
    public List<ColumnDto> Columns { get; set; } = new();
    public List<BeamDto> Beams { get; set; } = new();
    public List<SlabDto> Slabs { get; set; } = new();
    public List<FootDto> Foundations { get; set; } = new();
    public List<GridDto> Grids { get; set; } = new();
    public List<WallDto> Walls { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// SVGs are keyed by shape hash, so elements sharing a shape share one entry.
    /// </summary>
    public Dictionary<string, string> Shapes { get; set; } = new(); // shape_hash -> SVG
    /// <summary>Cantidad de sets de armadura ya existentes en el modelo al armar la foto.</summary>
    public int Sets { get; set; }
}

/// <summary>Una muralla (o muro) del modelo: su trazo (la arista central en planta)
/// más su altura y espesor, para que el sidecar la componga como obra gris (un
/// prisma extruido con sus huecos). Ambos puntos en pies absolutos.</summary>
public class WallDto
{
    /// <summary>
    /// A long holds any element id, including ones wider than 32 bits.
    /// </summary>
    public long Id { get; set; }
    public string Uid { get; set; } = "";
    public string Mark { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>El trazo: la arista central, en pies absolutos.</summary>
    public double[] A { get; set; } = new double[3];
    /// <summary>
    /// JsonPropertyName fixes the wire name as "b" whatever naming policy the serializer uses, so
    /// the trace appears as a/b.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("b")]
    public double[] Bpt { get; set; } = new double[3];
    /// <summary>Espesor (pies), alto (pies) y si es estructural.</summary>
    public double T { get; set; }
    public double H { get; set; }
    public bool Structural { get; set; }
    /// <summary>Material principal del tipo de muro. "" si no lo dio.</summary>
    public string Mat { get; set; } = "";
    /// <summary>Planta base del muro (el nombre de su nivel).</summary>
    public string Level { get; set; } = "";
    /// <summary>Los huecos de la pared: puertas/ventanas que se hospedan sobre ella.</summary>
    public List<OpeningDto> Openings { get; set; } = new();
}

/// <summary>Un hueco de una muralla en sus coordenadas locales: S0→S1 es la
/// distancia a lo largo del trazo (0 = el punto <see cref="WallDto.A"/>) y Z0→Z1
/// es la altura sobre el pie de la pared.</summary>
public class OpeningDto
{
    public string Kind { get; set; } = "";
    public double S0 { get; set; }
    public double S1 { get; set; }
    public double Z0 { get; set; }
    public double Z1 { get; set; }
}

/// <summary>Una cuadrícula (Grid) del modelo: eje nombrado con su traza, dos puntos
/// en pies absolutos.</summary>
public class GridDto
{
    public string Name { get; set; } = "";
    public double[] A { get; set; } = new double[3];
    /// <summary>
    /// Same fixed "b" name as WallDto, so every two-point trace uses the same field names.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("b")]
    public double[] Bpt { get; set; } = new double[3];
}

/// <summary>Un perfil de acero o madera, ya resuelto por el addin: el tipo y las
/// cifras geométricas de su sección.</summary>
public class SteelDto
{
    public string Name { get; set; } = "";
    /// <summary>W10x54, C8… tal cual lo da el tipo.</summary>
    public string Shape { get; set; } = "";
    /// <summary>imperial | metric | wood.</summary>
    public string Source { get; set; } = "";
    /// <summary>Alto del perfil.</summary>
    public double D { get; set; }
    public double Bf { get; set; }
    /// <summary>Área del perfil.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("A")]
    public double A { get; set; }
    public double Tf { get; set; }
    public double Tw { get; set; }
}

/// <summary>Una columna de estructura, ya convertida a número por el addin (Revit en
/// pies/pies²): la geometría y el material.</summary>
public class ColumnDto
{
    public long Id { get; set; }
    public string Uid { get; set; } = "";
    public string Mark { get; set; } = "";
    public string Type { get; set; } = "";
    public string Family { get; set; } = "";
    public string BaseLevel { get; set; } = "";
    public string TopLevel { get; set; } = "";
    /// <summary>x,y,z de la base (pies, absoluto).</summary>
    public double[] Base { get; set; } = new double[3];
    /// <summary>Cara B (sección).</summary>
    public double B { get; set; }
    /// <summary>Cara H (sección).</summary>
    public double H { get; set; }
    /// <summary>Altura.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("L")]
    public double L { get; set; }
    /// <summary>Eje de la sección.</summary>
    public double[] Ax { get; set; } = new double[]{1,0};
    /// <summary>Resistencia del hormigón f'c.</summary>
    public double Fc { get; set; } = 250;
    public string Shape { get; set; } = "rect";
    /// <summary>"steel"/"concrete"/"wood"/"other".</summary>
    public string Mat { get; set; } = "concrete";
    /// <summary>El perfil geométrico de un anfitrión de acero (→ <see cref="SteelDto"/>).
    /// Null en hormigón.</summary>
    public SteelDto? Steel { get; set; }
    /// <summary>1 = anfitrión existente del proyecto; 0 = anfitrión que se crea en este diseño.</summary>
    public int Existing { get; set; }
    /// <summary>El diseño del sidecar con su refuerzo; null si aún no lo hay.</summary>
    public string? Design { get; set; }
    public List<string> Warnings { get; set; } = new();
}

/// <summary>Una viga de estructura: lo mismo que <see cref="ColumnDto"/> pero con un
/// eje de dos puntos en vez de base y altura.</summary>
public class BeamDto
{
    public long Id { get; set; }
    public string Uid { get; set; } = "";
    public string Mark { get; set; } = "";
    public string Type { get; set; } = "";
    public string Family { get; set; } = "";
    public string Level { get; set; } = "";
    public double[] A { get; set; } = new double[3];
    [System.Text.Json.Serialization.JsonPropertyName("b")]
    public double[] Bpt { get; set; } = new double[3];
    /// <summary>Ancho (pies).</summary>
    public double W { get; set; }
    /// <summary>Peralte (pies).</summary>
    public double D { get; set; }
    /// <summary>Resistencia del hormigón del tipo.</summary>
    public double Fc { get; set; } = 250;
    public string Mat { get; set; } = "concrete";
    public SteelDto? Steel { get; set; }
    public double Slope { get; set; }
    /// <summary>1 = ya existe en el proyecto (no se crea); 0 = diseño nuevo.</summary>
    public int Existing { get; set; }
    /// <summary>
    /// Null when no profile was reported, so check it before iterating.
    /// </summary>
    public List<double[]>? Prof { get; set; }
    /// <summary>Diseño del sidecar para sus barras (null: aún sin calcular o sin emparejar).</summary>
    public string? Design { get; set; }
}

/// <summary>Una losa estructural.</summary>
public class SlabDto
{
    public long Id { get; set; }
    public string Uid { get; set; } = "";
    public string Mark { get; set; } = "";
    public string Type { get; set; } = "";
    public string Level { get; set; } = "";
    public double H { get; set; }
    public double Top { get; set; }
    public double Fc { get; set; } = 250;
    public string Mat { get; set; } = "concrete";
    /// <summary>1 = anfitrión existente (el nodo no lo crea de nuevo).</summary>
    public int Existing { get; set; }
    public bool Found { get; set; }
    public bool Deck { get; set; }
    /// <summary>Contorno de la cara primaria en coordenadas absolutas del modelo (pies).</summary>
    public List<double[]> Outer { get; set; } = new();
    /// <summary>
    /// Each hole is a point loop like Outer. The list is empty when the slab has none.
    /// </summary>
    public List<List<double[]>> Holes { get; set; } = new();
    /// <summary>Diseño del sidecar; null si aún no lo hay.</summary>
    public string? Design { get; set; }
}

/// <summary>Una zapata aislada o una losa de cimentación corrida.</summary>
public class FootDto
{
    public long Id { get; set; }
    public string Uid { get; set; } = "";
    public string Mark { get; set; } = "";
    public string Type { get; set; } = "";
    public string Family { get; set; } = "";
    public int Existing { get; set; }
    public string Level { get; set; } = "";
    public string Mat { get; set; } = "concrete";
    public double Fc { get; set; } = 250;
    public string Kind { get; set; } = "isolated";
    /// <summary>Centroide en coordenadas absolutas del modelo.</summary>
    public double[]? C { get; set; }
    /// <summary>Eje del anfitrión. Null si el anfitrión no lo da.</summary>
    public double[]? Ax { get; set; }
    /// <summary>Longitudes de la envolvente.</summary>
    public double Lx { get; set; }
    public double Ly { get; set; }
    /// <summary>Alto de la envolvente.</summary>
    public double H { get; set; }
    public string? Design { get; set; }
}

/// <summary>
/// Holds no beams or walls: only columns, slabs and foundations.
/// </summary>
public class Plan {
    public int Version { get; set; }
    public List<PlanColumn> Columns { get; set; } = new();
    public List<PlanSlab> Slabs { get; set; } = new();
    /// <summary>
    /// Foundations reuse PlanColumn, so they carry the same Design, Uid, Tag, Sets and Labels.
    /// </summary>
    public List<PlanColumn> Foundations { get; set; } = new();
}
public class PlanSlab {
    /// <summary>
    /// No default, so a missing design stays null while Uid and Tag become "".
    /// </summary>
    public string Design { get; set; }
    public string Uid { get; set; } = "";
    public string Tag { get; set; } = "";
    public List<SlabPath> Paths { get; set; } = new();
    public ElemLabels Labels { get; set; }
    public List<RebarSet> Sets { get; set; } = new();
    public List<RebarSet> All { get; set; } = new();
    /// <summary>
    /// Null when the slab has no area reinforcement in the plan.
    /// </summary>
    public SlabArea Area { get; set; }
}

public class SlabArea {
    /// <summary>
    /// The default is the model x axis as a 3D vector, unlike the 2D Ax of the hosts.
    /// </summary>
    public double[] Dir { get; set; } = { 1,0,0 };
    public double CoverTop { get; set; }
    public double CoverBot { get; set; }
    public List<List<double[]>> Loops { get; set; } = new();
    public List<SlabLayerDto> Layers { get; set; } = new();
}
public class SlabLayerDto {
    /// <summary>
    /// Defaults to the bottom face and direction 1 when omitted.
    /// </summary>
    public string Face { get; set; } = "bot";
    public int Dir { get; set; } = 1;
    public double Dia { get; set; }
    public double S { get; set; }
}
public class SlabPath {
    public string Mark { get; set; } = "";
    /// <summary>
    /// Defaults to "top", the opposite of SlabLayerDto's "bot", so a path with no face is placed on
    /// top.
    /// </summary>
    public string Face { get; set; } = "top";
    public List<double[]> Pts { get; set; } = new();
    public bool Flip { get; set; }
    public double Len { get; set; }
    public double Dia { get; set; }
    public double S { get; set; }
    public int HookA { get; set; }
    public int HookB { get; set; }
    public string Label { get; set; }
}
public class PlanColumn {
    public string Design { get; set; }
    public string Uid { get; set; } = "";
    public string Tag { get; set; } = "";
    public List<RebarSet> Sets { get; set; } = new();
    /// <summary>Las etiquetas del elemento. Null = el servidor no las guardó.</summary>
    public ElemLabels Labels { get; set; }
}

/// <summary>Las etiquetas de un elemento: marca, sección, armado y estribos.</summary>
public class ElemLabels {
    public string Marca { get; set; }
    public string Seccion { get; set; }
    public string Armado { get; set; }
    public string Estribos { get; set; }
}
public class RebarSet {
    public string Mark { get; set; } = "";
    public string Role { get; set; } = "long";
    public double Dia { get; set; }
    public double S { get; set; }
    public string Label { get; set; }
    /// <summary>
    /// Hooks and Orient both default to two entries. Readers that index [0] and [1] need that
    /// length kept.
    /// </summary>
    public int[] Hooks { get; set; } = new int[2];
    public string[] Orient { get; set; } = { "left", "left" };
    /// <summary>
    /// Defaults to 1 when omitted.
    /// </summary>
    public int N { get; set; } = 1;
    public List<double[]> Pts { get; set; } = new();
    /// <summary>
    /// The default normal is the x axis.
    /// </summary>
    public double[] Normal { get; set; } = { 1, 0, 0 };
}

public class ApplyResult {
    public bool Ok { get; set; }
    public int Created { get; set; }
    public int Deleted { get; set; }
    /// <summary>Sets de armadura pre-existentes del modelo: más que 0 es el aviso de que re-confirmar duplica.</summary>
    public int Sets { get; set; }
    /// <summary>
    /// Errors identify the element by Uid and Mark, not by Id.
    /// </summary>
    public List<ApplyError> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// Keyed by shape hash, like Snapshot.Shapes.
    /// </summary>
    public Dictionary<string, string> Shapes { get; set; } = new();
}
public class ApplyError {
    public string Uid { get; set; } = "";
    public string Mark { get; set; } = "";
    public string Msg { get; set; } = "";
}
