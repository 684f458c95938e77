/*
 * Builds the rebar schedule, the sheet index and the sheets that hold the placed views in a Revit
 * document; every element is created or deleted here, so calls need an open Revit transaction.
 * Sheets groups views by SheetKey, orders the keys and lays each key's views out in rows. A group
 * that does not fit is retried on that key's earlier sheets, then on a new sheet. Each new sheet
 * is numbered through Bump with one counter shared across all keys. The rebar schedule and the
 * index go on the notes sheet, or the schedule gets its own steel sheet; numbering and title-block
 * data run after every sheet exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace NorviNix
{
    public static partial class Views
    {
        private static void Detailed(Document doc)
        {
            // Any schedule with this name is removed first, because Revit view names must be
            // unique and the Name assignment below would fail otherwise.
            SafeDelete(doc, new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(v => v.Name == "Seldezo · Cédula de varillas").Select(v => v.Id));
            ScheduleHelper h = new ScheduleHelper();
            ViewSchedule sched = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Rebar));
            sched.Name = "Seldezo · Cédula de varillas";
            // The helper reads def and fields, so both must be set before any h.Field call.
            h.def = sched.Definition;
            h.fields = h.def.GetSchedulableFields();
            // h.Field can return null, which is why the filter and sort steps below check each
            // field they use.
            ScheduleField fElem = h.Field(BuiltInParameter.REBAR_ELEM_HOST_MARK, "Elemento");
            ScheduleField fMark = h.Field(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Marca");
            ScheduleField fDia = h.Field(BuiltInParameter.REBAR_BAR_DIAMETER, "Ø");
            h.Field(BuiltInParameter.REBAR_SHAPE, "Forma");
            ScheduleField fLen = h.Field(BuiltInParameter.REBAR_ELEM_LENGTH, "Largo");
            h.Field(BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS, "Piezas", totaled: true);
            h.Field(BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH, "Largo total", totaled: true);
            AddPeso(h.def, h.fields, doc);
            // Keeps only rebar whose comments parameter, shown as Marca, starts with "Seldezo".
            if (fMark != null) h.def.AddFilter(new ScheduleFilter(fMark.FieldId, ScheduleFilterType.BeginsWith, "Seldezo"));
            // Sorts and groups by element, mark, diameter and length in that order; null fields
            // are skipped.
            foreach (ScheduleField c in new[] { fElem, fMark, fDia, fLen }) if (c != null) h.def.AddSortGroupField(new ScheduleSortGroupField(c.FieldId));
            // A non-itemized schedule merges rows with equal sort values, so the totaled count and
            // total-length columns sum per row.
            h.def.IsItemized = false;
        }

        /// <summary>Viewport type with the title turned off, created from the first viewport type on first use.</summary>
        private static ElementId NoTitleViewport(Document doc)
        {
            List<ElementType> types = new FilteredElementCollector(doc).OfClass(typeof(ElementType))
                .Cast<ElementType>().Where(x => x.FamilyName == "Viewport").ToList();
            // An existing type with this name is reused; otherwise the first Viewport-family type
            // is duplicated, and InvalidElementId means the document has none, which callers
            // check.
            ElementType chosen = types.FirstOrDefault(x => x.Name == "Seldezo sin título");
            if (chosen == null)
            {
                ElementType baseType = types.FirstOrDefault();
                if (baseType == null) return ElementId.InvalidElementId;
                chosen = baseType.Duplicate("Seldezo sin título");
            }
            // The label flag is written on every call, so a reused type edited by hand is set back
            // to no title.
            TrySet(chosen, BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL, 0);
            return chosen.Id;
        }

        /// <summary>Grouping key for sheets: every view sharing a key goes on the same sheets.</summary>
        public static string SheetKey(ViewItem it)
        {
            // For example, a plan tagged "N1" gives "plan:N1", beams share one key per level, and
            // any other kind such as "col" is keyed by kind alone.
            switch (it.Kind)
            {
                case "plan":  return "plan:" + it.Tag;
                case "slab":  return "slab:" + it.Tag;
                case "beam":  return "beam:" + it.Level;
                default:      return it.Kind;
            }
        }

        /// <summary>
        /// Only the text before the first ':' matters: "plan:N1" gives 1, and unknown prefixes give
        /// 5.
        /// </summary>
        private static int SeriesOf(string key)
        {
            switch (key.Split(':')[0])
            {
                case "notes":            return 0;
                case "fplan": case "plan": case "slab": return 1;
                case "gsec":             return 3;
                case "steel":            return 6;
                default:                 return 5;
            }
        }

        /// <summary>
        /// Adds n to the last run of digits and keeps its width: "S-01" with n=2 gives "S-03", and
        /// "S-99" with n=1 gives "S-100". Text without digits gets a suffix: "A" with n=0 gives
        /// "A-1".
        /// </summary>
        private static string Bump(string num, int n)
        {
            Match m = Regex.Match(num ?? "", @"^(.*?)(\d+)([^\d]*)$");
            if (!m.Success) return num + "-" + (n + 1);
            string digits = m.Groups[2].Value;
            long v = long.Parse(digits) + n;
            return m.Groups[1].Value + v.ToString(new string('0', digits.Length)) + m.Groups[3].Value;
        }

        /// <summary>Lays the views out key by key; a group that does not fit goes to an earlier sheet of the same key with room, else to a new sheet. The rebar schedule and the sheet index go on the notes sheet.</summary>
        private static void Sheets(Ctx cx, List<(ViewItem it, View v)> views, ViewSchedule sched, SheetSet set)
        {
            Document doc = cx.Doc;
            // Regenerating first lets the view outlines read during layout reflect the current
            // model.
            doc.Regenerate();
            ElementId noTitle = NoTitleViewport(doc);        // las ventanas van sin el título de Revit
            // Passed to Bump and then incremented for every sheet made, whatever its key.
            int n = 0;
            ViewSheet notesSheet = null;                     // the notes sheet carries the rebar schedule and the sheet index
            // Records each sheet with its key and its 1-based part within that key; used for
            // numbering, cx.Made and title data.
            List<(string key, int k, ViewSheet s)> made = new List<(string key, int k, ViewSheet s)>();

            // AddSheet reads curKey when it is called, so curKey must hold the right key before
            // each AddSheet.
            string curKey = "";

            // If several specs share a key, only the first one counts.
            Dictionary<string, SheetSpec> byKey = (set.Sheets ?? new List<SheetSpec>())
                .Where(q => !string.IsNullOrEmpty(q.Key)).GroupBy(q => q.Key).ToDictionary(g => g.Key, g => g.First());
            List<string> present = views.Select(x => SheetKey(x.it)).Distinct().ToList();
            // Keys follow the order of the set's specs, limited to keys that have views.
            List<string> order = (set.Sheets ?? new List<SheetSpec>()).Select(q => q.Key).Distinct()
                .Where(present.Contains).ToList();
            // Remaining keys are sorted by their prefix's index in KeyOrder; a prefix missing from
            // KeyOrder gets -1 and sorts first.
            order.AddRange(present.Where(k => !order.Contains(k)).OrderBy(k => Array.IndexOf(KeyOrder, k.Split(':')[0])));

            ViewSheet AddSheet(string name, int k)
            {
                ViewSheet s = ViewSheet.Create(doc, cx.TitleBlock);
                Params.Set(s, Params.Hoja, curKey);                  // marca de hoja de Seldezo
                s.Name = name;
                s.SheetNumber = Bump(SheetNoRule(cx, SeriesOf(curKey), curKey, curKey), n++);
                made.Add((curKey, k, s));
                // Only the first sheet whose key is exactly "notes" becomes the notes sheet.
                if (notesSheet == null && curKey == "notes") notesSheet = s;
                return s;
            }

            foreach (string key in order)
            {
                List<(ViewItem it, View v)> items = views.Where(x => SheetKey(x.it) == key).ToList();
                if (items.Count == 0) continue;
                string kind = items[0].it.Kind;
                // A non-blank spec title wins, trimmed; otherwise Label derives one.
                string title = byKey.TryGetValue(key, out SheetSpec sp) && !string.IsNullOrWhiteSpace(sp.Title) ? sp.Title.Trim() : Label(key, items[0].it);
                curKey = key;

                // Each view carries a close flag; a true flag ends a group that must stay together
                // in one row.
                List<(View v, bool close)> viewList = new List<(View, bool)>();
                if (kind == "col")
                {
                    // Cortes first, the last of them closing its group; the remaining views follow.
                    List<(ViewItem it, View v)> cuts = items.Where(q => q.v.Name.EndsWith("Corte")).ToList();
                    List<(ViewItem it, View v)> plans = items.Except(cuts).ToList();
                    for (int i = 0; i < cuts.Count; i++) viewList.Add((cuts[i].v, i == cuts.Count - 1));
                    foreach ((ViewItem it, View v) p in plans) viewList.Add((p.v, false));
                }
                else
                {
                    // Non-column views are grouped by Tag in first-seen order, and the last view
                    // of each tag closes its group. For "foot" views tagged "PLANTA", every view
                    // closes, so each one is placed alone.
                    bool stack = kind == "foot";
                    foreach (string tag in items.Select(q => q.it.Tag).Distinct().ToList())
                    {
                        List<(ViewItem it, View v)> frames = items.Where(q => q.it.Tag == tag).ToList();
                        for (int i = 0; i < frames.Count; i++)
                        {
                            bool last = i == frames.Count - 1 || (stack && tag == "PLANTA");
                            viewList.Add((frames[i].v, last));
                        }
                    }
                }

                // ---- sheet(s) for this group ----
                ViewSheet sheet = null;
                // x runs right and y runs down from the sheet's top-left origin.
                double x = 0, y = 0, rowH = 0;               // current sheet cursor (ft)
                int part = 0;
                (double X, double Y) origin = (0, 0);        // sheet origin (ft)
                // The spacing between viewports and between rows is 1/25.4 ft, about 12 mm.
                double gap = 1.0 / 25.4;

                // Views are cut into bins at each close flag; views left after the last flag form
                // a final bin.
                List<List<(View v, bool close)>> bins = new List<List<(View, bool)>>();
                List<(View v, bool close)> cur = new List<(View, bool)>();
                foreach ((View v, bool close) in viewList)
                {
                    cur.Add((v, close));
                    if (close)
                    {
                        // For beams, a group closing on an "Alzado" view is not cut, so it joins
                        // the following group in the same bin.
                        bool same = kind == "beam" && v.Name.EndsWith("Alzado");
                        if (!same) { bins.Add(cur); cur = new List<(View, bool)>(); }
                    }
                }
                if (cur.Count > 0) bins.Add(cur);

                // Starts the key's next part, sets the origin to the outline's top-left corner and
                // resets the cursor.
                void newSheet()
                {
                    part++;
                    sheet = AddSheet(title, part);
                    var o = sheet.Outline;
                    origin = (o.Min.U, o.Max.V);
                    x = 0; y = 0; rowH = 0;
                }

                bool PlaceBin(List<(View v, bool close)> bin)
                {
                    // el grupo va en una fila: si no cabe tras lo ya puesto baja a la siguiente; si tampoco cabe, no se pone
                    List<BoundingBoxUV> boxes = bin.Where(q => Viewport.CanAddViewToSheet(doc, sheet.Id, q.v.Id)).Select(q => q.v.Outline).ToList();
                    // Width is the sum of the view widths with gaps between them, and height is
                    // the tallest view; views that cannot be added are left out of both.
                    double bw = boxes.Sum(o => o.Max.U - o.Min.U + gap) - gap, bh = boxes.Select(o => o.Max.V - o.Min.V).DefaultIfEmpty(0).Max();
                    // Example: with SheetW 2.5 ft, x at 1.8 and a bin 1.0 wide, the cursor wraps
                    // to x 0 and moves down by rowH plus gap.
                    if (x > 0 && x + bw > cx.SheetW) { x = 0; y += rowH + gap; rowH = 0; }
                    // Returns false with nothing placed, so the caller can try another sheet.
                    if (x + bw > cx.SheetW || y + bh > cx.SheetH) return false;
                    foreach ((View v, bool close) in bin)
                    {
                        if (sheet == null) newSheet();
                        if (!Viewport.CanAddViewToSheet(doc, sheet.Id, v.Id)) continue;
                        var box = v.Outline;
                        double w = box.Max.U - box.Min.U, h = box.Max.V - box.Min.V;
                        // Viewport.Create takes the center point, so half the view size is added
                        // to the top-left cursor.
                        XYZ pos = new XYZ(origin.X + x + w / 2, origin.Y - y - h / 2, 0);
                        Viewport vp = Viewport.Create(doc, sheet.Id, v.Id, pos);
                        if (noTitle != ElementId.InvalidElementId) vp.ChangeTypeId(noTitle);
                        // A viewport whose box does not contain its intended center is deleted,
                        // and the cursor stays where it was.
                        if (vp.GetBoxOutline().Contains(pos, 0) == false) { doc.Delete(vp.Id); continue; }
                        x += w + gap; rowH = Math.Max(rowH, h);
                    }
                    return true;
                }

                // Saved cursors of this key's earlier sheets, retried in order for each bin that
                // does not fit the current sheet.
                List<(ViewSheet sheet, (double X, double Y) origin, double x, double y, double rowH)> earlier =
                    new List<(ViewSheet sheet, (double X, double Y) origin, double x, double y, double rowH)>();
                foreach (List<(View v, bool close)> bin in bins)
                {
                    if (sheet == null) newSheet();
                    if (PlaceBin(bin)) continue;
                    // try the group's earlier sheets before opening another one
                    var here = (sheet, origin, x, y, rowH);
                    bool placed = false;
                    for (int i = 0; i < earlier.Count && !placed; i++)
                    {
                        (sheet, origin, x, y, rowH) = earlier[i];
                        if (PlaceBin(bin))
                        {
                            earlier[i] = (sheet, origin, x, y, rowH);
                            placed = true;
                        }
                    }
                    (sheet, origin, x, y, rowH) = here;
                    if (placed) continue;
                    // A new sheet is opened only if the current one already holds something, since
                    // an empty sheet would fail the same way.
                    if (x != 0 || y != 0)
                    {
                        earlier.Add((sheet, origin, x, y, rowH));
                        newSheet();
                        if (PlaceBin(bin)) continue;
                    }
                    // Fallback for a bin too big for any sheet: it is placed anyway in one row at
                    // the cursor.
                    cx.Res.Warnings.Add(title + ": un grupo de vistas no cabe en una hoja.");
                    List<Viewport> vps = new List<Viewport>();
                    foreach ((View v, _) in bin)
                        if (Viewport.CanAddViewToSheet(doc, sheet.Id, v.Id))
                            vps.Add(Viewport.Create(doc, sheet.Id, v.Id, XYZ.Zero));
                    // Regenerating gives the new viewports valid box outlines before they are
                    // measured and moved.
                    doc.Regenerate();
                    foreach (Viewport vp in vps)
                    {
                        if (noTitle != ElementId.InvalidElementId) vp.ChangeTypeId(noTitle);
                        var b = vp.GetBoxOutline();
                        double vw = b.MaximumPoint.X - b.MinimumPoint.X;
                        vp.SetBoxCenter(new XYZ(origin.X + x + vw / 2, origin.Y - y - (b.MaximumPoint.Y - b.MinimumPoint.Y) / 2, 0));
                        x += vw + gap;
                    }
                    // Setting y to the sheet height marks this sheet full, so the next bin will
                    // not fit here. The next bin then tries the earlier sheets and, if they have
                    // no room, moves to a new sheet; this sheet is never added to the earlier
                    // list.
                    x = 0; y = cx.SheetH; rowH = 0;
                }
            }

            if (sched != null)
            {
                // Switching curKey makes AddSheet tag and number the standalone schedule sheet
                // with the steel series.
                if (notesSheet == null) curKey = "steel";        // a sheet of nothing but steel: give it the steel key
                ViewSheet ns = notesSheet ?? AddSheet(byKey.TryGetValue("steel", out SheetSpec sp2) && !string.IsNullOrWhiteSpace(sp2.Title) ? sp2.Title : T("steel"), 1);
                var o = ns.Outline;
                // On the notes sheet the schedule starts at 55% of the sheet width; on its own
                // sheet it starts 18 mm from the left edge. In both cases it sits 30 mm below the
                // top.
                double sx = notesSheet != null ? o.Min.U + 0.55 * cx.SheetW : o.Min.U + 18.0 / 304.8;
                try { ScheduleSheetInstance.Create(doc, ns.Id, sched.Id, new XYZ(sx, o.Max.V - 30.0 / 304.8, 0)); }
                catch (Exception ex) { cx.Res.Warnings.Add("Resumen de acero en hoja: " + ex.Message); }
                // The notes sheet is renamed only when the set gives no title for "notes"; a
                // failed rename is ignored.
                if (notesSheet != null && !(byKey.TryGetValue("notes", out SheetSpec spn) && !string.IsNullOrWhiteSpace(spn.Title)))
                    try { notesSheet.Name = T("notesSteel"); } catch { }
            }

            // Numbering runs only after every sheet, including any steel sheet, exists.
            Number(cx, made, byKey, set);
            // Later parts of a key get a suffix, for example "plan:N1#2"; the first part keeps the
            // bare key.
            cx.Made = made.Select(m => (m.key + (m.k > 1 ? "#" + m.k : ""), m.s)).ToList();
            TitleData(cx, made.Select(m => m.s), set.Info);

            if (notesSheet != null)
            {
                try
                {
                    ViewSchedule idx = SheetIndex(doc);
                    var o = notesSheet.Outline;
                    // The index goes 18 mm plus 78% of the sheet width from the left, at the same
                    // height as the rebar schedule.
                    ScheduleSheetInstance.Create(doc, notesSheet.Id, idx.Id, new XYZ(o.Min.U + 18.0 / 304.8 + 0.78 * cx.SheetW, o.Max.V - 30.0 / 304.8, 0));
                }
                catch (Exception ex) { cx.Res.Warnings.Add("Índice de planos: " + ex.Message); }
            }
        }

        private static ViewSchedule SheetIndex(Document doc)
        {
            // Like the rebar schedule, the index is deleted and rebuilt on each run so its name
            // stays free.
            SafeDelete(doc, new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Where(v => v.Name == "Seldezo · Índice de planos").Select(v => v.Id));
            ViewSchedule sched = ViewSchedule.CreateSheetList(doc);
            sched.Name = "Seldezo · Índice de planos";
            ScheduleHelper sh = new ScheduleHelper();
            sh.def = sched.Definition;
            sh.fields = sh.def.GetSchedulableFields();
            // Column headers are in English when Rot is "aci" and in Spanish otherwise.
            ScheduleField num = sh.Field(BuiltInParameter.SHEET_NUMBER, Rot == "aci" ? "SHEET" : "PLANO");
            ScheduleField ttl = sh.Field(BuiltInParameter.SHEET_NAME, Rot == "aci" ? "TITLE" : "CONTENIDO");
            // Sets column widths of 22 mm and 80 mm; failures are ignored.
            try { if (num != null) num.GridColumnWidth = 22.0 / 304.8; if (ttl != null) ttl.GridColumnWidth = 80.0 / 304.8; } catch { }
            SchedulableField spare = sh.fields.FirstOrDefault(q => q.ParameterId.Value == (long)BuiltInParameter.SHEET_NUMBER);
            // A hidden second sheet-number field with a HasValue filter drops sheets that have no
            // number.
            if (spare != null) { ScheduleField h = sh.def.AddField(spare); h.IsHidden = true; sh.def.AddFilter(new ScheduleFilter(h.FieldId, ScheduleFilterType.HasValue)); }
            if (num != null) sh.def.AddSortGroupField(new ScheduleSortGroupField(num.FieldId));
            try { sched.Definition.ShowTitle = true; } catch { }
            return sched;
        }

        /// <summary>The title block's project-info and sheet parameters. Empty entries are left alone, so the template's own text stays.</summary>
        private static void TitleData(Ctx cx, IEnumerable<ViewSheet> sheets, Dictionary<string, string> info)
        {
            // Returns the trimmed value, or null when the key is missing or blank.
            string V(string k) => info.TryGetValue(k, out string v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
            // The V helper is only called after this check, so a null dictionary returns here
            // before it is read.
            if (info == null || info.Count == 0) return;
            ProjectInfo pi = cx.Doc.ProjectInformation;
            if (pi != null)
            {
                if (V("project") != null) TrySet(pi, BuiltInParameter.PROJECT_NAME, V("project"));
                if (V("client") != null) TrySet(pi, BuiltInParameter.CLIENT_NAME, V("client"));
                if (V("address") != null) TrySet(pi, BuiltInParameter.PROJECT_ADDRESS, V("address"));
                if (V("number") != null) TrySet(pi, BuiltInParameter.PROJECT_NUMBER, V("number"));
            }
            // The person fields are written to each sheet passed in, not only the new ones without
            // values.
            foreach (ViewSheet sh in sheets)
            {
                if (V("designed") != null) TrySet(sh, BuiltInParameter.SHEET_DESIGNED_BY, V("designed"));
                if (V("drawn") != null) TrySet(sh, BuiltInParameter.SHEET_DRAWN_BY, V("drawn"));
                if (V("checked") != null) TrySet(sh, BuiltInParameter.SHEET_CHECKED_BY, V("checked"));
                if (V("approved") != null) TrySet(sh, BuiltInParameter.SHEET_APPROVED_BY, V("approved"));
            }
        }
    }
}
