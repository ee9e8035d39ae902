using System.Collections.Concurrent ;
using System.Runtime.CompilerServices ;
using Rql ;

namespace Rql.Execution
{
    /// <summary>Default query budgets and their hard caps, as configured by the host.</summary>
    public sealed class EngineDefaults
    {
        /// <summary>
        /// The plain values are defaults; the Hard values are upper limits beside them.
        /// </summary>
        public int MaxVisited { get; set; } = 1000000;
        public int MaxRows { get; set; } = 50;
        public int MaxListItems { get; set; } = 20;
        public int MaxDepth { get; set; } = 16;
        public int TimeoutMs { get; set; } = 2000;
        public int MaxOutputBytes { get; set; } = 65536;
        public int DefaultRecurseDepth { get; set; } = 8;
        /// <summary>
        /// Only visits, rows and timeout have a hard limit here; the other budgets have none.
        /// </summary>
        public int HardMaxVisited { get; set; } = 5000000;
        public int HardMaxRows { get; set; } = 10000;
        public int HardTimeoutMs { get; set; } = 30000;
        /// <summary>Whether a call may adjust the budgets.</summary>
        public bool BudgetsAdjustable { get; set; } = true;
    }
}
