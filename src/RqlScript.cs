/*
 * Runs up to ten statements given in one call and returns one combined result with a block per
 * statement. Every statement is parsed and checked up front, and failures are recorded against
 * that statement. The second pass then executes the rest in order through the caller's delegate.
 * With mutation allowed, a single invalid statement means nothing runs, and the first failed
 * change skips the statements after it. Reads run every statement they can. The combined result
 * adds up visited and member counts, and its time covers the whole call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rql.Parsing;

namespace Rql.Execution;

/// <summary>Runs several statements of one call in order, each with its own result block.</summary>
public static class RqlScript
{
    /// <summary>
    /// Above this count the whole call fails before any statement is parsed.
    /// </summary>
    private const int MaxStatements = 10;

    /// <summary>Parse every statement first; a change runs only when all of them are valid, and the
    /// first failed change stops the statements after it. Reads run every statement.</summary>
    public static QueryResult Run(IReadOnlyList<RqlStatement> statements, QueryOptions? options, Func<QueryPlan, QueryResult> execute)
    {
        if (statements is null)
        {
            throw new ArgumentNullException(nameof(statements));
        }
        if (execute is null)
        {
            throw new ArgumentNullException(nameof(execute));
        }
        // Defaulted so that the AllowMutation checks below never see null.
        options ??= new QueryOptions();
        if (statements.Count > MaxStatements)
        {
            return QueryResult.Fail(new[]
            {
                Diagnostic.Error("syntax-error", $"{statements.Count} statements in one call; at most {MaxStatements} are allowed", "split them over several calls")
            });
        }

        var sw = Stopwatch.StartNew();
        var results = statements.Select(s => new StatementResult(s.Text)).ToList();
        var plans = new QueryPlan[statements.Count];
        // Zero-based index of the first statement that failed to parse or check, or -1; messages
        // show it one-based.
        var firstInvalid = -1;
        for (var i = 0; i < statements.Count; i++)
        {
            try
            {
                plans[i] = RqlParser.Parse(statements[i].Text);
                // The check hands back an exception instead of throwing, so it is thrown here to
                // be recorded by the same catch as parse errors.
                if (Pipeline.MutationWithoutWrite(plans[i], options) is { } error)
                {
                    throw error;
                }
            }
            catch (RqlException ex)
            {
                results[i].Result = QueryResult.Fail(new[] { ex.ToDiagnostic() });
                if (firstInvalid < 0)
                {
                    firstInvalid = i;
                }
            }
        }

        var firstFailed = -1;
        for (var i = 0; i < statements.Count; i++)
        {
            // Statements that already failed in the first pass keep that result and are not run.
            if (results[i].Result is not null)
            {
                continue;
            }
            // Example with mutation allowed, three statements, and the second invalid: the first
            // and third are both skipped with "statement 2 is invalid". In a read, the first and
            // third still run.
            if (options.AllowMutation && firstInvalid >= 0)
            {
                results[i].Skipped = $"statement {firstInvalid + 1} is invalid: a change runs only when every statement parses and ends with set or call, so nothing was changed";
            }
            else if (firstFailed >= 0)
            {
                results[i].Skipped = $"statement {firstFailed + 1} failed: the statements after a failed change do not run";
            }
            else
            {
                var result = execute(plans[i]);
                results[i].Result = result;
                // A failure stops later statements only in a change; in a read each statement
                // stands alone.
                if (!result.Ok && options.AllowMutation)
                {
                    firstFailed = i;
                }
            }
        }

        // Skipped statements have a null Result, so any skip or failure makes the call not Ok,
        // while one dry-run statement marks the whole call as a dry run.
        var combined = new QueryResult
        {
            Ok = results.All(r => r.Result?.Ok ?? false),
            DryRun = results.Any(r => r.Result?.DryRun ?? false),
            Statements = results
        };
        foreach (var r in results)
        {
            if (r.Result is not null)
            {
                combined.Stats.Visited += r.Result.Stats.Visited;
                combined.Stats.MembersRead += r.Result.Stats.MembersRead;
            }
        }
        // Measured around both passes, so parsing time is included, not just the sum of the
        // statements' times.
        combined.Stats.ElapsedMs = sw.Elapsed.TotalMilliseconds;
        return combined;
    }
}
