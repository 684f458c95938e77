/*
 * Stores one design string on a Revit element through Extensible Storage, under a fixed schema
 * GUID with a single string field. Write creates the schema on first use and then overwrites the
 * element's entity. Read only looks the schema up, so it never creates it, and it returns null
 * whenever the schema, the entity or the value is missing, or when any call throws.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace NorviNix
{
    // Guarda el último armado como JSON dentro del propio elemento (Extensible Storage).
    public static class Storage
    {
        static readonly Guid SchemaGuid = new Guid("7d1b6c2e-5a4f-4e43-9c1a-6f2b8e0a4d11");
        const string Field = "Design";

        /// <summary>
        /// Reuses the registered schema when the lookup finds it and only builds a new one
        /// otherwise. Vendor write access means only an add-in whose vendor id matches may write
        /// the field, while any add-in may read it.
        /// </summary>
        static Schema Get()
        {
            var s = Schema.Lookup(SchemaGuid);
            if (s != null) return s;
            var b = new SchemaBuilder(SchemaGuid);
            b.SetSchemaName("SeldezoDesign");
            b.SetVendorId("SELDEZO");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Vendor);
            b.AddSimpleField(Field, typeof(string));
            return b.Finish();
        }

        public static string Read(Element e)
        {
            try
            {
                var s = Schema.Lookup(SchemaGuid);
                if (s == null) return null;
                var ent = e.GetEntity(s);
                if (!ent.IsValid()) return null;
                var v = ent.Get<string>(Field);
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch { return null; }
        }

        public static void Write(Element e, string json)
        {
            var ent = new Entity(Get());
            // A null json is stored as an empty string, which Read turns back into null.
            ent.Set(Field, json ?? "");
            e.SetEntity(ent);
        }
    }
}
