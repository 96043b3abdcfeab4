/*
 * Records the poses of one formation, chosen by _count, before and after an edit, and undoes or
 * redoes by writing the matching snapshot back. Snapshots are deep-copied on construction and on
 * every apply, so later edits to the caller's dictionaries or the formation leave the stored state
 * unchanged. A null pose means no pose, and applying it removes that performer's entry.
 */
using Choreo.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Choreo.App.Avalonia.Undo;

public sealed class PoseChangeAction : IUndoableAction
{
    private readonly Routine _routine;
    private readonly int _count;
    private readonly IReadOnlyDictionary<Guid, Pose?> _before;
    private readonly IReadOnlyDictionary<Guid, Pose?> _after;
    private readonly string _name;

    public PoseChangeAction(Routine routine, int count, IReadOnlyDictionary<Guid, Pose?> before, IReadOnlyDictionary<Guid, Pose?> after, string name = "Move")
    {
        _routine = routine;
        _count = count;
        // Deep copy the dictionaries to avoid aliasing issues later.
        _before = CloneSnapshot(before);
        _after = CloneSnapshot(after);
        _name = name;
    }

    public string Name => _name;

    public void Undo() => ApplySnapshot(_before);

    public void Redo() => ApplySnapshot(_after);

    private void ApplySnapshot(IReadOnlyDictionary<Guid, Pose?> snap)
    {
        // The formation is looked up on each apply, not held, and performers missing from the
        // snapshot keep whatever pose they currently have.
        var f = _routine.GetOrCreateFormation(_count);
        // Simple replace approach for deterministic behavior.
        foreach (var (pid, p) in snap)
        {
            if (p is null)
                f.PosesByPerformerId.Remove(pid);
            else
                f.PosesByPerformerId[pid] = ClonePose(p);
        }
    }

    public static bool AreEqual(IReadOnlyDictionary<Guid, Pose?> a, IReadOnlyDictionary<Guid, Pose?> b)
    {
        if (ReferenceEquals(a, b)) return true;
        // Equal counts plus every key of a being found in b means both hold the same key set; a
        // null in one and a pose in the other is unequal.
        if (a.Count != b.Count) return false;
        foreach (var (k, va) in a)
        {
            if (!b.TryGetValue(k, out var vb)) return false;
            if (va is null && vb is null) continue;
            if (va is null || vb is null) return false;
            // Compare by value
            if (va.X != vb.X || va.Y != vb.Y) return false;
        }
        return true;
    }

    private static IReadOnlyDictionary<Guid, Pose?> CloneSnapshot(IReadOnlyDictionary<Guid, Pose?> src)
        => src.ToDictionary(k => k.Key, v => v.Value is null ? null : ClonePose(v.Value));

    private static Pose ClonePose(Pose p)
    {
        // Prefer constructing a copy of the runtime type
        var t = p.GetType();

        // Try (X, Y) constructor first (positional-style ctor)
        var ctor2 = t.GetConstructor(new[] { typeof(double), typeof(double) });
        if (ctor2 != null)
        {
            return (Pose)ctor2.Invoke(new object[] { p.X, p.Y });
        }

        // Try parameterless constructor and set properties if present
        var ctor0 = t.GetConstructor(Type.EmptyTypes);
        // Only public X and Y are copied, and only if writable; with neither constructor the
        // original instance is returned and shared.
        if (ctor0 != null)
        {
            var obj = ctor0.Invoke(null);
            var px = t.GetProperty("X", BindingFlags.Public | BindingFlags.Instance);
            var py = t.GetProperty("Y", BindingFlags.Public | BindingFlags.Instance);
            if (px != null && px.CanWrite) px.SetValue(obj, p.X);
            if (py != null && py.CanWrite) py.SetValue(obj, p.Y);
            return (Pose)obj;
        }

        // As a last resort, just return the same instance (immutable or shared case)
        return p;
    }
}
