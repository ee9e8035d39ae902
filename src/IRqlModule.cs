/*
 * Declares a module contract: an integer Order plus a Configure call that receives an
 * RqlModuleContext.
 */
using System.Text.Json;

namespace Rql.Execution
{
    public interface IRqlModule
    {
        int Order { get; }

        void Configure(RqlModuleContext context);
    }
}
