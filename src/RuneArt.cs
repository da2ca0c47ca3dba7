/*
 * Turns PNG files embedded in the assembly into textures for each rune kind, substituting a drawn
 * ring texture when a file is missing or fails to decode. It also supplies one shared quad mesh
 * and a new transparent material for drawing a rune. Decoding goes through LoadImageReflect, which
 * finds Unity's ImageConversion.LoadImage by reflection and caches it; RuneStaffModel reuses both
 * that method and ResourcePrefix. LoadAll needs RuneKinds.Init to have filled RuneKinds.All first.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RuneTraps
{
    // Loads the rune art embedded in the DLL (RuneTraps.Assets.<name>.png) and builds the small
    // quad used in-world. When an image is missing, a simple ring drawing in the rune's color is used.
    internal static class RuneArt
    {
        /// <summary>
        /// Also used by RuneStaffModel, so both loaders expect art under the same
        /// namespace folder.
        /// </summary>
        internal const string ResourcePrefix = "RuneTraps.Assets.";
        /// <summary>
        /// Built once by GetQuadMesh and handed to every caller, so a change made to it through one
        /// caller shows up for all of them.
        /// </summary>
        private static Mesh _quad;
        /// <summary>
        /// Stays null while the lookup fails, so the reflection lookup is repeated on every call
        /// until it succeeds.
        /// </summary>
        private static MethodInfo _loadImage;

        public static void LoadAll()
        {
            foreach (var k in RuneKinds.All)
            {
                k.Texture = LoadEmbedded(k.Resource);
                // A null from LoadEmbedded covers a missing file, a failed decode and a caught
                // exception alike; each falls through to a 256-pixel ring drawn in the kind's
                // LightColor.
                if (k.Texture == null)
                {
                    RuneTrapsPlugin.Log.LogWarning($"Arte '{k.Resource}.png' não encontrada; usando um desenho simples no lugar.");
                    k.Texture = CreateFallbackTexture(256, k.LightColor);
                }
            }
        }

        // Generic loader.
        public static Texture2D LoadTexture(string name)
        {
            // Returns null when the PNG is absent or cannot be decoded, as LoadEmbedded does.
            return LoadEmbedded(name);
        }

        private static Texture2D LoadEmbedded(string name)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // For example, name runa_de_fogo becomes RuneTraps.Assets.runa_de_fogo.png;
                // manifest resource names are matched case-sensitively.
                string resource = ResourcePrefix + name + ".png";
                using (var stream = asm.GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    var data = new byte[stream.Length];
                    int offset = 0;
                    // Stream.Read may return fewer bytes than asked for, so reading loops. A zero
                    // return ends the loop early and leaves the rest of the buffer as zeros.
                    while (offset < data.Length)
                    {
                        int read = stream.Read(data, offset, data.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }
                        offset += read;
                    }

                    // LoadImage replaces the 2x2 size and the format with those of the decoded
                    // image. The true argument requests mipmaps, which the trilinear filtering set
                    // below samples.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!LoadImageReflect(tex, data))
                    {
                        return null;
                    }
                    tex.name = "RuneTraps_" + name;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Trilinear;
                    tex.anisoLevel = 8;
                    // Keeps Resources.UnloadUnusedAssets from freeing the texture.
                    tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    return tex;
                }
            }
            catch (Exception e)
            {
                RuneTrapsPlugin.Log.LogWarning($"Erro ao carregar a arte '{name}': {e.Message}");
                return null;
            }
        }

        private static Texture2D CreateFallbackTexture(int size, Color color)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var pixels = new Color32[size * size];
            float half = size * 0.5f;
            var solid = new Color32((byte)(color.r * 255), (byte)(color.g * 255), (byte)(color.b * 255), 255);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Each pixel center is mapped to the range -1..1 around the image center. With
                    // size 256 (half 128), pixel 0 gives dx = (0.5 - 128) / 128 ≈ -0.996, and r is
                    // the distance from the center in those units.
                    float dx = (x + 0.5f - half) / half;
                    float dy = (y + 0.5f - half) / half;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Three opaque bands are drawn: an outer ring for r between 0.9 and 0.97, an
                    // inner ring for r between 0.72 and 0.76, and a center dot below 0.08. At size
                    // 256 the dot has a radius of about 10 pixels. Every other pixel is fully
                    // transparent.
                    bool ring = (r > 0.9f && r < 0.97f) || (r > 0.72f && r < 0.76f) || r < 0.08f;
                    pixels[y * size + x] = ring ? solid : new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixels32(pixels);
            // true regenerates the mipmaps from the new pixels; false keeps the texture readable
            // on the CPU.
            tex.Apply(true, false);
            return tex;
        }

        public static Mesh GetQuadMesh()
        {
            if (_quad != null)
            {
                return _quad;
            }
            var mesh = new Mesh();
            mesh.name = "RuneTraps_Quad";
            // A unit square centered on the origin in the XY plane, with UVs that cover the whole
            // texture.
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f)
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f)
            };
            mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            // Both triangles run clockwise as seen from -Z, which Unity treats as the front face,
            // so the front matches the back-pointing normals.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _quad = mesh;
            return _quad;
        }

        public static Material CreateMaterial()
        {
            // Pick the first of these shaders that is available.
            string[] candidates = new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent", "Standard" };
            Shader shader = null;
            foreach (var candidate in candidates)
            {
                shader = Shader.Find(candidate);
                if (shader != null)
                {
                    break;
                }
            }
            if (shader == null)
            {
                RuneTrapsPlugin.Log.LogWarning("Nenhum shader encontrado para a runa; usando o shader padrão.");
                shader = Shader.Find("Hidden/InternalErrorShader");
            }
            // A new material is made on every call, unlike the cached quad.
            var mat = new Material(shader);
            // Alpha starts at 0, so with the alpha-blended shaders the rune stays invisible until
            // the color's alpha is raised.
            mat.color = new Color(1f, 1f, 1f, 0f);
            // 3000 is Unity's Transparent queue, which is drawn after opaque geometry.
            mat.renderQueue = 3000;
            return mat;
        }

        internal static bool LoadImageReflect(Texture2D tex, byte[] bytes)
        {
            if (_loadImage == null)
            {
                // The type is resolved by name through HarmonyLib, and the lookup asks for the
                // (Texture2D, byte[], bool) overload.
                Type imageConversion = AccessTools.TypeByName("UnityEngine.ImageConversion");
                if (imageConversion != null)
                {
                    _loadImage = imageConversion.GetMethod("LoadImage",
                        new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                }
            }
            if (_loadImage == null)
            {
                return false;
            }
            // false is LoadImage's markNonReadable argument, so the pixels stay readable. The
            // returned bool is LoadImage's own success flag.
            return (bool)_loadImage.Invoke(null, new object[] { tex, bytes, false });
        }
    }
}
