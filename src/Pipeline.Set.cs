using System.Collections;

namespace Rql.Execution;

/// <summary>The set stage: plan every assignment on every item, then write them all or none.</summary>
internal sealed partial class Pipeline
{
    /// <summary>One place a value can be written: a member of an object or struct, a map entry or a list
    /// slot, with the slot its holder was read from, so a struct copy can be written back to it.</summary>
    private sealed class Slot
    {
        public object Holder = null!;
        /// <summary>Where <see cref="Holder"/> was read from; null for the item itself.</summary>
        public Slot? Parent;
        public MemberAccessor? Member;
        /// <summary>The map key, or the list index.</summary>
        public object? Key;
        public bool IsList;
        public Type ValueType = typeof(object);
        /// <summary>The holder is a boxed struct copy: a write lands in the copy, which must then go back to
        /// where it was read from.</summary>
        public bool HolderIsCopy;
        /// <summary>The target as written: hp, a.b, props["k"], list[2].</summary>
        public string Text = "";

        public object? Get(object holder) => Member is not null ? Member.Getter(holder)
            : IsList ? ((IList)holder)[(int)Key!]
            : ((IDictionary)holder).Contains(Key!) ? ((IDictionary)holder)[Key!] : Missing.Value;

        public void Set(object holder, object? value)
        {
            if (Member is not null) Member.SetValue(holder, value);
            else if (IsList) ((IList)holder)[(int)Key!] = value;
            // Missing only comes back on rollback: the entry did not exist before the change.
            else if (value is Missing) ((IDictionary)holder).Remove(Key!);
            else ((IDictionary)holder)[Key!] = value;
        }

        /// <summary>The value at this slot now, re-read through any struct copies above it.</summary>
        public object? ReadFresh() => Get(HolderIsCopy && Parent is not null ? Parent.ReadFresh()! : Holder);

        /// <summary>Writes the value, then each struct copy it went into back to its own holder. Struct copies
        /// are read afresh so that two writes into one struct both stay.</summary>
        public void Write(object? value)
        {
            if (HolderIsCopy && Parent is not null)
            {
                var holder = Parent.ReadFresh()!;
                Set(holder, value);
                Parent.Write(holder);
            }
            else
            {
                Set(Holder, value);
            }
        }
    }

    private sealed record PlannedWrite(Slot Slot, object? Old, object? New, MutationRecord Record);

    private QueryResult RunSet(SetStage set, List<Item> targets)
    {
        // Compiled before the first item, so a misspelt member fails the statement at once.
        var evals = new Dictionary<Expr, Eval>(ReferenceEqualityComparer.Instance);
        Eval EvalOf(Expr e) => evals.TryGetValue(e, out var ev) ? ev : evals[e] = _compiler.Compile(e);
        foreach (var a in set.Assignments)
        {
            if (a.Target is not PathExpr path)
            {
                throw new RqlException("invalid-value", "set writes to a member, a map entry or a list item", a.Target.Span,
                    "write the target as a path: set m = v, set a.b = v, set m[\"k\"] = v, set list[0] = v");
            }
            // The whole target, its holder and index expressions included; those compile again on first use.
            _compiler.Compile(path);
            EvalOf(a.Value);
        }

        var writes = new List<PlannedWrite>();
        int unchanged = 0;
        for (int i = 0; i < targets.Count; i++)
        {
            _x.Enter(targets[i], i);
            var item = targets[i].Value;
            foreach (var a in set.Assignments)
            {
                var path = (PathExpr)a.Target;
                var slot = ResolveSlot(path, item, EvalOf);
                var value = Present(EvalOf(a.Value)(_x), "the value for " + slot.Text, a.Value.Span);
                unchanged += PlanWrite(slot, value, item, a.Target.Span, writes);
            }
        }
        Commit(writes.Select(w => w.Record).ToList(), k =>
        {
            try
            {
                writes[k].Slot.Write(writes[k].New);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // All or nothing: what was already written goes back, last first, so a struct written
                // twice ends as it began.
                int lost = 0;
                for (int j = k - 1; j >= 0; j--)
                {
                    try { writes[j].Slot.Write(writes[j].Old); }
                    catch (Exception) { lost++; }
                }
                throw new RqlException("write-failed",
                    $"setting {writes[k].Slot.Text} on {Who(writes[k].Record.Item)} threw {ex.GetType().Name}: {ex.Message}; "
                    + (lost == 0 ? $"the {k} write(s) before it were undone, so nothing changed" : $"{lost} of the {k} write(s) before it could not be undone"),
                    set.Span, "leave this item out (where …) or give it a value its setter takes, then repeat the change");
            }
        });

        // A streamed map entry has no reference of its own: the object its map hangs off stands for it.
        var rows = writes.Select(w => new object?[] { w.Record.Item is MapEntry me ? RefCell(me.Origin?.Root) : RefCell(w.Record.Item), w.Slot.Text, w.Old, w.New }).ToList();
        var receipt = Receipt(new[] { "$ref", "member", "old", "new" }, rows, "assignments");
        receipt.Unchanged = unchanged;
        return receipt;
    }

