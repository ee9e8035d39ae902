using System;
using System.Collections.Generic;

namespace Rql.Execution;

/// <summary>The delegates backing a keyed virtual map on a container object: key listing, get, set,
/// validation, per-entry type and presence.</summary>
internal sealed class VirtualMapSpec<TValue>
{
    /// <summary>
    /// Every delegate is optional; a null one means the map does not support that operation.
    /// </summary>
    public Func<object, IEnumerable<string>>? Keys;
    public Func<object, string, TValue>? Get;
    public Action<object, string, TValue>? Set;
    /// <summary>
    /// Like CallableMethod.Validate, returns a rejection message or null.
    /// </summary>
    public Func<object, string, TValue, string?>? Validate;
    public Func<object, string, Type>? EntryType;
    public Func<object, string, bool>? Has;
}
