using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NewLabyrinth
{
    /// <summary>
    /// Procedural geometry. Walls are built as unit quads ([0,1] in u, [0,1] in v,
    /// constant normal), so each wall face shows one whole texture repeat.
    /// Meshes use 32-bit indices because large levels can exceed 65k vertices.
    /// </summary>
    public static class MeshFactory
    {
        private class MeshData
        {
            public readonly List<Vector3> verts = new List<Vector3>();
            public readonly List<Vector3> normals = new List<Vector3>();
            public readonly List<Vector2> uvs = new List<Vector2>();
            public readonly List<int> tris = new List<int>();

            public Mesh ToMesh(string name)
            {
                Mesh m = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
                m.SetVertices(verts);
                m.SetNormals(normals);
                m.SetUVs(0, uvs);
                m.SetTriangles(tris, 0);
                // Derive tangents from the UV layout so normal-mapped materials get a proper basis.
                m.RecalculateTangents();
                m.RecalculateBounds();
                return m;
            }
        }

        // Three meshes, face by face: whitened faces (isWhite) go under "WhiteWalls", a hashed
        // share of the rest (rareChance) under "RareWalls", everything else under "Walls".
        // Rare and white meshes are null when no face lands in them.
        public static (Mesh common, Mesh rare, Mesh white) BuildWalls(Maze maze, float cell, float height, int salt, double rareChance, ICollection<Vector3Int> skip = null, System.Func<Vector2Int, int, bool> isWhite = null)
        {
            MeshData common = new MeshData();
            MeshData rare = new MeshData();
            MeshData white = new MeshData();
            // rareChance maps linearly onto the full uint range, so 0.1 gives a threshold near
            // 429,496,729 and about one face in ten goes rare. The hash depends only on key, side
            // and salt, so the same level and salt always pick the same faces.
            uint threshold = (uint)(rareChance * 4294967295.0);

            // White takes priority over rare, so a whitened face is never counted in the rare
            // share.
            MeshData Pick(Vector3Int key, int side)
            {
                if (isWhite != null)
                {
                    var (c, f) = FaceCell(key, side);
                    if (isWhite(c, f)) return white;
                }
                return Hash(key, side, salt) < threshold ? rare : common;
            }

            // Two identical quads, one per side, so either face can carry its own texture.
            void Wall(Vector3Int key, Vector3 a, Vector3 b)
            {
                // A skipped key drops both sides of that wall, which lets moving walls be built
                // separately by BuildWallSegments without doubling up.
                if (skip != null && skip.Contains(key)) return;
                Vector3 along = (b - a).normalized;
                Vector3 normal = Vector3.Cross(Vector3.up, along);
                Face(Pick(key, 0), a, b, normal, height);
                Face(Pick(key, 1), a, b, -normal, height);
            }

            for (int x = 0; x < maze.Width; x++)
            {
                for (int y = 0; y < maze.Height; y++)
                {
                    Vector2Int c = new Vector2Int(x, y);
                    float x0 = x * cell, x1 = (x + 1) * cell, z0 = y * cell, z1 = (y + 1) * cell;

                    // Key z: 0 = edge shared with cell y+1, 1 = edge shared with cell x+1.
                    if (!maze.IsOpen(c, 0)) Wall(new Vector3Int(x, y, 0), new Vector3(x0, 0f, z1), new Vector3(x1, 0f, z1));
                    if (!maze.IsOpen(c, 1)) Wall(new Vector3Int(x, y, 1), new Vector3(x1, 0f, z0), new Vector3(x1, 0f, z1));
                    // Outer boundary walls are keyed from the outside cell (-1) so keys don't clash.
                    if (y == 0) Wall(new Vector3Int(x, -1, 0), new Vector3(x0, 0f, z0), new Vector3(x1, 0f, z0));
                    if (x == 0) Wall(new Vector3Int(-1, y, 1), new Vector3(x0, 0f, z0), new Vector3(x0, 0f, z1));
                }
            }
            return (common.ToMesh("Walls"), rare.verts.Count > 0 ? rare.ToMesh("RareWalls") : null, white.verts.Count > 0 ? white.ToMesh("WhiteWalls") : null);
        }

        /// <summary>A wall face's owning cell and which of its four sides (0=S 1=E 2=N 3=W) the face is on.</summary>
        public static (Vector2Int cell, int face) FaceCell(Vector3Int key, int side)
        {
            // A z=0 key is the edge between (x,y) and (x,y+1): side 0 is the south face of cell
            // (x,y) and side 1 is the north face of cell (x,y+1). A z=1 key is the edge between
            // (x,y) and (x+1,y): side 0 is the west face of (x+1,y) and side 1 is the east face of
            // (x,y). Boundary keys with -1 therefore map one side to a cell outside the grid.
            if (key.z == 0) return side == 0 ? (new Vector2Int(key.x, key.y), 0) : (new Vector2Int(key.x, key.y + 1), 2);
            return side == 0 ? (new Vector2Int(key.x + 1, key.y), 3) : (new Vector2Int(key.x, key.y), 1);
        }

        // Separate double-sided mesh for the walls that move.
        public static Mesh BuildWallSegments(IEnumerable<Vector3Int> walls, float cell, float height)
        {
            MeshData m = new MeshData();
            foreach (Vector3Int key in walls)
            {
                Vector3 a, b;
                // These edge positions must match the ones BuildWalls uses for the same key, or a
                // moving wall would sit apart from the gap left by skip.
                if (key.z == 0) { a = new Vector3(key.x * cell, 0f, (key.y + 1) * cell); b = new Vector3((key.x + 1) * cell, 0f, (key.y + 1) * cell); }
                else { a = new Vector3((key.x + 1) * cell, 0f, key.y * cell); b = new Vector3((key.x + 1) * cell, 0f, (key.y + 1) * cell); }
                Vector3 normal = Vector3.Cross(Vector3.up, (b - a).normalized);
                Face(m, a, b, normal, height);
                Face(m, a, b, -normal, height);
            }
            return m.ToMesh("Moving Walls");
        }

        /// <summary>
        /// The side is folded into the z term as z*2+side, so the four faces of one edge pair (z
        /// 0/1, side 0/1) hash as distinct inputs. Casting negative x or y to uint wraps, which
        /// still gives a stable value for the -1 boundary keys.
        /// </summary>
        private static uint Hash(Vector3Int k, int side, int salt)
        {
            uint h = (uint)salt * 0x9E3779B1u;
            h ^= (uint)k.x * 0x85EBCA77u;
            h = (h << 13) | (h >> 19);
            h ^= (uint)k.y * 0xC2B2AE3Du;
            h = (h << 17) | (h >> 15);
            h ^= (uint)(k.z * 2 + side) * 0x27d4eb2f;
            h ^= h >> 15;
            h *= 0x85EBCA77u;
            h ^= h >> 13;
            h *= 0xC2B2AE3Du;
            h ^= h >> 16;
            return h;
        }

        private static void Face(MeshData m, Vector3 a, Vector3 b, Vector3 normal, float height)
        {
            // along points to the right as seen from the side the normal faces. Swapping a and b
            // so that bl is on the left keeps u running left to right on both faces of a wall, so
            // textures never appear mirrored.
            Vector3 along = Vector3.Cross(Vector3.up, -normal);
            Vector3 bl = a, br = b;
            if (Vector3.Dot(b - a, along) < 0f) { bl = b; br = a; }

            int i = m.verts.Count;
            Vector3 up = Vector3.up * height;
            m.verts.Add(bl);
            m.verts.Add(bl + up);
            m.verts.Add(br + up);
            m.verts.Add(br);
            for (int v = 0; v < 4; v++) m.normals.Add(normal);
            m.uvs.Add(new Vector2(0f, 0f));
            m.uvs.Add(new Vector2(0f, 1f));
            m.uvs.Add(new Vector2(1f, 1f));
            m.uvs.Add(new Vector2(1f, 0f));
            // The order bl, top-left, top-right is clockwise seen from the normal side, which
            // Unity treats as the front face. The opposite quad of the same wall gets the mirrored
            // order because its corners were swapped.
            m.tris.Add(i); m.tris.Add(i + 1); m.tris.Add(i + 2);
            m.tris.Add(i); m.tris.Add(i + 2); m.tris.Add(i + 3);
        }

        // Large horizontal plane on xz (floor or ceiling).
        public static Mesh BuildPlane(float sizeX, float sizeZ, float y, float uvScaleX, float uvScaleZ, bool faceUp)
        {
            MeshData m = new MeshData();
            m.verts.Add(new Vector3(0f, y, 0f));
            m.verts.Add(new Vector3(0f, y, sizeZ));
            m.verts.Add(new Vector3(sizeX, y, sizeZ));
            m.verts.Add(new Vector3(sizeX, y, 0f));
            Vector3 n = faceUp ? Vector3.up : Vector3.down;
            for (int v = 0; v < 4; v++) m.normals.Add(n);
            m.uvs.Add(new Vector2(0f, 0f));
            m.uvs.Add(new Vector2(0f, uvScaleZ));
            m.uvs.Add(new Vector2(uvScaleX, uvScaleZ));
            m.uvs.Add(new Vector2(uvScaleX, 0f));
            if (faceUp)
                m.tris.AddRange(new int[] { 0, 1, 2, 0, 2, 3 });
            else
                m.tris.AddRange(new int[] { 0, 2, 1, 0, 3, 2 });
            return m.ToMesh(faceUp ? "Floor" : "Ceiling");
        }

        // Floor/ceiling plane on y with holes in grid cells: a cell in `fullHoles` is left out
        // whole; a cell in `holes` keeps its surface around a centred square opening of
        // half-size holeHalf. Solid cells between holes merge into one rect per row.
        public static Mesh BuildPlaneWithHoles(int size, float cell, float y, float tiling, bool faceUp, ICollection<Vector2Int> holes, float holeHalf, ICollection<Vector2Int> fullHoles = null)
        {
            bool any = (holes != null && holes.Count > 0) || (fullHoles != null && fullHoles.Count > 0);
            if (!any)
                return BuildPlane(size * cell, size * cell, y, size * tiling, size * tiling, faceUp);
            MeshData m = new MeshData();
            Vector3 n = faceUp ? Vector3.up : Vector3.down;
            void Rect(float x0, float z0, float x1, float z1)
            {
                // Zero-width strips occur when a hole starts a row or two holes touch. Skipping
                // them avoids degenerate triangles and wasted vertices.
                if (x1 - x0 < 1e-4f || z1 - z0 < 1e-4f) return;
                int i = m.verts.Count;
                m.verts.Add(new Vector3(x0, y, z0));
                m.verts.Add(new Vector3(x0, y, z1));
                m.verts.Add(new Vector3(x1, y, z1));
                m.verts.Add(new Vector3(x1, y, z0));
                for (int v = 0; v < 4; v++) m.normals.Add(n);
                // UVs come from world position, so neighbouring rects and the strips around a hole
                // tile without seams.
                float k = tiling / cell;
                m.uvs.Add(new Vector2(x0 * k, z0 * k));
                m.uvs.Add(new Vector2(x0 * k, z1 * k));
                m.uvs.Add(new Vector2(x1 * k, z1 * k));
                m.uvs.Add(new Vector2(x1 * k, z0 * k));
                if (faceUp) m.tris.AddRange(new int[] { i, i + 1, i + 2, i, i + 2, i + 3 });
                else m.tris.AddRange(new int[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            // The outer index becomes the world z band and the inner index the world x position,
            // so hole sets are keyed as (world x cell, world z cell).
            for (int x = 0; x < size; x++)
            {
                float x0 = x * cell, x1 = (x + 1) * cell;
                int from = 0;
                // z runs one past the last cell so the final solid run of each band is flushed at
                // z == size.
                for (int z = 0; z <= size; z++)
                {
                    bool isFull = z < size && fullHoles != null && fullHoles.Contains(new Vector2Int(z, x));
                    bool isNarrow = z < size && !isFull && holes != null && holes.Contains(new Vector2Int(z, x));
                    // Solid cells are only accumulated; a rect from `from` up to this cell is
                    // emitted when a hole or the row end is reached.
                    if (z < size && !isNarrow && !isFull) continue;
                    Rect(from * cell, x0, z * cell, x1);
                    if (isNarrow)
                    {
                        // Narrow hole: surface around a centred square opening.
                        float c = (z + 0.5f) * cell, bandCentre = (x + 0.5f) * cell, e0 = z * cell, e1 = (z + 1) * cell;
                        Rect(e0, x0, c - holeHalf, x1);
                        Rect(c + holeHalf, x0, e1, x1);
                        Rect(c - holeHalf, x0, c + holeHalf, bandCentre - holeHalf);
                        Rect(c - holeHalf, bandCentre + holeHalf, c + holeHalf, x1);
                    }
                    // A full hole emits nothing for its own cell, so resetting `from` past it
                    // leaves the whole cell open.
                    from = z + 1;
                }
            }
            return m.ToMesh(faceUp ? "Floor" : "Ceiling");
        }

        // Open-topped square tube of four inward-facing wall quads.
        public static Mesh Tube(float halfWidth, float height)
        {
            MeshData m = new MeshData();
            Vector3[] c = { new Vector3(-halfWidth, 0f, -halfWidth), new Vector3(halfWidth, 0f, -halfWidth), new Vector3(halfWidth, 0f, halfWidth), new Vector3(-halfWidth, 0f, halfWidth) };
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = c[i], b = c[(i + 1) % 4];
                Vector3 normal = Vector3.Cross(Vector3.up, b - a).normalized;
                // Passing the negated outward normal makes each quad face the tube's axis, so the
                // tube is visible only from inside.
                Face(m, a, b, -normal, height);
            }
            return m.ToMesh("Tube");
        }

        // Vertical quad in the xy plane; pivotY 0.5 centres it, pivotY 0 puts the pivot on its bottom edge.
        public static Mesh Quad(float width, float height, float pivotY)
        {
            MeshData m = new MeshData();
            float hw = width * 0.5f;
            // Example: height 2 with pivotY 0.5 spans y -1..1, and with pivotY 0 it spans 0..2.
            float y0 = -height * pivotY, y1 = height * (1f - pivotY);
            m.verts.Add(new Vector3(-hw, y0, 0f));
            m.verts.Add(new Vector3(-hw, y1, 0f));
            m.verts.Add(new Vector3(hw, y1, 0f));
            m.verts.Add(new Vector3(hw, y0, 0f));
            // Vector3.back faces a default camera looking along +z. The quad is single-sided.
            for (int v = 0; v < 4; v++) m.normals.Add(Vector3.back);
            m.uvs.Add(new Vector2(0f, 0f));
            m.uvs.Add(new Vector2(0f, 1f));
            m.uvs.Add(new Vector2(1f, 1f));
            m.uvs.Add(new Vector2(1f, 0f));
            m.tris.AddRange(new int[] { 0, 1, 2, 0, 2, 3 });
            return m.ToMesh("Quad");
        }

        // Faceted icosahedron for rocks: flat per-face normals, faces wound outward.
        public static Mesh Icosahedron(float radius)
        {
            // t is the golden ratio. Every listed vertex is normalized before scaling, so all
            // corners lie exactly on the given radius.
            float t = (1f + Mathf.Sqrt(5f)) / 2f;
            Vector3[] v = { new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
                new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
                new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1) };
            int[] idx = { 0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8, 3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1 };
            MeshData m = new MeshData();
            for (int i = 0; i < idx.Length; i += 3)
            {
                Vector3 a = v[idx[i]].normalized * radius, b = v[idx[i + 1]].normalized * radius, c = v[idx[i + 2]].normalized * radius;
                Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                // a+b+c points from the centre toward the face, so a negative dot means the
                // triangle was wound inward. Swapping two corners and negating the normal turns it
                // outward.
                if (Vector3.Dot(n, a + b + c) < 0f) { var tmp = b; b = c; c = tmp; n = -n; }
                int k = m.verts.Count;
                m.verts.Add(a); m.verts.Add(b); m.verts.Add(c);
                for (int j = 0; j < 3; j++) m.normals.Add(n);
                // Every face gets the same three UVs, so a texture would appear as one identical
                // triangle per face. RockMaterial sets no texture.
                m.uvs.Add(Vector2.zero); m.uvs.Add(Vector2.right); m.uvs.Add(Vector2.up);
                m.tris.Add(k); m.tris.Add(k + 1); m.tris.Add(k + 2);
            }
            return m.ToMesh("Rock");
        }

        public static GameObject Renderable(string name, Transform parent, Mesh mesh, Material material, bool shadow = true)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            // Two-sided shadow casting lets single-sided geometry such as the tube, floor and
            // ceiling still cast shadows when lit from their back side.
            mr.shadowCastingMode = shadow ? ShadowCastingMode.TwoSided : ShadowCastingMode.Off;
            return go;
        }
    }

    public static class TextureLibrary
    {
        /// <summary>Key prefixes for textures loaded from an image file path and from Resources.</summary>
        private const string FilePrefix = "file:";
        private const string ResPrefix = "res:";

        // Built-in textures shipped as sprites: key -> label.
        public static readonly (string key, string label)[] Builtins =
        {
            ("res:wall",          "Brick"),
            ("res:floor",         "Wood"),
            ("res:ceiling",       "Ceiling Tiles"),
            ("res:pattern1",      "Fractal 1"),
            ("res:pattern2",      "Fractal 2"),
            ("res:pattern3",      "Fractal 3"),
            ("res:pattern4",      "Fractal 4"),
            ("res:openglwall",    "OpenGL Room"),
        };

        public static string FileKey(string path) => FilePrefix + path;
        public static bool IsFile(string key) => key != null && key.StartsWith(FilePrefix);

        public static string Label(string key)
        {
            foreach ((string k, string l) in Builtins)
                if (k == key) return l;
            // Unknown keys that are not file keys label as "?". File keys show only the file name,
            // not the full path.
            return IsFile(key) ? System.IO.Path.GetFileName(key.Substring(FilePrefix.Length)) : "?";
        }

        public static Texture2D Sprite(string name) =>
            Resources.Load<Texture2D>("Sprites/" + name);

        /// <summary>Resolve a texture key, falling back to fallbackKey when it doesn't load.</summary>
        public static Texture2D Surface(string key, string fallbackKey)
        {
            Texture2D tex = Load(key);
            // The fallback is tried only when it differs from the key, so a failing key equal to
            // its fallback is loaded once and returns null.
            if (tex == null && key != fallbackKey) tex = Load(fallbackKey);
            return tex;
        }

        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        private static Texture2D Load(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // A cached entry whose texture has since been destroyed compares equal to null in
            // Unity, so it is loaded again and replaced.
            if (cache.TryGetValue(key, out Texture2D t) && t != null) return t;
            Texture2D tex = null;
            if (key.StartsWith(ResPrefix)) tex = Sprite(key.Substring(ResPrefix.Length));
            else if (IsFile(key))
            {
                string path = key.Substring(FilePrefix.Length);
                try
                {
                    if (System.IO.File.Exists(path))
                    {
                        // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                        // image. Mipmaps are requested so distant tiling surfaces can be filtered.
                        tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = System.IO.Path.GetFileName(path) };
                        if (!tex.LoadImage(System.IO.File.ReadAllBytes(path)))
                        {
                            // A failed decode destroys the texture and never caches it, so the
                            // next call retries the file.
                            Object.Destroy(tex);
                            tex = null;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"Could not load texture '{path}': {e.Message}");
                    tex = null;
                }
            }
            if (tex != null)
            {
                // Surfaces tile, so force repeat on the shared texture itself.
                tex.wrapMode = TextureWrapMode.Repeat;
                cache[key] = tex;
            }
            return tex;
        }

        /// <summary>Shared filter-mode policy so every surface texture gets the same crispness.
        /// Retro mode: bilinear + aniso 0 + strong negative mip bias; otherwise trilinear
        /// + aniso 8.</summary>
        public static void ApplyFiltering(Texture tex, bool oldSchool)
        {
            if (tex == null) return;
            tex.filterMode = oldSchool ? FilterMode.Bilinear : FilterMode.Trilinear;
            tex.anisoLevel = oldSchool ? 0 : 8;
            // A -16 bias pushes sampling to the sharpest mip level, giving the pixelated look
            // while mipmaps still exist.
            tex.mipMapBias = oldSchool ? -16f : 0f;
        }

        private static readonly Dictionary<Texture2D, Texture2D> normalCache = new Dictionary<Texture2D, Texture2D>();

        /// <summary>Tangent-space normal map derived from a surface texture's luminance via central
        /// differences with wrap-around sampling, so tiling textures stay seamless.
        /// Null for unreadable or very large textures.</summary>
        public static Texture2D NormalMap(Texture2D src, float strength = 2.5f)
        {
            if (src == null || !src.isReadable) return null;
            // The cache is keyed by the source texture object, so each source is converted once no
            // matter which strength is passed later. A different strength on a cached source has
            // no effect.
            if (normalCache.TryGetValue(src, out Texture2D cached) && cached != null) return cached;
            int w = src.width, h = src.height;
            // Skip very large textures.
            if ((long)w * h > 16777216L) return null;
            Color32[] px = src.GetPixels32();
            float[] lum = new float[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                // Bright texels count as high and dark ones as low. Dark mortar lines on a bright
                // brick therefore read as grooves.
                lum[i] = (c.r * 0.299f + c.g * 0.587f + c.b * 0.114f) / 255f;  // height
            }
            Color32[] nm = new Color32[w * h];
            for (int yy = 0; yy < h; yy++)
            {
                // Neighbours wrap around the edges, for example xx=0 samples xm=w-1. This keeps
                // the derived normals continuous across tile seams.
                int yp = (yy + 1) % h, ym = (yy - 1 + h) % h;
                for (int xx = 0; xx < w; xx++)
                {
                    int xp = (xx + 1) % w, xm = (xx - 1 + w) % w;
                    float dx = lum[yy * w + xp] - lum[yy * w + xm];
                    float dy = lum[yp * w + xx] - lum[ym * w + xx];
                    Vector3 n = new Vector3(-dx * strength, -dy * strength, 1f).normalized;
                    // x goes in alpha, y in green, z in blue.
                    nm[yy * w + xx] = new Color32(255,
                        (byte)((n.y * 0.5f + 0.5f) * 255f), (byte)(n.z * 255f), (byte)((n.x * 0.5f + 0.5f) * 255f));
                }
            }
            // The texture is created as linear so the stored vectors are not gamma-converted when
            // sampled.
            cached = new Texture2D(w, h, TextureFormat.RGBA32, true, linear: true) { name = src.name + "_normal" };
            cached.wrapMode = TextureWrapMode.Repeat;
            cached.SetPixels32(nm);
            // makeNoLongerReadable frees the CPU copy. The result cannot be read back afterwards.
            cached.Apply(updateMipmaps: true, makeNoLongerReadable: true);  // without mipmaps the angled-view normals shimmer from aliasing
            normalCache[src] = cached;
            return cached;
        }

        private static Material Template(string name)
        {
            return Resources.Load<Material>("Materials/" + name);
        }

        /// <summary>Surface material: hue-cycled base texture where HueCycle applies; in lit mode
        /// a normal map derived from the original texture is added.</summary>
        public static Material SurfaceMaterial(Texture2D tex, bool oldSchool)
        {
            ApplyFiltering(tex, oldSchool);
            // Filtering is applied to the original texture as well as the hue copy, because
            // NormalMap reads and filters from the original.
            Texture hue = HueCycle.Applies(tex) ? HueCycle.For(tex) : tex;
            ApplyFiltering(hue, oldSchool);      // the hue-cycled copy needs the same filtering
            if (oldSchool)
            {
                // The retro path falls back to the plain Unlit template when no RetroLit material
                // is found, and it gets no normal map.
                Material m = new Material(Template("RetroLit") ?? Template("Unlit"));
                m.SetTexture("_BaseMap", hue);
                return m;
            }
            Material lit = new Material(Template("Lit"));
            lit.SetTexture("_BaseMap", hue);
            // Normal map derived from the original texture.
            var normal = NormalMap(tex);
            if (normal != null)
            {
                ApplyFiltering(normal, false);
                lit.SetTexture("_BumpMap", normal);
            }
            lit.SetFloat("_Smoothness", 0.25f);  // dim, slightly glossy
            return lit;
        }

        public static Material SpriteMaterial(Texture2D tex, bool oldSchool, bool lit, float glow = 1f)
        {
            ApplyFiltering(tex, oldSchool);
            Material m;
            // glow above 1 switches retro sprites to fullbright. Outside retro mode, glow instead
            // scales _BaseColor, so values over 1 brighten the sprite beyond its texture.
            if (oldSchool) { m = new Material(Template("RetroLitCutout") ?? Template("UnlitCutout")); m.SetFloat("_Fullbright", glow > 1f ? 1f : 0f); }
            else m = new Material(Template(lit ? "LitCutout" : "UnlitCutout"));
            m.SetTexture("_BaseMap", tex);
            if (!oldSchool && glow != 1f) m.SetColor("_BaseColor", Color.white * glow);
            return m;
        }

        /// <summary>Translucent sprite material: like SpriteMaterial's unlit path but alpha-blended,
        /// with the opacity baked into _BaseColor.</summary>
        public static Material TransparentSpriteMaterial(Texture2D tex, bool oldSchool, float opacity)
        {
            ApplyFiltering(tex, oldSchool);
            // If no transparent template is found, the cutout one is used. Its _BaseColor alpha
            // then carries the opacity, but the sprite is not blended.
            Material m = new Material(Template("UnlitTransparent") ?? Template("UnlitCutout"));
            m.SetTexture("_BaseMap", tex);
            m.SetColor("_BaseColor", new Color(1f, 1f, 1f, opacity));
            return m;
        }

        /// <summary>Untextured grey rock material; metallic and glossy except in retro mode.</summary>
        public static Material RockMaterial(bool oldSchool)
        {
            Material m = new Material(Template("Lit"));
            // The bump map is cleared explicitly so the rock renders with its flat faceted normals
            // only.
            m.SetTexture("_BumpMap", null);
            m.SetColor("_BaseColor", new Color(0.62f, 0.62f, 0.64f));
            m.SetFloat("_Metallic", oldSchool ? 0f : 0.55f);
            m.SetFloat("_Smoothness", oldSchool ? 0f : 0.65f);
            return m;
        }
    }
}
