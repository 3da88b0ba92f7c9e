using System.Collections.Generic;

namespace MiraVia.Abilities.MagicPen
{
    /// <summary>The game's composite bodies that currently carry ink (anchored strokes), keyed by reference.</summary>
    internal static class InkComposites
    {
        private static readonly HashSet<CompositeBody> composites = new HashSet<CompositeBody>();

        public static void Add(CompositeBody c)
        {
            // A second Add of the same composite changes nothing.
            if (c is null || c.IsDestroyed)
            {
                return;
            }
            composites.Add(c);
        }

        public static void Remove(CompositeBody c)
        {
            if (c is null)
            {
                return;
            }
            composites.Remove(c);
        }

        public static void Clear()
        {
            composites.Clear();
        }
    }
}
