/*
 * Swaps the rune staff prefab's visible geometry for a model read from embedded resources. The
 * model is a binary mesh made double-sided on load, with a Standard-shader material carrying a
 * color map and optional normal, metallic and emission maps. Apply measures the existing
 * renderers' bounds, strips their visual components, then adds a mesh object sized and turned to
 * match the measured longest axis. It does this separately for the attach child and for the rest
 * of the prefab. The mesh and material are cached after the first successful build, and a failed
 * build is retried on the next call.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RuneTraps
{
    // Custom 3D model for the rune staff ("cajado das runas").
    // The model is baked into the DLL as: a binary mesh (cajado_malha.bin), three textures
    // (cajado_cor / cajado_normal / cajado_metal) and the emission map (cajado_emissao.jpg).
    // It replaces the staff prefab's visuals.
    internal static class RuneStaffModel
    {
        /// <summary>
        /// Multiplies the fitted length, so at SizeFactor 1 the new staff is 0.75 of the measured
        /// vanilla length.
        /// </summary>
        private const float BaseScale = 0.75f;

        /// <summary>
        /// Read on every Apply call; false leaves the prefab untouched.
        /// </summary>
        public static ConfigEntry<bool> UseModel;
        /// <summary>
        /// Read only when the material is first built, so toggling it afterwards does not change
        /// the cached material.
        /// </summary>
        public static ConfigEntry<bool> UseNormalMap;
        /// <summary>
        /// Read in each AddModel call as a further multiplier on the fitted scale.
        /// </summary>
        public static ConfigEntry<float> SizeFactor;
        /// <summary>
        /// Reverses the tip end after the direction has been chosen from the vanilla bounds.
        /// </summary>
        public static ConfigEntry<bool> FlipHead;

        /// <summary>
        /// Set only after a successful parse and shared by every model instance.
        /// </summary>
        private static Mesh _mesh;
        private static Material _mat;

        public static void Init(ConfigFile cfg)
        {
            UseModel = cfg.Bind("5 - Visual", "UsarModeloNovo", true,
                new ConfigDescription("Usa o modelo 3D novo do cajado. Desligue para voltar ao modelo do cajado base do jogo.", null, new ConfigurationManagerAttributes()));
            UseNormalMap = cfg.Bind("5 - Visual", "UsarMapaDeNormal", true,
                new ConfigDescription("Usa o mapa de relevo do modelo. Se o cajado parecer com a luz estranha, desligue.", null, new ConfigurationManagerAttributes()));
            SizeFactor = cfg.Bind("5 - Visual", "TamanhoDoModelo", 1.0f,
                new ConfigDescription("Multiplicador extra de tamanho do cajado novo (1 = tamanho padrão do mod, que já é 25% menor que o cajado base).", null, new ConfigurationManagerAttributes()));
            FlipHead = cfg.Bind("5 - Visual", "InverterPonta", false,
                new ConfigDescription("Se o cajado aparecer de cabeça para baixo na mão, ligue esta opção.", null, new ConfigurationManagerAttributes()));
        }

        private static byte[] ReadResource(string file)
        {
            // Uses the same prefix as RuneArt, so the file cajado_malha.bin is looked up as
            // RuneTraps.Assets.cajado_malha.bin.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(RuneArt.ResourcePrefix + file))
            {
                if (s == null)
                {
                    return null;
                }
                var data = new byte[s.Length];
                int offset = 0;
                // Loops because Stream.Read may return fewer bytes than requested. An early zero
                // return leaves the rest of the buffer filled with zeros.
                while (offset < data.Length)
                {
                    int n = s.Read(data, offset, data.Length - offset);
                    if (n <= 0)
                    {
                        break;
                    }
                    offset += n;
                }
                return data;
            }
        }

        private static Texture2D LoadTex(string file, bool linear)
        {
            var data = ReadResource(file);
            if (data == null)
            {
                RuneTrapsPlugin.Log.LogWarning($"Textura '{file}' não encontrada.");
                return null;
            }
            // The last argument creates the texture in linear space. Callers pass true for the
            // normal and metallic maps, which hold data, and false for the color and emission
            // images.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            if (!RuneArt.LoadImageReflect(tex, data))
            {
                return null;
            }
            tex.name = "RuneTraps_" + file;
            // Uses repeat wrapping, unlike the clamped rune art.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        private static Mesh BuildMesh()
        {
            if (_mesh != null)
            {
                return _mesh;
            }
            var data = ReadResource("cajado_malha.bin");
            if (data == null)
            {
                return null;
            }
            using (var br = new BinaryReader(new MemoryStream(data)))
            {
                // File layout: the vertex count and the index count (both Int32), then eight
                // floats per vertex (position xyz, normal xyz, uv), then the indices as UInt16.
                int nv = br.ReadInt32();
                int ni = br.ReadInt32();
                var pos = new Vector3[nv];
                var nrm = new Vector3[nv];
                var uv = new Vector2[nv];
                for (int i = 0; i < nv; i++)
                {
                    pos[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    nrm[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                }
                var tri = new int[ni];
                for (int i = 0; i < ni; i++)
                {
                    tri[i] = br.ReadUInt16();
                }

                // Double-sided: duplicate every vertex with an inverted normal and a reversed
                // triangle winding, so the shaft looks solid from every angle (like one tube).
                var pos2 = new Vector3[nv * 2];
                var nrm2 = new Vector3[nv * 2];
                var uv2 = new Vector2[nv * 2];
                for (int i = 0; i < nv; i++)
                {
                    pos2[i] = pos[i]; nrm2[i] = nrm[i]; uv2[i] = uv[i];
                    // The back copy sits at index i + nv with the same position and uv but a
                    // negated normal, so lighting faces the viewer on the reverse side.
                    pos2[i + nv] = pos[i]; nrm2[i + nv] = -nrm[i]; uv2[i + nv] = uv[i];
                }
                var tri2 = new int[ni * 2];
                // Steps three indices at a time. Each triangle is copied unchanged into the first
                // half, and into the second half with its second and third corners swapped and
                // offset by nv. With nv 100, triangle (0, 1, 2) gains the back face (100, 102,
                // 101).
                for (int i = 0; i < ni; i += 3)
                {
                    tri2[i] = tri[i]; tri2[i + 1] = tri[i + 1]; tri2[i + 2] = tri[i + 2];
                    tri2[ni + i] = tri[i] + nv; tri2[ni + i + 1] = tri[i + 2] + nv; tri2[ni + i + 2] = tri[i + 1] + nv;
                }

                var mesh = new Mesh();
                mesh.name = "RuneTraps_Cajado";
                // 16-bit indices reach at most 65535 vertices, so the doubled count switches to
                // 32-bit before that limit. For example, 40000 file vertices become 80000 and need
                // UInt32. The format is set before the vertices are assigned.
                if (pos2.Length > 60000)
                {
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                mesh.vertices = pos2; mesh.normals = nrm2; mesh.uv = uv2; mesh.triangles = tri2;
                // Tangents are computed from the normals and uvs just assigned; the normal map
                // needs them.
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _mesh = mesh;
            }
            return _mesh;
        }

        private static Material BuildMaterial()
        {
            if (_mat != null)
            {
                return _mat;
            }
            // The texture, keyword and float names set below are Standard shader properties. Under
            // Legacy Shaders/Diffuse only _MainTex has an effect.
            var shader = Shader.Find("Standard");
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Diffuse");
            }
            if (shader == null)
            {
                return null;
            }
            var m = new Material(shader);
            m.name = "RuneTraps_Cajado";
            // The color map is required: without it the method returns null and Apply keeps the
            // vanilla model. The normal, metallic and emission maps are optional.
            var tex = LoadTex("cajado_cor.jpg", false);
            if (tex == null)
            {
                return null;
            }
            m.SetTexture("_MainTex", tex);
            if (UseNormalMap.Value)
            {
                var normal = LoadTex("cajado_normal.png", true);
                if (normal != null)
                {
                    m.SetTexture("_BumpMap", normal);
                    // Standard samples the normal map only when this keyword is on; the same holds
                    // for the metallic and emission keywords below.
                    m.EnableKeyword("_NORMALMAP");
                }
            }
            // Metallic map drives the shine; smoothness makes it glossy.
            var metal = LoadTex("cajado_metal.png", true);
            if (metal != null)
            {
                m.SetTexture("_MetallicGlossMap", metal);
                m.EnableKeyword("_METALLICGLOSSMAP");
                m.SetFloat("_Metallic", 1f);
                m.SetFloat("_Glossiness", 0.8f);
            }
            var emission = LoadTex("cajado_emissao.jpg", false);
            if (emission != null)
            {
                // Emission that does not feed global illumination.
                m.SetTexture("_EmissionMap", emission);
                // Components above 1 brighten the emission map beyond its stored values.
                m.SetColor("_EmissionColor", new Color(1.6f, 1.6f, 1.6f));
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            _mat = m;
            return m;
        }

        // Bounding box of all renderers hanging off `scope`, expressed in `root`'s local space.
        private static Box LocalBounds(Transform root, Transform scope)
        {
            var box = new Box();
            // Includes inactive children. A SkinnedMeshRenderer's mesh takes precedence over a
            // MeshFilter on the same object. Renderers with no mesh are skipped, and the box stays
            // invalid if no renderer has one.
            var rends = scope.GetComponentsInChildren<Renderer>(true);
            foreach (var r in rends)
            {
                Mesh m = null;
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null)
                {
                    m = mf.sharedMesh;
                }
                var smr = r as SkinnedMeshRenderer;
                if (smr != null)
                {
                    m = smr.sharedMesh;
                }
                if (m == null)
                {
                    continue;
                }
                var b = m.bounds;
                // Maps the renderer's local space into root's local space, so bounds from nested,
                // rotated or scaled children all end up in one frame.
                var toRoot = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                // Use the 8 corners of the mesh bounds (exact for thin meshes, conservative otherwise).
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z. For example, i = 5
                    // (binary 101) picks the corner (+x, -y, +z).
                    var local = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Grow(ref box, toRoot.MultiplyPoint3x4(local));
                }
            }
            return box;
        }

        private static void Grow(ref Box b, Vector3 p)
        {
            // The first point sets both corners, so the box never includes an unmeasured zero
            // point.
            if (!b.Valid)
            {
                b.Min = b.Max = p;
                b.Valid = true;
                return;
            }
            b.Min = Vector3.Min(b.Min, p);
            b.Max = Vector3.Max(b.Max, p);
        }

        private static void StripVisuals(Transform t, Transform skip)
        {
            // Renderers, LOD groups, lights and particle emitters can sit on the staff itself as
            // well as on its child transforms (like the "attach" point), so handle every component.
            // Two passes: renderers/LODs first, then mesh filters, lights and particle systems.
            var all = t.GetComponentsInChildren<Component>(true);
            foreach (var c in all)
            {
                // IsChildOf is also true for skip itself, so the whole skipped subtree, including
                // its top node, is kept. The null check also passes over components already
                // destroyed, because destroyed Unity objects compare equal to null.
                if (c == null || (skip != null && c.transform.IsChildOf(skip)))
                {
                    continue;
                }
                if (c is Renderer || c is LODGroup)
                {
                    // Only components are removed; the transforms and GameObjects, including
                    // attach, remain in place.
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
            foreach (var c in all)
            {
                if (c == null || (skip != null && c.transform.IsChildOf(skip)))
                {
                    continue;
                }
                // Particle systems are matched by the type name string rather than by type. Their
                // renderers are Renderers, so they were already removed in the first pass.
                if (c is MeshFilter || c is Light || c.GetType().Name == "ParticleSystem")
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
        }

        private static void AddModel(Transform parent, Transform root, Box vanilla)
        {
            var mesh = BuildMesh();
            var mat = BuildMaterial();
            // Both builds are cached, so after Apply's own check these calls return the same
            // objects.
            if (mesh == null || mat == null)
            {
                return;
            }

            // Measure the vanilla model's longest axis and its center in root-local coordinates,
            // then place the new model along that axis.
            var size = vanilla.Max - vanilla.Min;
            var center = (vanilla.Max + vanilla.Min) * 0.5f;
            // longAxis ends up as the longest axis; ties keep y. For example, size (0.1, 1.8, 0.1)
            // gives 1.
            int longAxis = 1;
            // Checks x and then z against the current longest axis, so z replaces x only when it
            // is strictly longer.
            if (size.x > size[longAxis]) longAxis = 0;
            if (size[2] > size[longAxis]) longAxis = 2;
            // Which way the tip points along that axis.
            // The tip points toward the side the center sits on. The -0.02 tolerance counts a
            // center of -0.01 as positive; -0.3 gives -1.
            var signTip = center[longAxis] >= -0.02f ? 1f : -1f;
            if (FlipHead.Value)
            {
                signTip = -signTip;
            }
            var tipDirLocal = Vector3.zero; tipDirLocal[longAxis] = signTip;

            // The model's own length is measured along its y axis, which the rotation below turns
            // onto the tip direction. A measured long side of 0.1 or less falls back to 1.8.
            // Example: long side 1.8, mesh length 2.4 and SizeFactor 1 give 1.8 / 2.4 * 0.75 =
            // 0.5625.
            float meshLen = mesh.bounds.size.y;
            // BaseScale: the new cajado is 25% smaller than the original.
            float scale = (size[longAxis] > 0.1f ? size[longAxis] : 1.8f) / meshLen * BaseScale * SizeFactor.Value;

            var obj = new GameObject("RuneStaffModel");
            obj.transform.SetParent(parent, false);
            // Turns the mesh's +y onto the chosen axis; with signTip -1 this is a half turn. The
            // direction is computed in root space, which equals parent's space because both
            // callers pass the same transform for both arguments.
            obj.transform.localRotation = Quaternion.FromToRotation(Vector3.up, tipDirLocal);
            obj.transform.localScale = Vector3.one * scale;
            // center is in root space; going through world space lets parent differ from root.
            var worldCenter = root.TransformPoint(center);
            // Places the model's origin on the center of the measured box.
            obj.transform.localPosition = parent.InverseTransformPoint(worldCenter);

            var mf = obj.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = obj.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
        }

        // Replace the vanilla staff visuals with the new model.
        public static void Apply(GameObject prefab)
        {
            // Also returns when Init has not run, because UseModel is then null.
            if (UseModel == null || !UseModel.Value || prefab == null)
            {
                return;
            }
            try
            {
                // Builds and caches the mesh and material before anything is stripped, so a
                // missing resource leaves the prefab as it was.
                if (BuildMesh() == null || BuildMaterial() == null)
                {
                    RuneTrapsPlugin.Log.LogWarning("Modelo 3D do cajado não carregou; mantendo o modelo base.");
                    return;
                }
                var root = prefab.transform;
                var attach = root.Find("attach");
                if (attach != null)
                {
                    // Measured in root space only to test that the attach subtree has any mesh;
                    // the placement uses the attach-space bounds instead.
                    var vanilla = LocalBounds(root, attach);
                    if (vanilla.Valid)
                    {
                        // The attach node keeps its transform; only the geometry under it is replaced.
                        var bounds = LocalBounds(attach, attach);
                        // The bounds are taken before stripping, because stripping removes the
                        // renderers they are read from.
                        StripVisuals(attach, null);
                        AddModel(attach, attach, bounds.Valid ? bounds : vanilla);
                    }
                }

                // Then replace the renderers outside the attach node.
                var fallback = new Box();
                // The model just added under attach is skipped here along with everything else
                // under attach, so the second strip keeps it.
                var rends = root.GetComponentsInChildren<Renderer>(true);
                foreach (var r in rends)
                {
                    if (attach != null && r.transform.IsChildOf(attach))
                    {
                        continue;
                    }
                    // Each renderer's bounds also include its own descendants, and only their Min
                    // and Max corners are merged into the shared box.
                    var b = LocalBounds(root, r.transform);
                    if (b.Valid)
                    {
                        Grow(ref fallback, b.Min);
                        Grow(ref fallback, b.Max);
                    }
                }
                if (fallback.Valid)
                {
                    StripVisuals(root, attach);
                    // A prefab with meshes both under attach and outside it ends up with two new
                    // models, one in each place.
                    AddModel(root, root, fallback);
                }
                // The logged count is the doubled vertex count, twice the number stored in the
                // file.
                RuneTrapsPlugin.Log.LogInfo($"Modelo 3D do cajado aplicado ({(_mesh != null ? _mesh.vertexCount : 0)} vértices).");
            }
            catch (Exception e)
            {
                // The exception is logged in full and swallowed; components destroyed before it
                // was thrown stay destroyed.
                RuneTrapsPlugin.Log.LogWarning($"Falha ao aplicar o modelo 3D do cajado: {e}");
            }
        }

        /// <summary>
        /// A default Box has Valid false, and its Min and Max mean nothing until Grow sets them.
        /// </summary>
        private struct Box
        {
            public Vector3 Min;
            public Vector3 Max;
            public bool Valid;
        }
    }
}