    /// <summary>Checks one write and adds it to the plan; returns 1 when the value is already there (nothing
    /// to write), else 0.</summary>
    private int PlanWrite(Slot slot, object? value, object? item, TextSpan span, List<PlannedWrite> writes)
    {
        var old = Read(slot, span);
        // A literal without $type fills the object the slot holds (populate-existing). Converting it would fill
        // that object at once, before the checks are done and in a dry run too, so it becomes one write per key,
        // each checked, listed and undone like any other.
        if (value is ObjectValue literal && !literal.ContainsKey("$type") && old is not (null or ObjectValue or Missing)
            && slot.ValueType.IsInstanceOfType(old) && _x.Types.Info(old.GetType()) is { IsObject: true } or { IsStruct: true })
        {
            var info = _x.Types.Info(old.GetType());
            int same = 0;
            foreach (var (key, v) in literal)
            {
                var member = info.Find(key) ?? throw new RqlException("member-unknown", $"{info.ShortName} has no member '{key}'", span,
                    Suggest.MemberHint(key, info.Members.Select(m => m.Name).ToList(), Array.Empty<string>(), Suggest.NestedMembers(_x.Types, new[] { info })));
                same += PlanWrite(new Slot
                {
                    Holder = old, Parent = slot, Member = member, ValueType = member.Type, Text = slot.Text + "." + key,
                    HolderIsCopy = old.GetType().IsValueType && !info.WritesThrough,
                }, v, item, span, writes);
            }
            return same;
        }
        var coerced = CheckWrite(slot, value, old, span);
        if (_x.Kernel.Equal(old, coerced) == true) return 1;
        var owners = new List<object?>();
        for (var s = slot; s is not null; s = s.Parent) owners.Add(s.Holder);
        writes.Add(new PlannedWrite(slot, old, coerced, new MutationRecord(item, slot.Holder, slot.Text, old, coerced, null, owners)));
        return 0;
    }

    /// <summary>The slot's present value; a getter that throws stops the change, as that value could not be put back.</summary>
    private static object? Read(Slot slot, TextSpan span)
    {
        try
        {
            // The slot's own holder: for a streamed map entry that is the map, not the entry.
            return slot.Get(slot.Holder);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw new RqlException("getter-threw", $"reading {slot.Text} threw {ex.GetType().Name}: {ex.Message}; nothing was changed", span,
                "leave this member, or the items whose getter fails, out of the change");
        }
    }

    private string Who(object? item) => RefCell(item) ?? V.Describe(item);

    /// <summary>Finds where a target path writes on this item: every step but the last is read, the last
    /// names the member, entry or list slot.</summary>
    private Slot ResolveSlot(PathExpr path, object? item, Func<Expr, Eval> evalOf)
    {
        var segs = path.Segments;
        int start = 0;
        object? holder;
        if (path.On is not null)
        {
            holder = evalOf(path.On)(_x);
        }
        else
        {
            holder = item;
            // `$.m` is the same target as `m`.
            if (segs.Count > 0 && segs[0].Kind == SegmentKind.Meta && segs[0].Name == "") start = 1;
            if (item is not null && item.GetType().IsValueType && !_x.Types.Info(item.GetType()).WritesThrough)
            {
                throw new RqlException("invalid-value", $"the items are {V.Describe(item)} values, copies that a write would not reach", path.Span,
                    "set them through the object that holds them: … | set list[0].m = v, or set holder.m = v");
            }
        }
        if (start >= segs.Count)
        {
            throw new RqlException("invalid-value", "set needs a member to write, not the whole item", path.Span,
                "name the member: set m = v (or call a method that replaces the item)");
        }
        Slot? parent = null;
        string text = "";
        for (int i = start; ; i++)
        {
            if (holder is null or Missing or RqlError)
            {
                throw new RqlException("invalid-value", $"{(text.Length > 0 ? text : "the item")} is {V.Describe(holder)} on {Who(item)}, so nothing under it can be set", path.Span,
                    "filter those items out first: where " + (text.Length > 0 ? text : "$") + " != null");
            }
            var slot = SlotOf(holder, segs[i], evalOf, ref text);
            slot.Parent = parent;
            slot.Text = text;
            if (i == segs.Count - 1) return slot;
            holder = Read(slot, path.Span);
            parent = slot;
        }
    }

