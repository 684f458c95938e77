/*
 * Discards warnings and removes failures caused only by dimensions, logging counts and view names
 * in static fields.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace NorviNix {
    internal class DropBadDims : IFailuresPreprocessor {
        /// <summary>
        /// Static, so totals accumulate across uses; nothing here resets them.
        /// </summary>
        public static int Dropped;
        public static List<string> Where = new List<string>();
        public FailureProcessingResult PreprocessFailures ( FailuresAccessor fa ) {
            Document doc = fa.GetDocument();
            foreach ( FailureMessageAccessor fm in fa.GetFailureMessages() ) {
                if ( fm.GetSeverity() == FailureSeverity.Warning ) { fa.DeleteWarning( fm ); continue; }
                List<ElementId> dims = fm.GetFailingElementIds().Where( i => doc.GetElement( i ) is Dimension ).ToList();
                // Mixed failures are skipped: two dimensions among three failing elements gives 2
                // != 3.
                if ( dims.Count > 0 && dims.Count == fm.GetFailingElementIds().Count ) {
                    foreach ( ElementId id in dims ) { View v = doc.GetElement( doc.GetElement( id ).OwnerViewId ) as View; Where.Add( v?.Name ?? "?" ); }
                    // The failure's resolution is preferred; deleting the dimensions is the
                    // fallback.
                    if ( fm.HasResolutions() ) fa.ResolveFailure( fm );
                    else fa.DeleteElements( dims );
                    Dropped += dims.Count;
                }
            }
            // Continue lets the commit proceed.
            return FailureProcessingResult.Continue;
        }
    }
}
