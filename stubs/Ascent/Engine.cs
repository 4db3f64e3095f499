// Stand-in for the game's API (Ascent.Engine): map-space helpers and number formatting; plain code written from the mod's calls.
using System.Globalization;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Engine
{
    public static class MapUtility
    {
        /// <summary>The border cell of the active map nearest to <paramref name="from"/>; Vector3I.Zero when there is no active map.</summary>
        public static Vector3I GetClosestReachableBorderMapPosition(Vector3I from)
        {
            Map map = World.Active?.ActiveMap;
            if (map == null) return Vector3I.Zero;
            Vector3I c = map.PositionClampToBounds(from);
            int toLeft = c.X, toRight = map.Width - 1 - c.X, toNear = c.Z, toFar = map.Depth - 1 - c.Z;
            int min = Math.Min(Math.Min(toLeft, toRight), Math.Min(toNear, toFar));
            if (min == toLeft) return new Vector3I(0, 0, c.Z);
            if (min == toRight) return new Vector3I(map.Width - 1, 0, c.Z);
            if (min == toNear) return new Vector3I(c.X, 0, 0);
            return new Vector3I(c.X, 0, map.Depth - 1);
        }
    }

    public static class MathUtility
    {
        /// <summary>True when b is one of the eight cells around a (Y is ignored; the same cell is not adjacent).</summary>
        public static bool IsAdjacent8Way(Vector3I a, Vector3I b)
        {
            int dx = Math.Abs(a.X - b.X), dz = Math.Abs(a.Z - b.Z);
            return dx <= 1 && dz <= 1 && (dx != 0 || dz != 0);
        }
    }

    public static class AscentExtensions
    {
        /// <summary>World position to map cell: X and Z rounded (halves away from zero), Y 0.</summary>
        public static Vector3I ToMapSpace(this Vector3 v)
            => new((int)MathF.Round(v.X, MidpointRounding.AwayFromZero), 0, (int)MathF.Round(v.Z, MidpointRounding.AwayFromZero));

        /// <summary>Map cell to world position (1 cell = 1 unit, Y 0).</summary>
        public static Vector3 ToWorldSpace(this Vector3I c) => new(c.X, 0f, c.Z);

        /// <summary>A multiplier as a modifier: 1.4 reads "+40%", 0.9 reads "-10%".</summary>
        public static string FormatAsModifier(this float multiplier)
        {
            double pct = Math.Round((multiplier - 1.0) * 100.0);
            if (pct == 0) pct = 0; // no "-0"
            return (pct >= 0 ? "+" : "") + pct.ToString("0", CultureInfo.InvariantCulture) + "%";
        }
    }
}