    /// <summary>One step of a target on its holder: a member, a map entry or a list slot.</summary>
    private Slot SlotOf(object holder, Segment seg, Func<Expr, Eval> evalOf, ref string text)
    {
        var info = _x.Types.Info(holder.GetType());
        var slot = new Slot { Holder = holder, HolderIsCopy = holder.GetType().IsValueType && !info.WritesThrough };
        if (holder is MapEntry me)
        {
            // A streamed entry writes back into the map it came from; its key is what identifies it.
            if (seg.Kind == SegmentKind.Member && string.Equals(seg.Name, "value", StringComparison.OrdinalIgnoreCase) && me.Origin?.Holder is IDictionary)
            {
                slot.Holder = me.Origin.Holder;
                slot.HolderIsCopy = false;
                MapSlot(slot, me.Key, ref text);
                return slot;
            }
            throw new RqlException("invalid-value", "of a map entry only value can be set, and only on entries streamed from a map", seg.Span,
                "set value = v on the entries of a map source, or set m[\"key\"] = v on the object holding the map");
        }
        if (holder is RowValue)
        {
            throw new RqlException("invalid-value", "rows made by select or group-by are results, not the objects behind them", seg.Span,
                "set before select: … | where … | set m = v");
        }
        switch (seg.Kind)
        {
            case SegmentKind.Member when holder is IDictionary:
                MapSlot(slot, seg.Name, ref text);
                return slot;
            case SegmentKind.Member:
                var member = info.Find(seg.Name);
                if (member is null)
                {
                    throw new RqlException("member-unknown", $"{info.ShortName} has no member '{seg.Name}'", seg.Span,
                        Suggest.MemberHint(seg.Name, info.Members.Select(m => m.Name).ToList(), _x.Engine.TypesDeclaring(seg.Name), Suggest.NestedMembers(_x.Types, new[] { info })));
                }
                slot.Member = member;
                slot.ValueType = member.Type;
                // As typed, so the receipt and MutationRecord.Member read like the query.
                text = text.Length == 0 ? seg.Name : text + "." + seg.Name;
                return slot;
            case SegmentKind.Index when holder is IDictionary:
                MapSlot(slot, Present(evalOf(seg.Index!)(_x), "the key", seg.Span), ref text);
                return slot;
            case SegmentKind.Index when holder is IList list:
                var at = Present(evalOf(seg.Index!)(_x), "the index", seg.Span);
                if (!Coerce.TryTo(_x.Kernel, at, typeof(int), out var index, out _) || (int)index! < 0 || (int)index >= list.Count)
                {
                    throw new RqlException("invalid-value", $"{text}[{Compiler.ToText(at)}] is not an item of a list of {list.Count}", seg.Span,
                        $"index from 0 to {list.Count - 1}");
                }
                slot.IsList = true;
                slot.Key = index;
                slot.ValueType = holder.GetType().IsArray ? holder.GetType().GetElementType()!
                    : TypeModel.FindGeneric(holder.GetType(), typeof(IList<>))?.GetGenericArguments()[0] ?? typeof(object);
                text += "[" + Compiler.ToText(index) + "]";
                return slot;
            default:
                throw new RqlException("invalid-value", $"{(seg.Kind == SegmentKind.Index ? "[…] on " + info.ShortName : "$" + seg.Name)} cannot be set", seg.Span,
                    "set a member (m), a map entry (m[\"k\"]) or a list item (list[0])");
        }
    }

