/*
 * Builds small textures pixel by pixel in code, creating each once and caching it in a static
 * field. Each generator fills a Color32 array row by row at index y*W+x, then hands it to Finish
 * with mipmaps and a wrap mode. SadSmiley instead copies a given texture through a render texture
 * and mirrors one band of it.
 */
using UnityEngine;

namespace NewLabyrinth
{
    public static class ProcArt
    {
        /// <summary>
        /// Unity's bool test is false for a destroyed texture, so a destroyed cached copy is
        /// rebuilt on the next call.
        /// </summary>
        static Texture2D key, door, sad, whitePanel, ring, mouse;

        static Texture2D Finish(Texture2D t, Color32[] px, TextureWrapMode wrap)
        {
            // Apply(true) uploads the pixels and regenerates the mipmap levels that each texture
            // is created with.
            t.wrapMode = wrap; t.SetPixels32(px); t.Apply(true); return t;
        }

        // A brass skeleton key on transparency.
        public static Texture2D Key()
        {
            if (key) return key;
            int W = 96, H = 48;
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // The bow is a ring of pixel centres between 8 and 17 px from (20, 24).
                    bool ring = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(20f, 24f)) is float r && r < 17f && r > 8f;
                    // The shaft covers rows 21 to 27 and columns 34 to 89.
                    bool shaft = x >= 34 && x < 90 && Mathf.Abs(y - 24) < 4;
                    // Two teeth run from the shaft's middle row down, over rows 9 to 24 and 13 to
                    // 24.
                    bool t1 = x >= 70 && x < 78 && y > 8 && y <= 24;
                    bool t2 = x >= 82 && x < 90 && y > 12 && y <= 24;
                    bool solid = ring || shaft || t1 || t2;
                    // Diagonal stripes scale brightness between 0.5 and 1.0.
                    float sheen = 0.75f + 0.25f * Mathf.Sin((x + y) * 0.15f);
                    // Colour is written everywhere and only alpha marks the shape, so mipmapped
                    // edges blend with brass rather than black.
                    px[y * W + x] = new Color32((byte)(255 * sheen), (byte)(200 * sheen), (byte)(60 * sheen), solid ? (byte)255 : (byte)0);
                }
            key = Finish(new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "Key" }, px, TextureWrapMode.Clamp);
            return key;
        }

        public static Texture2D Door()
        {
            if (door) return door;
            int S = 128;
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Integer division gives each 21 px plank its own noise offset, so the grain
                    // shifts from plank to plank; for example, x = 45 lies in plank 2 with offset
                    // 14.6.
                    float grain = Mathf.PerlinNoise(x / 21 * 7.3f + x * 0.05f, y * 0.35f);
                    Color c = Color.Lerp(new Color(0.28f, 0.16f, 0.08f), new Color(0.45f, 0.27f, 0.13f), grain);
                    // Seams fall on columns 0, 21, 42 and so on.
                    if (x % 21 == 0) c *= 0.45f;                       // plank seams
                    // && binds before ||, so the bands cover rows 15 to 23 and 105 to 113.
                    if (y > 14 && y < 24 || y > 104 && y < 114) c = new Color(0.18f, 0.18f, 0.2f); // iron bands
                    Vector2 gem = new Vector2(Mathf.Abs(x - 64f), y - 60f);
                    // The plate spans columns 53 to 75 and rows 43 to 77.
                    if (gem.x < 12f && Mathf.Abs(gem.y) < 18f) c = new Color(0.85f, 0.66f, 0.2f); // brass keyhole plate
                    // The hole is a disc of radius 4.5 around (64, 66) plus a slot in columns 63
                    // to 65 and rows 55 to 65.
                    if (new Vector2(x - 64f, y - 66f).magnitude < 4.5f || Mathf.Abs(x - 64f) < 2f && y > 54 && y < 66) c = new Color(0.05f, 0.04f, 0.03f);
                    px[y * S + x] = c;
                }
            door = Finish(new Texture2D(S, S, TextureFormat.RGBA32, true) { name = "Door" }, px, TextureWrapMode.Clamp);
            return door;
        }

        // Off-white slabs with a thin seam grid and a faint rim inside each slab edge.
        public static Texture2D WhitePanel()
        {
            if (whitePanel) return whitePanel;
            int S = 128;
            const int slab = 64;   // two slabs per texture
            const int seam = 3;
            var px = new Color32[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Each 64 px slab starts with a 3 px seam; Repeat wrapping carries the grid
                    // across tiles.
                    bool edge = (x % slab) < seam || (y % slab) < seam;
                    float tex = Mathf.PerlinNoise(x * 0.08f, y * 0.08f) * 0.06f;
                    float v = edge ? 0.55f : 0.9f + tex;   // darker seam separating the slabs
                    // The rim is columns 3 to 5 and rows 59 to 63 of each slab, since the first
                    // three columns are already seam.
                    if (!edge && ((x % slab) < 6 || (y % slab) > slab - 6)) v += 0.04f; // inner rim
                    byte b = (byte)(Mathf.Clamp01(v) * 255f);
                    // Blue is raised by 4, capped at 255, for a slight cool tint.
                    px[y * S + x] = new Color32(b, b, (byte)Mathf.Min(255, b + 4), 255);
                }
            whitePanel = Finish(new Texture2D(S, S, TextureFormat.RGBA32, true) { name = "White Panel" }, px, TextureWrapMode.Repeat);
            return whitePanel;
        }

        // White transparent ring around the portal's inner edge.
        public static Texture2D PortalRing()
        {
            if (ring) return ring;
            int W = 128, H = 192;
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Pixel centres map to -1..1 on both axes, so in this 128 by 192 texture equal
                    // d traces an ellipse.
                    float nx = (x + .5f) / W * 2f - 1f, ny = (y + .5f) / H * 2f - 1f;
                    float d = Mathf.Sqrt(nx * nx + ny * ny);
                    // Example: d = 0.86 gives alpha 1, while d = 0.96 gives glow 0 and faint (1 -
                    // 0.1/0.16) * 0.45 ≈ 0.17; more than 0.16 away is transparent.
                    float glow = Mathf.Clamp01(1f - Mathf.Abs(d - 0.86f) / 0.05f);
                    float faint = Mathf.Clamp01(1f - Mathf.Abs(d - 0.86f) / 0.16f) * 0.45f;
                    float a = Mathf.Max(glow, faint);
                    px[y * W + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            ring = Finish(new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "Portal Ring" }, px, TextureWrapMode.Clamp);
            return ring;
        }

        // A mouse with its left button blue and its right button orange.
        public static Texture2D MouseIcon()
        {
            if (mouse) return mouse;
            int W = 64, H = 96;
            var blue = new Color32(40, 150, 255, 255); var orange = new Color32(255, 140, 20, 255);
            var skin = new Color32(235, 235, 235, 255); var line = new Color32(30, 30, 30, 255);
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Clamping to a box gives the nearest point of an inner rectangle, and
                    // subtracting 24 makes a signed distance to a rounded shape spanning x 2 to 62
                    // and y 2 to 94, negative inside.
                    float cx = Mathf.Clamp(x + .5f, 26f, 38f), cy = Mathf.Clamp(y + .5f, 26f, 70f);
                    float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(cx, cy)) - 24f;
                    Color32 c = new Color32(0, 0, 0, 0);
                    if (d < 0f)
                    {
                        bool wrist = y >= 56;
                        // Within the y ≥ 56 part, columns below 32 are blue and the rest orange.
                        c = wrist ? (x < 32 ? blue : orange) : skin;
                        // The outline is the outer 2.5 px; && binds first, so the divider near x
                        // 31.5 applies only when y ≥ 56, while the line near y 56 crosses the
                        // whole shape.
                        if (d > -2.5f || (wrist && Mathf.Abs(x - 31.5f) < 1.5f || Mathf.Abs(y - 56f) < 1.2f)) c = line;
                    }
                    px[y * W + x] = c;
                }
            mouse = Finish(new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "Mouse Icon" }, px, TextureWrapMode.Clamp);
            return mouse;
        }

        // The smiling texture with its face band flipped upside down. The source
        // may not be readable, so it is copied through a render texture once and
        // the mirrored copy is cached.
        public static Texture2D SadSmiley(Texture2D smiley)
        {
            // The cache ignores the argument, so a later call with another texture returns the
            // first result.
            if (sad) return sad;
            int W = smiley.width, H = smiley.height;
            var rt = RenderTexture.GetTemporary(W, H, 0, RenderTextureFormat.ARGB32);
            // Blitting into a render texture and using ReadPixels on the active one gets the
            // pixels even from a texture not readable on the CPU; the previous active target is
            // restored.
            Graphics.Blit(smiley, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var color = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "Sad Smiley" };
            color.ReadPixels(new Rect(0, 0, W, H), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            var src = color.GetPixels32();
            var dst = (Color32[])src.Clone();
            // Flip the smiley's own features only (the eyes and mouth band).
            int top = Mathf.RoundToInt(H * 0.16f), bottom = Mathf.RoundToInt(H * 0.48f);
            int left = Mathf.RoundToInt(W * 0.16f), right = Mathf.RoundToInt(W * 0.86f);
            for (int y = top; y <= bottom; y++)
                for (int x = left; x <= right; x++)
                    dst[y * W + x] = src[(top + bottom - y) * W + x];

            // Finish writes the mirrored pixels over the ones just read and applies them.
            return sad = Finish(color, dst, TextureWrapMode.Clamp);
        }
    }
}
