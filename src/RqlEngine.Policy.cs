using System ;
using System.Collections.Generic ;
using System.Linq ;
using System.Runtime.CompilerServices ;
using Rql ;

namespace Rql.Execution
{
    /// <summary>One targeted write: the driving item, the owning instance and member, the
    /// old and new values and, for a method call, the method and its arguments.</summary>
    public sealed class MutationRecord
    {
        internal MutationRecord(object? item, object? owner, string? member, object? oldValue, object? newValue,
            CallableMethod? method, IReadOnlyList<object?>? owners = null, IReadOnlyList<object?>? args = null)
        { Item = item; Owner = owner; Member = member; Old = oldValue; New = newValue; Method = method;
          // A single owner fills Owners by default, so Owners always holds at least one entry.
          Owners = owners ?? new object?[] { owner };
          // Member sets get an empty Args list, never null.
          Args = args ?? Array.Empty<object?>(); }
        /// <summary>The evaluated argument tuple of a method call (empty for member sets).</summary>
        public IReadOnlyList<object?> Args { get; }
        /// <summary>Every driving owner behind the write; defaults to the single owner.</summary>
        public IReadOnlyList<object?> Owners { get; }
        /// <summary>The provenance item that drove this write.</summary>
        public object? Item { get; }
        public object? Owner { get; }     // row/object instance that owns the member
        public string? Member { get; }    // member name as typed; null = whole item
        public object? Old { get; }
        public object? New { get; }
        public CallableMethod? Method { get; }   // non-null: a method call rather than a member set
    }

    /// <summary>What a mutation is ALLOWED to touch — set by a host. The default policy is
    /// write-disabled.</summary>
    public sealed class MutationPolicy
    {
        /// <summary>Whether writes may happen at all; off by default.</summary>
        public bool Enabled { get; set; }
        /// <summary>Max targeted instances per verb call.</summary>
        public int MaxTargets { get; set; } = 20;   // host-settable default
        /// <summary>
        /// Upper limit alongside MaxTargets; both are plain settable values with no check between
        /// them here.
        /// </summary>
        public int HardMaxTargets { get; set; } = 1000;
        /// <summary>Write gate per type and member.</summary>
        public Func<Type, MemberAccessor, bool>? CanWrite { get; set; }
        /// <summary>Check over the whole targeted batch; a non-null result is the refusal text.</summary>
        public Func<IReadOnlyList<MutationRecord>, string?>? ValidateBatch { get; set; }
        /// <summary>Name of the opt-in limit argument for whole-value verbs.</summary>
        public string? LimitArgument { get; set; }
        /// <summary>Corrective text for an over-cap refusal.</summary>
        public Func<string, int, string>? LimitHint { get; set; }
        /// <summary>Coerces a text literal to a target type.</summary>
        public Func<Type, string, object?>? CoerceText { get; set; }
        /// <summary>Whether a type's whole value can be constructed from a literal.</summary>
        public Func<Type, bool?>? CanConstructFromLiteral { get; set; }
        /// <summary>The kind a type's whole-value literal write takes, by type.</summary>
        public Func<Type, LiteralKind?>? LiteralKindOf { get; set; }
        /// <summary>Converts a supplied literal to a value of the target type.</summary>
        public Func<Type, object, object?>? CreateForLiteral { get; set; }
        /// <summary>corrective text for an expected constructor refusal</summary>
        public Func<Type, string?>? LiteralRefusalHint { get; set; }
        /// <summary>Sees the ordered batch before any write.</summary>
        public Action<IReadOnlyList<MutationRecord>>? BeforeWrite { get; set; }
        /// <summary>Sees the batch once it is committed.</summary>
        public Action<IReadOnlyList<MutationRecord>>? Committed { get; set; }
    }
}
