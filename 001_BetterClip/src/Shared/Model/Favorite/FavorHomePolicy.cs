/*
 * Finds the home favorites item and prefers one that has children; among equals it takes the first
 * in input order, because the sort is stable. If no item passes isFavorites, a home titled
 * DefaultHomeTitle is created, saved and returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterClip.Shared.Model.Favorite;

public static class FavorHomePolicy
{
    public const string DefaultHomeTitle = "首页";

    public static TItem GetOrCreate<TItem>(
        IEnumerable<TItem> items,
        Func<TItem, bool> isFavorites,
        Func<TItem, bool> hasChildren,
        Func<string, TItem> createHome,
        Action<TItem> save)
        where TItem : class
    {
        var home = items
            .Where(isFavorites)
            .OrderByDescending(hasChildren)
            .FirstOrDefault();
        if (home != null)
            return home;
        home = createHome(DefaultHomeTitle);
        save(home);
        return home;
    }
}
