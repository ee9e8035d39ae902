using System ;
using System.Linq ;
using System.Runtime.CompilerServices ;
using Rql ;

namespace Rql.Execution
{
    /// <summary>A read-only source resolved from a bare name: its getter, its provenance
    /// description and, optionally, the declared element type.</summary>
    public sealed class SourceRegistration
    {
        /// <summary>
        /// Built only inside this assembly; a declared type of null means none was given.
        /// </summary>
        internal SourceRegistration(string name, Func<object> getter, string description, Type? declaredType = null)
        {
            Name = name ;
            Getter = getter ;
            Description = description ;
            DeclaredType = declaredType ;
        }

        public string Name { get; }
        /// <summary>
        /// The getter runs to fetch the source, so each resolution sees the live value.
        /// </summary>
        public Func<object> Getter { get; }
        public string Description { get; }
        public Type? DeclaredType { get; }
    }
}
