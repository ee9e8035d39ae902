using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;

namespace Rql.Execution
{
    /// <summary>
    /// Evaluates one argument expression against the current item.
    /// </summary>
    public delegate object ArgEvaluator(object item);

    internal delegate object Eval(Exec x);

    /// <summary>
    /// A stage maps an input sequence to an output sequence, with positional arguments in args and
    /// keyword arguments in named.
    /// </summary>
    public delegate IEnumerable<object> StageHandler(
        IEnumerable<object> input,
        IReadOnlyList<ArgEvaluator> args,
        IReadOnlyDictionary<string, ArgEvaluator> named);

    public enum AccessorMode
    {
        Compiled,
        Reflection,
    }

    /// <summary>Output format.</summary>
    public enum OutputFormat
    {
        Json,
        Table,
    }

    /// <summary>Adapter capability flags.</summary>
    [Flags]
    internal enum AdapterCaps
    {
        None = 0,
        Encode = 1 << 0,
        Coerce = 1 << 1,
        Equality = 1 << 2,
        Ordering = 1 << 3,
        Identity = 1 << 4,
        Liveness = 1 << 5,
        Arithmetic = 1 << 6,
        Literal = 1 << 7,
        Factory = 1 << 8,
    }

    /// <summary>
    /// How an RQL literal becomes its .NET value: Engine = one of RQL's own values;
    /// Value = a value .NET could also use; Instanced = needs this adapter.
    /// None = never built from a literal (pass an existing one); Simple = constructed and populated.
    /// </summary>
    public enum LiteralKind
    {
        Engine,
        Value,
        Instanced,
        None,
        Simple,
    }

    /// <summary>Adapter handling outcome for coerce/encode callbacks.</summary>
    public enum AdapterOutcome
    {
        /// <summary>
        /// NotHandled is zero, so a default value means the adapter declined.
        /// </summary>
        NotHandled = 0,
        Ok = 1,
        Failed = 2,
    }

    public enum TypeKind
    {
        Scalar,
        Enum,
        Object,
        Struct,
        List,
        Map,
    }

    internal interface IVirtualMap
    {
        bool IsReadOnly { get; }

        Type EntryType(string key);

        /// <summary>
        /// Returns a message string describing the problem with the value.
        /// </summary>
        string ValidateEntry(string key, object value);
    }
}