    /// <summary>An entry of a map: the key converted to the map's key type, the value type from the map.</summary>
    private void MapSlot(Slot slot, object? key, ref string text)
    {
        if (key is null)
        {
            throw new RqlException("invalid-value", $"{text}[null] names no entry: a map key cannot be null", null, "give the key: m[\"k\"]");
        }
        var args = TypeModel.FindGeneric(slot.Holder.GetType(), typeof(IDictionary<,>))?.GetGenericArguments();
        if (args is not null)
        {
            if (!Coerce.TryTo(_x.Kernel, key, args[0], out var typed, out var error))
            {
                throw new RqlException("type-mismatch", $"{Compiler.What(key)} is no key of this map: {error}", null,
                    $"its keys are {TypeModel.FriendlyName(args[0])}");
            }
            key = typed;
            slot.ValueType = args[1];
        }
        if (slot.Holder is IVirtualMap vm && key is string k && vm.EntryType(k) is { } entryType) slot.ValueType = entryType;
        slot.Key = key;
        // Written as a path writes a key, so the receipt reads like $path.
        text = new PathNode(null, text).Key(key).ToString();
    }

    /// <summary>Refuses a slot that may not be written: a read-only member, one the host's rule keeps, or an
    /// entry of a read-only map or list.</summary>
    private void CheckWritable(Slot slot, TextSpan span)
    {
        var ownerType = slot.Holder.GetType();
        string owner = _x.Types.Info(ownerType).ShortName;
        if (slot.Member is { } m)
        {
            if (!m.CanWrite)
            {
                throw new RqlException("permission-denied", $"{owner}.{m.Name} is read-only; nothing was changed", span,
                    $"read-only members cannot be set ({_x.Engine.SchemaTool} marks them ro); look for a method that changes it");
            }
            if (_x.Kernel.WritePolicy?.Invoke(ownerType, m) == false)
            {
                throw new RqlException("permission-denied", $"this host does not allow setting {owner}.{m.Name}; nothing was changed", span,
                    "leave this member out of the change");
            }
        }
        else if (slot.Holder is IVirtualMap { IsReadOnly: true } || slot.Holder is IDictionary { IsReadOnly: true } || slot.Holder is IList { IsReadOnly: true })
        {
            throw new RqlException("permission-denied", $"{slot.Text} is read-only: its {(slot.IsList ? "list" : "map")} cannot be written; nothing was changed", span,
                "leave it out of the change");
        }
    }

    /// <summary>Whether the slot may be written with this value: writability (of the slot and of the slots its
    /// struct copies go back to), the value's type and the member's or map's own check. Returns the value
    /// converted to the slot's type.</summary>
    private object? CheckWrite(Slot slot, object? value, object? old, TextSpan span)
    {
        // A struct copy goes back through the slot it was read from, so that slot is written too.
        for (var s = slot; s is not null; s = s.HolderIsCopy ? s.Parent : null) CheckWritable(s, span);
        // The present value goes along as the outer object, which a host factory may build the new one from.
        var outer = old is Missing ? null : old;
        if (!Coerce.TryTo(_x.Kernel, value, slot.ValueType, out var result, out var why, outer))
        {
            // A literal that would fill a member the host keeps is refused as a permission, as populating an
            // existing object and call arguments are; only the probe tells that apart from a type fault.
            try { if (value is ObjectValue) Coerce.CanConvert(_x.Kernel, value, slot.ValueType, out _, out _, outer); }
            catch (RqlException ex) when (ex.Code == "permission-denied")
            {
                throw new RqlException("permission-denied", $"cannot set {slot.Text}: {ex.Message}; nothing was changed", span,
                    "leave the members that may not be written out of the literal");
            }
            throw new RqlException("type-mismatch", $"cannot set {slot.Text} to {Compiler.What(value)}: {why}", span,
                $"{slot.Text} takes {TypeModel.FriendlyName(slot.ValueType)}");
        }
        var rejection = slot.Member?.Validate?.Invoke(slot.Holder, result)
            ?? (slot.Holder is IVirtualMap vm && slot.Key is string key ? vm.ValidateEntry(key, result) : null);
        if (rejection is not null)
        {
            throw new RqlException("invalid-value", $"{Compiler.What(result)} for {slot.Text} was refused: {rejection}; nothing was changed", span,
                "give a value the host accepts");
        }
        return result;
    }
}
