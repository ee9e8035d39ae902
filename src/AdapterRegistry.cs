using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Rql.Execution {

/// <summary>
/// The registered type adapters, resolved per host type: the adapters whose target matches a type, most specific
/// first. Exact and base-class matches rank above implemented interfaces; ties go to the higher adapter priority,
/// then to registration order.</summary>
internal sealed class AdapterRegistry {

    private readonly List<RqlTypeAdapter> _adapters = new();
    private readonly ConcurrentDictionary<Type, RqlTypeAdapter[]> _byType = new();

    /// <summary>Whether any adapter is registered - the common case (none) stays free.</summary>
    public bool Any => _adapters.Count > 0;

    /// <summary>Every adapter, builtins included.</summary>
    public IReadOnlyList<RqlTypeAdapter> All => _adapters;

    /// <summary>The union of the capabilities of every registered adapter.</summary>
    public AdapterCaps Caps { get; private set; }

    /// <summary>Register one adapter.</summary>
    public void Add(RqlTypeAdapter adapter) {
        // Capabilities are detected outside the lock, before the adapter is visible to other
        // threads.
        adapter.DetectCaps();
        lock (_adapters) {
            _adapters.Add(adapter);
            // Caps is only ever widened; an adapter's capabilities stay in the union once added.
            Caps |= adapter.Caps;
            // Cleared under the lock that resolutions store under, so none running at the same
            // time can cache a list without the new adapter after the clear.
            _byType.Clear(); // cached resolutions are stale now
        }
    }

    /// <summary>The adapters that apply to a type, best first - cached per type. RQL's own value types
    /// (<see cref="Internal"/>) get none.</summary>
    public RqlTypeAdapter[] For(Type type) {
        // Checking the count first keeps the no-adapter case free of dictionary lookups.
        if (_adapters.Count == 0 || Internal.Contains(type)) return Array.Empty<RqlTypeAdapter>();
        if (_byType.TryGetValue(type, out var cached)) return cached;
        lock (_adapters) return _byType.GetOrAdd(type, Resolve);
    }

    private RqlTypeAdapter[] Resolve(Type type) {
        List<(RqlTypeAdapter Adapter, int Distance, int Order)> hits;
        // A snapshot is taken under the lock so Add cannot change the list while it is being
        // enumerated; Order is the registration index.
        lock (_adapters) hits = _adapters
            .Select((a, i) => (Adapter: a, Distance: Rank(a.Target, type), Order: i))
            .Where(h => h.Distance >= 0).ToList();
        // Sorts by distance, then higher priority, then earlier registration, so results are
        // deterministic when adapters tie.
        return hits.OrderBy(h => h.Distance).ThenByDescending(h => h.Adapter.Priority).ThenBy(h => h.Order)
            .Select(h => h.Adapter).ToArray();
    }

    // Lower = more specific; -1 = no match. Class targets rank by inheritance depth, implemented interfaces
    // rank far below, open generic interfaces below closed ones.
    internal static int Rank(Type target, Type type) {
        // Any interface match outranks none but sits below every class match: a class at depth
        // 4999 ranks 9998, still ahead of 10000.
        if (target.IsInterface)
            return target.IsGenericTypeDefinition
                ? (TypeModel.FindGeneric(type, target) != null ? 20000 : -1)
                : (target.IsAssignableFrom(type) ? 10000 : -1);
        var depth = 0;
        for (var t = type; t != null; t = t.BaseType, depth++) {
            // Doubling leaves odd slots free: a direct base scores 2, and its generic definition
            // scores 3.
            if (t == target) return 2 * depth; // exact match at this depth
            if (target.IsGenericTypeDefinition && t.IsGenericType && t.GetGenericTypeDefinition() == target)
                return 2 * depth + 1; // generic-definition match, just after an exact one at the same depth
        }
        return -1;
    }

    /// <summary>RQL's own value types - never adapted.</summary>
    private static readonly HashSet<Type> Internal = new() {
        typeof(RowValue), typeof(MapEntry), typeof(Missing), typeof(Unknown), typeof(RqlError),
    };
}
}
