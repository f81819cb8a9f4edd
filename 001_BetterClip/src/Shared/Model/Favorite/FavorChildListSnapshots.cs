using System.Collections.Generic;
using System.Linq;

namespace BetterClip.Shared.Model.Favorite;

/// <summary>
/// Captures the identity and complete contents of live parent lists before a tentative
/// multi-parent graph mutation. Reference identity deliberately leaves a different list
/// with equal contents outside the snapshot.
/// </summary>
internal sealed class FavorChildListSnapshots
{
    private readonly List<(IList<string> Children, List<string> Before)> _snapshots = new();

    public void Capture(IList<string> children)
    {
        if (_snapshots.Any(snapshot => ReferenceEquals(snapshot.Children, children)))
            return;
        _snapshots.Add((children, children.ToList()));
    }

    /// <summary>
    /// Restores by clearing and refilling each list in place, so holders of the list references see
    /// the rollback.
    /// </summary>
    public void Restore()
    {
        foreach (var (children, before) in _snapshots)
        {
            children.Clear();
            foreach (var id in before)
                children.Add(id);
        }
    }
}
