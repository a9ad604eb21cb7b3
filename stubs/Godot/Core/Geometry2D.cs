// Stand-in for the Godot engine: Geometry2D.TriangulatePolygon, by ear clipping.
namespace Godot;

public static class Geometry2D
{
    /// <summary>
    /// Triangles (index triples into <paramref name="polygon"/>) covering a simple polygon, each wound like the
    /// polygon itself; empty when the polygon can't be triangulated.
    /// </summary>
    public static int[] TriangulatePolygon(Vector2[] polygon)
    {
        int n = polygon.Length;
        if (n < 3) return [];
        float area = 0;
        for (int i = 0; i < n; i++) { var a = polygon[i]; var b = polygon[(i + 1) % n]; area += a.X * b.Y - b.X * a.Y; }
        if (area == 0) return [];
        float sign = area > 0 ? 1 : -1;
        var left = Enumerable.Range(0, n).ToList();
        var result = new List<int>((n - 2) * 3);
        while (left.Count > 3)
        {
            bool clipped = false;
            for (int k = 0; k < left.Count; k++)
            {
                int ip = left[(k + left.Count - 1) % left.Count], ic = left[k], iq = left[(k + 1) % left.Count];
                Vector2 p = polygon[ip], c = polygon[ic], q = polygon[iq];
                if (Cross(p, c, q) * sign <= 0) continue;   // reflex or flat corner: not an ear
                bool blocked = false;
                foreach (var j in left)
                    if (j != ip && j != ic && j != iq && Inside(polygon[j], p, c, q, sign)) { blocked = true; break; }
                if (blocked) continue;
                result.Add(ip); result.Add(ic); result.Add(iq);
                left.RemoveAt(k);
                clipped = true;
                break;
            }
            if (!clipped) return [];
        }
        result.Add(left[0]); result.Add(left[1]); result.Add(left[2]);
        return result.ToArray();
    }

    static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    static bool Inside(Vector2 pt, Vector2 a, Vector2 b, Vector2 c, float sign) =>
        Cross(a, b, pt) * sign >= 0 && Cross(b, c, pt) * sign >= 0 && Cross(c, a, pt) * sign >= 0;
}
