/*
 * Declares attribute types used to mark fields, properties, methods and types. The five marker
 * attributes carry no data and may only be placed on fields and properties. The callable and
 * description attributes hold optional or required text.
 */
using System;

namespace Rql
{
    /// <summary>
    /// A marker with no members; AttributeUsage leaves AllowMultiple at its default of false, so a
    /// member can carry it only once.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property)]
    public sealed class RqlIgnoreAttribute : System.Attribute { }

    [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property)]
    public sealed class RqlIdAttribute : Attribute { }

    [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property)]
    public sealed class RqlReadOnlyAttribute : Attribute { }

    [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property)]
    public sealed class RqlReferenceAttribute : Attribute { }

    [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property)]
    public sealed class RqlDisplayAttribute : Attribute { }

    /// <summary>Marks a declared query method.</summary>
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class RqlCallableAttribute : Attribute
    {
        /// <summary>
        /// The description may be omitted, in which case it stays null.
        /// </summary>
        public RqlCallableAttribute(string? description = null) => Description = description;
        /// <summary>An explicit descriptor description for the method.</summary>
        public string? Description { get; }
    }

    /// <summary>Freeform descriptive text for descriptor surfaces, on types, enums, fields and properties.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class RqlDescriptionAttribute : Attribute
    {
        /// <summary>
        /// The text is stored as given, with no null or empty check.
        /// </summary>
        public RqlDescriptionAttribute(string text) => Text = text;
        public string Text { get; }
    }
}
