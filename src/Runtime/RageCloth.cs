namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Puts MagicaCloth2 on the rage armour's cloak sheet. The sheet's sidecar
    /// file gives the fixed points, the colliders and extra cloth parameters,
    /// and it is checked against the sheet's OBJ before use.
    ///   Any failure adds nothing: the cloak moves with the back.
    /// Nothing is added when the sheet is missing, the sidecar is missing or
    /// made for another mesh, nothing is fixed, or "Cloak cloth" is off.
    /// </summary>
    internal static class RageCloth
    {
        public const string SheetObj = "rage_cloak_sheet.obj";
        public const string SheetCloth = "rage_cloak_sheet.cloth";
        private const string ColliderName = "OLY_RageCloakCollider_";

        private static readonly System.Collections.Generic.HashSet<string> s_warned
            = new System.Collections.Generic.HashSet<string>();

        /// <summary>One sidecar's read data: the per-vertex attributes, the colliders and the cloth parameters.</summary>
        private sealed class Sidecar
        {
            public byte[] m_attributes;
            public string[] m_colliderBones;
            public UnityEngine.Vector3[] m_colliderCenters, m_colliderDirs;
            public float[] m_colliderRadii, m_colliderLengths;
            /// <summary>the MagicaCloth2 parameters it sets ON TOP of CapeWolf's: only what the piece says</summary>
            public System.Collections.Generic.Dictionary<string, float> Params
                = new System.Collections.Generic.Dictionary<string, float>();
        }

        /// <summary>
        /// Prepares the rage cloak's cloth from its default sheet and sidecar,
        /// honouring the "Cloak cloth" setting.
        /// </summary>
        public static void Prepare(UnityEngine.GameObject prefab,
            UnityEngine.Transform skin)
        {
            Prepare(prefab, skin, SheetObj, SheetCloth, true);
        }

        /// <summary>
        /// Reads the sheet's sidecar, stores its data on the skin in an
        /// <see cref="OlyRageCloak"/> and puts the cloth on the sheet.
        /// </summary>
        public static void Prepare(UnityEngine.GameObject prefab,
            UnityEngine.Transform skin, string sheetObj, string sheetCloth, bool useRageSwitch)
        {
            if (useRageSwitch && RageSettings.CloakCloth != null && !RageSettings.CloakCloth.Value)
            {
                Jotunn.Logger.LogInfo("Rage armor: \"Cloak cloth\" is off: the cloak moves with the back");
                return;
            }

            UnityEngine.Transform sheetTransform = skin.Find("cloth");
            UnityEngine.SkinnedMeshRenderer sheetRenderer = sheetTransform
                ? sheetTransform.GetComponent<UnityEngine.SkinnedMeshRenderer>() : null;
            if (!sheetRenderer || !sheetRenderer.sharedMesh)
            {
                Jotunn.Logger.LogWarning("Rage armor: the cloak has no sheet renderer: no cloth");
                return;
            }

            Sidecar sidecar = ReadSidecar(sheetRenderer.sharedMesh, sheetObj, sheetCloth);
            if (sidecar == null)
                return;

            OlyRageCloak cloakData = ((UnityEngine.Component)skin).gameObject
                .AddComponent<OlyRageCloak>();
            cloakData.m_attributes = sidecar.m_attributes;
            cloakData.m_colliderBones = sidecar.m_colliderBones;
            cloakData.m_colliderCenters = sidecar.m_colliderCenters;
            cloakData.m_colliderDirs = sidecar.m_colliderDirs;
            cloakData.m_colliderRadii = sidecar.m_colliderRadii;
            cloakData.m_colliderLengths = sidecar.m_colliderLengths;

            if (!AddCloth(((UnityEngine.Component)sheetTransform).gameObject,
                sheetRenderer, sidecar.Params))
            {
                UnityEngine.Object.DestroyImmediate(cloakData);
                return;
            }
            try
            {
                // a wind shelter on the sheet, unless it already has one
                var shelterHost = ((UnityEngine.Component)sheetTransform).gameObject;
                if (!((UnityEngine.Component)sheetTransform).GetComponent<PlayerClothWindShelter>())
                    shelterHost.AddComponent<PlayerClothWindShelter>();
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning(
                    "Rage armor: no wind shelter on the cloak cloth (" + ex.Message + ")");
            }
            Jotunn.Logger.LogInfo(
                "Rage armor: cloak cloth ready (" + Count(sidecar.m_attributes, 1) + " fixed, "
                + Count(sidecar.m_attributes, 2) + " free points, "
                + cloakData.m_colliderBones.Length + " colliders)");
        }

        private static int Count(byte[] a, byte v)
        {
            int n = 0;
            foreach (byte b in a)
                if (b == v)
                    n++;
            return n;
        }

        /// <summary>
        /// The sheet's sidecar: an "oac 1" header, the vertex count and hash of
        /// the sheet's OBJ it was made for, the fixed OBJ vertices, cloth
        /// parameters and colliders. A sidecar read to the end or nothing: the
        /// cloak then moves with the back.
        /// </summary>
        private static Sidecar ReadSidecar(UnityEngine.Mesh mesh, string sheetObj, string sheetCloth)
        {
            string path = WeaponVisuals.FindAsset("Models", sheetCloth);
            string objPath = WeaponVisuals.FindAsset("Models", sheetObj);
            if (path == null || objPath == null)
            {
                Jotunn.Logger.LogWarning("Rage armor: " + sheetCloth
                    + " not found: the cloak moves with the back (no cloth)");
                return null;
            }
            try
            {
                var fixedIdx = new System.Collections.Generic.HashSet<int>();
                var data = new Sidecar();
                var bones = new System.Collections.Generic.List<string>();
                var centers = new System.Collections.Generic.List<UnityEngine.Vector3>();
                var dirs = new System.Collections.Generic.List<UnityEngine.Vector3>();
                var radii = new System.Collections.Generic.List<float>();
                var lengths = new System.Collections.Generic.List<float>();
                var vertsC = -1;
                System.String hash = null;
                var okBody = false;
                foreach (var raw in System.IO.File.ReadLines(path))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#')
                        continue;
                    var t = line.Split(null as char[],
                        options: System.StringSplitOptions.RemoveEmptyEntries);
                    switch (t[0])
                    {
                        case "oac":
                            okBody = t.Length > 1 && t[1] == "1";
                            break;
                        case "verts":
                            vertsC = System.Int32.Parse(t[1],
                                System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case "hash":
                            hash = t[1].ToLowerInvariant();
                            break;
                        case "fixed":
                            for (var i = 1; i < t.Length; i++)
                                fixedIdx.Add(System.Int32.Parse(t[i],
                                    System.Globalization.CultureInfo.InvariantCulture));
                            break;
                        case "param":
                            if (t.Length >= 3)
                                data.Params[t[1]] = F(t[2]);
                            break;
                        case "collider":
                            if (t.Length < 10)
                                throw new System.FormatException(
                                    "a collider line needs 9 values: " + line);
                            bones.Add(t[1]);
                            centers.Add(new UnityEngine.Vector3(F(t[2]), F(t[3]), -F(t[4])));
                            dirs.Add(new UnityEngine.Vector3(F(t[5]), F(t[6]), -F(t[7])));
                            radii.Add(F(t[8]));
                            lengths.Add(F(t[9]));
                            break;
                    }
                }
                if (!okBody)
                    throw new System.FormatException("not an \"oac 1\" file");
                int objN;
                ulong objH = ArmorWeights.ObjVertexHash(objPath, out objN);
                // Vertex attributes are per mesh vertex: either the file was made for
                // this mesh (count and hash) or it is no cloth for it.
                if (vertsC != objN || hash == null || hash != objH.ToString("x16"))
                    throw new System.FormatException("made for another "
                        + sheetObj + " (verts " + vertsC + " vs " + objN
                        + ", hash " + hash + " vs " + objH.ToString("x16") + ")");
                if (fixedIdx.Count == 0)
                    throw new System.FormatException("no fixed points");
                // which OBJ vertex each mesh vertex is (the duplicates the split added):
                // the attribute is per mesh vertex, so it lands on the right ones
                var orders = new System.Collections.Generic.List<int>();
                UnityEngine.Mesh objMesh = ObjLoader.LoadObj(objPath,
                    new System.Collections.Generic.List<System.String>(),
                    new System.Collections.Generic.List<System.String>(),
                    new System.Collections.Generic.List<int>(), orders);
                if (objMesh) UnityEngine.Object.Destroy(objMesh);
                if (orders.Count != mesh.vertexCount)
                    throw new System.FormatException("the sheet mesh has "
                        + mesh.vertexCount + " vertices, the OBJ " + orders.Count);
                var attrs = new byte[orders.Count];
                for (var m = 0; m < attrs.Length; m++)
                    attrs[m] = fixedIdx.Contains(orders[m]) ? (byte)1 : (byte)2;
                data.m_attributes = attrs;
                data.m_colliderBones = bones.ToArray();
                data.m_colliderCenters = centers.ToArray();
                data.m_colliderDirs = dirs.ToArray();
                data.m_colliderRadii = radii.ToArray();
                data.m_colliderLengths = lengths.ToArray();
                return data;
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("Rage armor: " + sheetCloth + " not usable (" + e.Message
                    + "): the cloak moves with the back (no cloth)");
                return null;
            }
        }

        private static float F(string s)
        {
            return System.Single.Parse(s,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Puts MagicaCloth2 on the sheet's own GameObject. CapeWolf's cloth
        /// settings are copied when found; every value the sidecar gave lands on
        /// top of them.
        /// noinline: MagicaCloth2 must not be resolved unless it IS installed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool AddCloth(UnityEngine.GameObject go,
            UnityEngine.SkinnedMeshRenderer smr, System.Collections.Generic.Dictionary<string, float> p)
        {
            MagicaCloth2.MagicaCloth mc = null;
            try
            {
                var cape = Jotunn.Managers.PrefabManager.Cache.GetPrefab<UnityEngine.GameObject>("CapeWolf");
                var scene = cape ? cape.GetComponentInChildren<MagicaCloth2.MagicaCloth>(true) : null;
                mc = go.AddComponent<MagicaCloth2.MagicaCloth>();
                var d = mc.SerializeData;
                if (scene)
                    d.Import(scene.SerializeData, true);
                else
                    Jotunn.Logger.LogWarning(
                        "Rage armor: CapeWolf's cloth not found: the cloak cloth uses MagicaCloth's defaults");
                // We hand the cloth its one renderer; no paint maps and no root bones.
                d.clothType = MagicaCloth2.ClothProcess.ClothType.MeshCloth;
                d.sourceRenderers = new System.Collections.Generic.List<UnityEngine.Renderer>
                    { smr };
                d.paintMode = MagicaCloth2.ClothSerializeData.PaintMode.Manual;
                d.paintMaps = new System.Collections.Generic.List<UnityEngine.Texture2D>();
                d.rootBones = new System.Collections.Generic.List<UnityEngine.Transform>();
                d.reductionSetting.simpleDistance = 0f;
                d.reductionSetting.shapeDistance = 0f;
                d.colliderCollisionConstraint.colliderList
                    = new System.Collections.Generic.List<MagicaCloth2.ColliderComponent>();
                d.radius.SetValue(Get(p, "radius", 0.02f));
                float f;
                if (p.TryGetValue("gravity", out f)) d.gravity = f;
                if (p.TryGetValue("damping", out f)) d.damping.SetValue(f);
                if (p.TryGetValue("angle_restoration", out f))
                {
                    d.angleRestorationConstraint.useAngleRestoration = f > 0f;
                    if (f > 0f) d.angleRestorationConstraint.stiffness.SetValue(f);
                }
                if (p.TryGetValue("angle_limit", out f))
                {
                    d.angleLimitConstraint.useAngleLimit = f > 0f;
                    if (f > 0f) d.angleLimitConstraint.limitAngle.SetValue(f);
                }
                if (p.TryGetValue("collision_mode", out f))
                    d.colliderCollisionConstraint.mode = f >= 1.5f
                        ? MagicaCloth2.ColliderCollisionConstraint.Mode.Edge
                        : f >= 0.5f
                            ? MagicaCloth2.ColliderCollisionConstraint.Mode.Point
                            : MagicaCloth2.ColliderCollisionConstraint.Mode.None;
                if (p.TryGetValue("world_inertia", out f))
                    d.inertiaConstraint.worldInertia = UnityEngine.Mathf.Clamp01(f);
                if (p.TryGetValue("local_inertia", out f))
                    d.inertiaConstraint.localInertia = UnityEngine.Mathf.Clamp01(f);
                if (p.TryGetValue("depth_inertia", out f))
                    d.inertiaConstraint.depthInertia = UnityEngine.Mathf.Clamp01(f);
                if (p.TryGetValue("wind", out f))
                    d.wind.influence = UnityEngine.Mathf.Clamp01(f);
                // no prebuilt data: the cloth is built at runtime
                mc.GetSerializeData2().preBuildData.enabled = false;
                return true;
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("Rage armor: the cloak cloth could not be set up ("
                    + e.Message + "): it moves with the back");
                if (mc)
                    UnityEngine.Object.DestroyImmediate(mc);
                return false;
            }
        }

        private static float Get(
            System.Collections.Generic.Dictionary<string, float> p, string key, float def)
        {
            float v;
            return p.TryGetValue(key, out v) ? v : def;
        }

        /// <summary>
        /// Before the game sets up an item's cloth: gives the cloak cloth its
        /// vertex attributes and the cloak's own colliders. An item without an
        /// <see cref="OlyRageCloak"/> is left alone.
        /// </summary>
        internal static void BeforeSetup(UnityEngine.GameObject item)
        {
            var cloak = item ? item.GetComponentInChildren<OlyRageCloak>(true) : null;
            if (!cloak)
                return;
            try { GiveAttributes(item, cloak); }
            catch (System.Exception e)
            {
                Warn("prepare", "the cloak cloth failed at equip (" + e.Message
                    + "): it moves with the back");
                DropCloth(item);
                return;
            }
            try { UseOurColliders(item, cloak); }
            catch (System.Exception e)
            {
                Warn("colliders", "the cloak cloth keeps the game's colliders (" + e.Message + ")");
            }
        }

        /// <summary>
        /// After the game set up the cloth: the collider list keeps only the
        /// cloak's own colliders.
        /// </summary>
        internal static void AfterSetup(UnityEngine.GameObject item)
        {
            if (!(item ? item.GetComponentInChildren<OlyRageCloak>(true) : null))
                return;
            try { KeepOnlyOurColliders(item); }
            catch (System.Exception e)
            {
                Warn("colliders", "the cloak cloth keeps the game's colliders (" + e.Message + ")");
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void GiveAttributes(UnityEngine.GameObject item, OlyRageCloak cloak)
        {
            int fx = cloak.m_attributes != null ? Count(cloak.m_attributes, 1) : 0;
            int mv = cloak.m_attributes != null ? Count(cloak.m_attributes, 2) : 0;
            foreach (var mc in item.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true))
            {
                var d = mc.SerializeData;
                var smr = (d.sourceRenderers != null && d.sourceRenderers.Count == 1)
                    ? d.sourceRenderers[0] as UnityEngine.SkinnedMeshRenderer : null;
                var mesh = smr ? smr.sharedMesh : null;
                string wrong = null;
                if (!mesh)
                    wrong = "no sheet mesh";
                else if (!mesh.isReadable)
                    wrong = "the sheet mesh is not readable";
                else if (cloak.m_attributes == null || cloak.m_attributes.Length != mesh.vertexCount)
                    wrong = (cloak.m_attributes?.Length ?? 0) + " points for " + mesh.vertexCount + " vertices";
                else if (fx == 0 || mv == 0)
                    wrong = fx + " fixed and " + mv + " free points";
                if (wrong != null)
                {
                    Warn("check", "the cloak cloth is off (" + wrong + "): it moves with the back");
                    Drop(mc);
                    continue;
                }
                var atts = new MagicaCloth2.VertexAttribute[mesh.vertexCount];
                for (var i = 0; i < atts.Length; i++)
                    atts[i] = new MagicaCloth2.VertexAttribute(cloak.m_attributes[i]);
                mc.GetSerializeData2().vertexAttributeList
                    = new System.Collections.Generic.List<MagicaCloth2.VertexAttribute[]> { atts };
                mc.OnBuildComplete -= OnBuilt;
                mc.OnBuildComplete += OnBuilt;
            }
        }

        /// <summary>
        /// Checks the finished build: a cloth that failed, or that has no fixed
        /// or no free points, is dropped and the cloak moves with the back.
        /// </summary>
        private static void OnBuilt(MagicaCloth2.MagicaCloth mc, bool ok)
        {
            try
            {
                if (!mc)
                    return;
                if (!ok && NotARealFailure(mc, ref ok))
                    return;
                mc.OnBuildComplete -= OnBuilt;
                string wrong = null;
                if (!ok)
                    wrong = "MagicaCloth could not build it" + ResultText(mc);
                else
                    wrong = CheckBuilt(mc);
                if (wrong == null)
                {
                    if (s_warned.Add("running"))
                        Jotunn.Logger.LogInfo("Rage armor: the cloak cloth is running");
                    return;
                }
                Warn("build", "the cloak cloth is off (" + wrong + "): it moves with the back");
                // still inside the build's callback: removed at the end of the frame
                Drop(mc, immediate: false);
            }
            catch (System.Exception e)
            {
                Warn("built", "the cloak cloth check failed (" + e.Message + ")");
            }
        }

        /// <summary>
        /// A build reported as not ok whose result is neither an error nor a
        /// cancel is no failure: once the process is in the finished state it
        /// counts as built, before that the callback waits for the next report.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool NotARealFailure(MagicaCloth2.MagicaCloth mc, ref bool ok)
        {
            var p = mc.Process;
            if (p == null || p.Result.IsError() || p.Result.IsCancel())
                return false;
            if (!p.IsState(6))
                return true;
            ok = true;
            return false;
        }

        /// <summary>
        /// OK here is the built cloth itself, not the build being allowed: it
        /// needs both fixed and free points.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string CheckBuilt(MagicaCloth2.MagicaCloth mc)
        {
            var container = mc.Process != null ? mc.Process.ProxyMeshContainer : null;
            var mesh = container != null ? container.shareVirtualMesh : null;
            if (mesh == null)
                return "no cloth mesh after the build";
            var attrs = mesh.attributes.ToArray();
            var n = System.Math.Min(attrs.Length, mesh.VertexCount);
            int fix = 0, mv = 0;
            for (var i = 0; i < n; i++)
                if (attrs[i].IsFixed())
                    fix++;
                else if (attrs[i].IsMove())
                    mv++;
            return fix != 0 && mv != 0 ? null
                : "the built cloth has " + fix + " fixed and " + mv + " free points";
        }

        private static string ResultText(MagicaCloth2.MagicaCloth mc)
        {
            try
            {
                return mc.Process != null ? " (" + mc.Process.Result.GetResultString() + ")" : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Takes a cloak cloth and its wind shelter off again: at once by
        /// default, at the end of the frame when <paramref name="immediate"/> is false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Drop(MagicaCloth2.MagicaCloth mc, bool immediate = true)
        {
            if (!mc)
                return;
            var shelter = ((UnityEngine.Component)mc).GetComponent<PlayerClothWindShelter>();
            if (shelter)
            {
                if (immediate) UnityEngine.Object.DestroyImmediate(shelter);
                else UnityEngine.Object.Destroy(shelter);
            }
            if (immediate)
                UnityEngine.Object.DestroyImmediate(mc);
            else
                UnityEngine.Object.Destroy(mc);
        }

        /// <summary>Every cloth off the item: a half-set shelter or cloth must not stay on the mesh.</summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DropCloth(UnityEngine.GameObject item)
        {
            try
            {
                foreach (var mc in item.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true))
                    Drop(mc);
            }
            catch (System.Exception e)
            {
                Warn("drop", "the cloak cloth could not be removed (" + e.Message + ")");
            }
        }

        /// <summary>
        /// One capsule collider per sidecar collider, placed under its bone in
        /// the bone's space (through the bind pose); a collider whose bone the
        /// sheet does not have is skipped. When any were placed, they replace
        /// the cloth's collider list.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void UseOurColliders(UnityEngine.GameObject item, OlyRageCloak cloak)
        {
            var n = cloak.m_colliderBones != null ? cloak.m_colliderBones.Length : 0;
            if (n == 0)
                return;
            foreach (var mc in item.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true))
            {
                var d = mc.SerializeData;
                var smr = (d.sourceRenderers != null && d.sourceRenderers.Count == 1)
                    ? d.sourceRenderers[0] as UnityEngine.SkinnedMeshRenderer : null;
                if (!smr || !smr.sharedMesh)
                    continue;
                var bones = smr.bones;
                var binds = smr.sharedMesh.bindposes;
                var list = new System.Collections.Generic.List<MagicaCloth2.ColliderComponent>();
                for (var i = 0; i < n; i++)
                {
                    var b = System.Array.FindIndex(bones,
                        t => t && t.name == cloak.m_colliderBones[i]);
                    if (b < 0 || b >= binds.Length)
                        continue;
                    var host = bones[b];
                    var child = host.Find(ColliderName + i);
                    var cap = child ? child.GetComponent<MagicaCloth2.MagicaCapsuleCollider>() : null;
                    if (!cap)
                    {
                        var capGo = new UnityEngine.GameObject(ColliderName + i);
                        capGo.transform.SetParent(host, false);
                        cap = capGo.AddComponent<MagicaCloth2.MagicaCapsuleCollider>();
                    }
                    var cT = cap.transform;
                    var c = binds[b].MultiplyPoint3x4(cloak.m_colliderCenters[i]);
                    var dir = binds[b].MultiplyVector(cloak.m_colliderDirs[i]);
                    cT.localPosition = c;
                    cT.localRotation = dir.sqrMagnitude > 1e-8f
                        ? UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.up, dir.normalized)
                        : UnityEngine.Quaternion.identity;
                    var ls = host.lossyScale;
                    var sc = UnityEngine.Mathf.Abs(ls.x) > 1e-6f ? 1f / UnityEngine.Mathf.Abs(ls.x) : 1f;
                    cT.localScale = new UnityEngine.Vector3(sc, sc, sc);
                    cap.direction = MagicaCloth2.MagicaCapsuleCollider.Direction.Y;
                    cap.center = UnityEngine.Vector3.zero;
                    cap.SetSize(cloak.m_colliderRadii[i], cloak.m_colliderRadii[i],
                        cloak.m_colliderLengths[i]);
                    list.Add(cap);
                }
                if (list.Count == 0)
                    continue;
                d.colliderCollisionConstraint.colliderList = list;
            }
        }

        /// <summary>
        /// Removes any other colliders that joined the list during setup, so the
        /// cloak collides only with its own shape.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void KeepOnlyOurColliders(UnityEngine.GameObject item)
        {
            foreach (var mc in item.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true))
            {
                var list = mc.SerializeData.colliderCollisionConstraint.colliderList;
                if (list == null || list.Count == 0)
                    continue;
                var ours = new System.Collections.Generic.List<MagicaCloth2.ColliderComponent>();
                foreach (var c in list)
                    if (c && c.name.StartsWith(ColliderName, System.StringComparison.Ordinal))
                        ours.Add(c);
                if (ours.Count == 0 || ours.Count == list.Count)
                    continue;
                mc.SerializeData.colliderCollisionConstraint.colliderList = ours;
            }
        }

        private static void Warn(string key, string msg)
        {
            if (s_warned.Add(key))
                Jotunn.Logger.LogWarning("Rage armor: " + msg);
        }
    }

    /// <summary>
    /// Runs the cloak cloth's preparation around the game's
    /// <c>VisEquipment.SetupCloth</c>.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(VisEquipment), "SetupCloth")]
    internal static class RageClothSetupPatch
    {
        private static void Prefix(UnityEngine.GameObject item)
        {
            try { RageCloth.BeforeSetup(item); }
            catch (System.Exception e)
            { Jotunn.Logger.LogWarning("Rage armor: cloak cloth prefix: " + e.Message); }
        }

        private static void Postfix(UnityEngine.GameObject item)
        {
            try { RageCloth.AfterSetup(item); }
            catch (System.Exception e)
            { Jotunn.Logger.LogWarning("Rage armor: cloak cloth postfix: " + e.Message); }
        }
    }
}
