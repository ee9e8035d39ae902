using System ;
using System.Collections.Generic ;
using System.Linq ;
using Rql ;

namespace Rql.Execution
{
    // Cheap usage queries over a plan: does any expression read a given meta or member
    // segment. The scan descends into operators, calls, lists and objects; any other
    // expression shape counts as not reading it.
    internal static class PlanScan
    {
        // Whether any expression reads the meta member `meta`.
        public static bool UsesMeta(QueryPlan plan, string meta)
            => AllExprs(plan).Any(e => UsesSegment(e, s => s.Kind == SegmentKind.Meta && s.Name == meta));

        // Whether the member `name` (case-insensitive) is read by any stage AFTER `stage`;
        // when `stage` is not in the plan, every stage counts.
        public static bool UsesMemberAfter(QueryPlan plan, Stage stage, string name)
        {
            int after = -1 ;
            // Found by reference, so an equal but different stage object counts as not in the
            // plan.
            for (int i = 0 ; i < plan.Stages.Count ; i++)
                if (ReferenceEquals(plan.Stages[i], stage)) { after = i ; break ; }
            // When the stage isn't found, after stays at -1 and nothing is skipped.
            return plan.Stages.Skip(after + 1).SelectMany(StageExprs)
                       .Any(e => UsesSegment(e, s => s.Kind == SegmentKind.Member
                                                     && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)));
        }

        // True if any PathExpr segment satisfies the test, descending into operands, call
        // arguments and targets, list items and object entries.
        private static bool UsesSegment(Expr e, Func<Segment, bool> test) => e switch
        {
            PathExpr p => p.Segments.Any(test) || (p.On is not null && UsesSegment(p.On, test)),
            OpExpr o => o.Args.Any(a => UsesSegment(a, test)),
            CallExpr c => c.Args.Any(a => UsesSegment(a, test)) || (c.On is not null && UsesSegment(c.On, test)),
            ListExpr l => l.Items.Any(a => UsesSegment(a, test)),
            ObjectExpr o => o.Entries.Any(kv => UsesSegment(kv.Value, test)),
            _ => false,
        } ;

        public static IEnumerable<Expr> AllExprs(QueryPlan plan)
        {
            // The source expression is scanned too, not only the stages.
            yield return plan.Source ;
            foreach (var e in plan.Stages.SelectMany(StageExprs)) yield return e ;
        }

        private static IEnumerable<Expr> StageExprs(Stage st)
        {
            // Stage kinds not listed here yield no expressions, so the scans read them as using
            // nothing.
            switch (st)
            {
                case WhereStage w: yield return w.Pred; break ;
                case SelectStage s: foreach (var f in s.Fields) yield return f.Expr; break ;
                case GroupByStage g: foreach (var k in g.Keys) yield return k.Expr; break ;
                case SortStage o: foreach (var k in o.Keys) yield return k.Expr; break ;
                case ExprStage e: if (e.Expr is not null) yield return e.Expr; break ;
                case RecurseStage r: if (r.Via is not null) foreach (var v in r.Via) yield return v; break ;
                // Assignment targets are scanned as well, so a member that is written counts as
                // used.
                case SetStage s: foreach (var a in s.Assignments) { yield return a.Target; yield return a.Value; } break ;
                case CallStage c: foreach (var a in c.Args) yield return a; break ;
                case GenericStage g: foreach (var a in g.Args.Concat(g.Named.Values)) yield return a; break ;
            }
        }
    }
}
