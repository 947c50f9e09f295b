/*
 * Puts a storm cloud over a player's transform. The cloud turns, bobs, rains and throws short
 * lightning flashes. Create builds the object once. LateUpdate then moves it to the owner each
 * frame, grows it in over GatherTime and casts a ray upward every quarter second to lower and
 * shrink it under a ceiling. After Dismiss it fades the cloud out and destroys it. Build tries
 * three looks in turn: soft lit particle puffs using a copied smoke material, then a see-through
 * mesh with a depth prepass, then a solid mesh using a copy of the hammer item's material.
 * Materials, the puff texture and the combined mesh are kept in statics and shared by every cloud,
 * while m_mat is a per-cloud copy destroyed with it.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace OlympianArsenal.Runtime;

public class ThorCloud : MonoBehaviour
{
    /// <summary>
    /// Cloud height above the head point when nothing is overhead. It is also the reference for
    /// scale: a cloud lowered to half this height is drawn at half size.
    /// </summary>
    private const float Height = 4f;
    /// <summary>
    /// Offset above the owner's position used as the head. The roof ray starts here, and the cloud
    /// and rain sit this far plus m_height above the owner.
    /// </summary>
    private const float HeadY = 1.9f;
    /// <summary>
    /// Length of the mesh cloud along its local x; CloudMesh spreads its nine lump pairs across it.
    /// </summary>
    private const float Width = 5f;

    private static readonly Color Slate = new Color(0.44f, 0.46f, 0.52f, 1f);
    private static readonly Color Ambient = new Color(0.07f, 0.075f, 0.09f, 1f);
    private static readonly Color Flash = new Color(0.45f, 0.62f, 0.9f, 1f);

    /// <summary>
    /// Radius of the rain's emission circle at full size. Place multiplies it by m_scale, using no
    /// less than 0.3 of it.
    /// </summary>
    private const float RainRadius = 2.4f;
    /// <summary>
    /// Seconds for the cloud to grow from nothing to full size. Flicker also uses it as the
    /// shortest gap between flashes.
    /// </summary>
    private const float GatherTime = 0.8f;
    /// <summary>
    /// Seconds the cloud takes to shrink away after Dismiss. Flicker also passes it to TintPuffs as
    /// the flash tint amount.
    /// </summary>
    private const float FadeTime = 0.6f;

    private static Mesh s_mesh;
    private const float Opacity = 0.85f;

    /// <summary>
    /// Built lazily and shared by every cloud. The cloud, see-through, depth and line materials are
    /// tried again on each call while still null; rain uses a searched flag instead.
    /// </summary>
    private static Material s_cloudMat, s_seeMat, s_depthMat, s_rainMat, s_lineMat;
    /// <summary>
    /// Set once RainMaterial has looked, found or not, so the weather scan runs at most once while
    /// these statics live.
    /// </summary>
    private static bool s_rainSearched;
    /// <summary>
    /// Defaults that BuildRain uses when no game rain is found; RainMaterial overwrites them from
    /// the game's rain particle.
    /// </summary>
    private static float s_rainSize = 0.06f, s_rainVelScale = 0.04f, s_rainLenScale = 1f;
    private static Color s_rainColor = new Color(0.8f, 0.85f, 0.95f, 0.8f);

    private Transform m_owner, m_cloud;
    private Material m_mat;
    private ParticleSystem m_rain;
    private LineRenderer m_line;
    /// <summary>
    /// m_dyingAt stays negative until Dismiss records when the fade began.
    /// </summary>
    private float m_born, m_dyingAt = -1f;
    /// <summary>
    /// m_flashEnd is zero whenever no flash is showing. m_nextRoof starts at zero, so the first
    /// LateUpdate runs Roof at once.
    /// </summary>
    private float m_nextRoof, m_nextFlash, m_flashEnd;
    /// <summary>
    /// Both are set by Roof: the height above HeadY and the size factor that go with the ceiling
    /// found.
    /// </summary>
    private float m_height = 4f, m_scale = 1f;
    private float m_spin;
    /// <summary>
    /// Shader property id, -1 until the first Build looks it up.
    /// </summary>
    private static int s_emissionColor = -1;

    private ParticleSystem m_puffs;
    /// <summary>
    /// Buffer for GetParticles, sized to the system's maximum. m_baseColors holds each puff's
    /// colour at emission, in the same order.
    /// </summary>
    private ParticleSystem.Particle[] m_parts;
    private Color32[] m_baseColors;
    /// <summary>
    /// Last tint amount applied, so repeated calls with the same amount do no work.
    /// </summary>
    private float m_tinted;
    private const int PuffCount = 70;
    private static readonly Color Belly = new Color(0.34f, 0.33f, 0.34f);
    private static readonly Color Tops = new Color(1f, 1f, 1f);
    private static readonly Color FlashTint = new Color(0.78f, 0.88f, 1f);

    private const float PuffAlpha = 0.9f;

    /// <summary>
    /// The shipped effects we borrow the puffs' smoke material from, if any
    /// are loaded yet.
    /// </summary>
    private static readonly string[] SmokeHosts =
    {
        "vfx_ImpDeath", "vfx_HealthUpgrade", "vfx_bow_fire",
        "vfx_frostarrow_hit", "vfx_smelter_addore", "fx_BonfireFlames_Low",
    };
    /// <summary>
    /// Searched flag and result for SoftMaterial. s_puffTex is rebuilt when Tune changes
    /// s_edgeSoft, which runs 0 to 1.
    /// </summary>
    private static Material s_softMat;
    private static bool s_softSearched;
    private static Texture2D s_puffTex;
    private static float s_edgeSoft = 1f;

    /// <summary>
    /// Returns null for a missing player, or after reporting the exception if building throws. The
    /// cloud starts at the player's position.
    /// </summary>
    public static ThorCloud Create(Transform player)
    {
        if (!player)
            return null;

        try
        {
            var go = new GameObject("OLY_ThorCloud")
            {
                transform = { position = player.position },
            };

            var cloud = go.AddComponent<ThorCloud>();
            cloud.m_owner = player;
            cloud.Build();
            return cloud;
        }
        catch (Exception e)
        {
            SE_OLY_ThorSet.WarnOnce("the storm cloud", e);
            return null;
        }
    }

    public void Dismiss()
    {
        // Calling this again keeps the first time, so the fade is never restarted.
        if (m_dyingAt < 0)
            m_dyingAt = Time.time;

        // The streaks have a life; don't wait for it.
        if (m_rain)
        {
            var emission = m_rain.emission;
            emission.enabled = false;
        }
    }

    /// <summary>
    /// CloudMaterial is fetched first because both the soft path's shadow caster and the solid
    /// fallback need it.
    /// </summary>
    private void Build()
    {
        if (s_emissionColor < 0)
            s_emissionColor = Shader.PropertyToID("_EmissionColor");

        m_born = Time.time;
        m_nextFlash = Time.time + UnityEngine.Random.Range(0.6f, 1.4f);

        // Place raises and scales this holder, so everything under it grows, shrinks and bobs
        // together.
        var holder = new GameObject("cloud") { layer = gameObject.layer };
        holder.transform.SetParent(transform, false);
        m_cloud = holder.transform;

        var shadowMat = CloudMaterial();
        // With soft puffs the mesh is used only to cast a shadow and m_mat stays null, so a flash
        // changes only the puff tint.
        if (BuildSoft(holder.transform))
        {
            // Ours is drawn in ordinary smoke drawcalls, which don't cast one.
            if (shadowMat)
            {
                var shadow = new GameObject("shadow") { layer = gameObject.layer };
                shadow.transform.SetParent(m_cloud, false);
                shadow.AddComponent<MeshFilter>().sharedMesh = CloudMesh();
                var sr = (MeshRenderer)shadow.AddComponent<MeshRenderer>();
                sr.sharedMaterial = shadowMat;
                sr.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
            BuildRest();
            return;
        }

        holder.AddComponent<MeshFilter>().sharedMesh = CloudMesh();
        var renderer = holder.AddComponent<MeshRenderer>();

        var fadeMat = SeeThroughMaterial();
        if (fadeMat && DepthMaterial())
        {
            // Two passes, in order: first one that only writes the cloud's
            // depth, so its own far side doesn't show through, then the
            // fading pass on top of it.
            m_mat = new Material(fadeMat);
            // Queue 2999 puts the depth pass before the blended pass at 3000, whatever the array
            // order.
            renderer.sharedMaterials = new Material[] { s_depthMat, m_mat };
            // The see-through renderer casts no shadow; a separate shadows-only copy below does
            // that.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            if (shadowMat)
            {
                var shadow = new GameObject("shadow") { layer = gameObject.layer };
                shadow.transform.SetParent(m_cloud, false);
                shadow.AddComponent<MeshFilter>().sharedMesh = CloudMesh();
                var shadowRenderer = (MeshRenderer)shadow.AddComponent<MeshRenderer>();
                shadowRenderer.sharedMaterial = shadowMat;
                shadowRenderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }
        else if (shadowMat)
        {
            // No way to see through it; solid only.
            m_mat = new Material(shadowMat);
            renderer.sharedMaterial = m_mat;
            renderer.shadowCastingMode = ShadowCastingMode.On;
        }

        BuildRest();
    }

    private void BuildRest()
    {
        // The rain hangs from the root, not the scaled holder. It turns with the spin but isn't
        // shrunk by the gather; Place sizes its radius from m_scale instead.
        m_rain = BuildRain(transform);

        // The bolt sits under the holder in local space, so it scales and bobs with the cloud.
        var flicker = new GameObject("flicker");
        flicker.transform.SetParent(m_cloud, false);
        m_line = flicker.AddComponent<LineRenderer>();
        m_line.useWorldSpace = false;
        // Seven points: two fixed ends and five jittered ones between.
        m_line.positionCount = 7;
        m_line.widthMultiplier = 0.05f;
        m_line.numCapVertices = 1;
        m_line.startColor = m_line.endColor = new Color(0.8f, 0.92f, 1f, 1f);
        m_line.shadowCastingMode = ShadowCastingMode.Off;
        m_line.receiveShadows = false;
        m_line.sharedMaterial = LineMaterial();
        m_line.enabled = false;

        // Places the cloud at its 0.01 minimum scale, so it starts small rather than full size.
        Place(0f);
    }

    /// <summary>
    /// Runs after Update, so the cloud follows the owner's position for this frame.
    /// </summary>
    private void LateUpdate()
    {
        try
        {
            if (!m_owner)
            {
                Destroy(gameObject);
                return;
            }

            transform.position = m_owner.position;

            var now = Time.time;
            // open goes from 0 to 1 over GatherTime. close stays 1 until Dismiss, then falls to 0
            // over FadeTime; for example, 0.3 s after Dismiss it is 1 - 0.5 = 0.5.
            var open = Mathf.Clamp01((now - m_born) / GatherTime);
            var close = m_dyingAt < 0 ? 1f : 1f - Mathf.Clamp01((now - m_dyingAt) / FadeTime);

            // Destruction waits for a Dismiss; a cloud that was never dismissed stays.
            if (m_dyingAt >= 0f && close <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            if (now >= m_nextRoof)
            {
                m_nextRoof = now + 0.25f;
                Roof();
            }

            // SmoothStep eases the growth. At open 0.25 it gives 0.156, at 0.5 it gives 0.5, then
            // it is multiplied by the fade.
            Place(Mathf.SmoothStep(0f, 1f, open) * close);
            Flicker(now);
        }
        catch (Exception e)
        {
            // Any failure removes the cloud, rather than throwing again on every frame.
            SE_OLY_ThorSet.WarnOnce("the storm cloud", e);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// k is the 0 to 1 growth and fade factor. The cloud's scale is m_scale × k, floored at 0.01;
    /// for example, m_scale 0.5 and k 0.5 give 0.25.
    /// </summary>
    private void Place(float k)
    {
        // The spin goes on the root at 6 degrees per second, so the cloud, bolt and rain emitter
        // turn together.
        m_spin += Time.deltaTime * 6f;
        transform.rotation = Quaternion.Euler(0f, m_spin, 0f);

        var scale = Mathf.Max(0.01f, m_scale * k);
        // Bobs ±0.08 on a slow sine. The rain below is held still and doesn't bob.
        m_cloud.localPosition = new Vector3(0f, HeadY + m_height + Mathf.Sin(Time.time * 0.7f) * 0.08f, 0f);
        m_cloud.localScale = new Vector3(scale, scale, scale);

        if (m_rain)
        {
            m_rain.transform.localPosition = new Vector3(0f, HeadY + m_height - 0.1f, 0f);

            // BuildRain makes drops fall at 14 per second, so lifetime is distance over 14. At
            // full height that is (1.9 + 4) / 14 ≈ 0.42 s, with a 0.15 s floor.
            var main = m_rain.main;
            // Each drop lives long enough to fall from the cloud to the ground.
            main.startLifetime = Mathf.Max(0.15f, (HeadY + m_height) / 14f);

            var shape = m_rain.shape;
            // For example, m_scale 0.3 gives a radius of 2.4 × 0.3 = 0.72.
            shape.radius = RainRadius * Mathf.Max(0.3f, m_scale);
        }
    }

    private void Roof()
    {
        // Casts up from head height for Height + 1.5 = 5.5, ignoring triggers. A hit keeps the
        // cloud 0.9 below the ceiling and at least 0.5 above the head, scaled in proportion. A
        // ceiling 3.9 up gives height 3.0 and scale 0.75. A ceiling 1.0 up gives 0.5, and scale
        // clamps to 0.3. A ceiling 5.4 up gives 4.5, with scale clamped to 1.
        if (Physics.Raycast(
                m_owner.position + Vector3.up * HeadY,
                Vector3.up,
                out var hit,
                Height + 1.5f,
                Targeting.LineOfSightMask,
                QueryTriggerInteraction.Ignore))
        {
            m_height = Mathf.Max(0.5f, hit.distance - 0.9f);
            m_scale = Mathf.Clamp(m_height / Height, 0.3f, 1f);
        }
        else
        {
            m_height = Height;
            m_scale = 1f;
        }
    }

    /// <summary>
    /// Ends a flash whose time is up first, then maybe starts a new one; both can happen on the
    /// same frame.
    /// </summary>
    private void Flicker(float t)
    {
        // A flash is showing: this puts back the ambient glow, hides the bolt and clears the puff
        // tint.
        if (m_flashEnd > 0f && t >= m_flashEnd)
        {
            m_flashEnd = 0f;
            if (m_mat)
                m_mat.SetColor(s_emissionColor, Ambient);
            // The glow on the puffs themselves goes with it; see TintPuffs.
            if (m_line)
                m_line.enabled = false;
            TintPuffs(0f);
        }

        // No new flashes once dismissed, though one already showing still ends above.
        if (m_dyingAt >= 0f || t < m_nextFlash)
            return;

        // The next flash comes 0.8 to 2.5 s from now, and this one lasts 0.06 to 0.12 s.
        m_nextFlash = t + UnityEngine.Random.Range(GatherTime, 2.5f);
        m_flashEnd = t + UnityEngine.Random.Range(0.06f, 0.12f);

        if (m_mat)
            m_mat.SetColor(s_emissionColor, Flash);
        // Moves the puff colours 60% of the way toward FlashTint.
        TintPuffs(FadeTime);

        if (!m_line)
            return;

        // Straight through, from one edge to another, a bend threaded in;
        // the two ends stay fixed so it can't reach the ground.
        var a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        // The start is 1.6 from the centre at angle a and 0.4 down. The end is nearly opposite, at
        // angle a + π + 0.6, 1.4 out and 0.42 down, both in the holder's local space.
        var start = new Vector3(Mathf.Cos(a), -0.25f, Mathf.Sin(a)) * 1.6f;
        var end = new Vector3(-Mathf.Cos(a + 0.6f), -0.3f, -Mathf.Sin(a + 0.6f)) * 1.4f;
        for (var i = 0; i < m_line.positionCount; i++)
        {
            // Runs from 0 to 1 in sixths across the seven points.
            var along = i / (float)(m_line.positionCount - 1);
            var p = Vector3.Lerp(start, end, along);
            // Inner points shift up to 0.25 sideways and -0.12 to 0.05 vertically, mostly
            // downward.
            if (i > 0 && i < m_line.positionCount - 1)
                p += new Vector3(
                    UnityEngine.Random.Range(-0.25f, 0.25f),
                    UnityEngine.Random.Range(-0.12f, 0.05f),
                    UnityEngine.Random.Range(-0.25f, 0.25f));
            m_line.SetPosition(i, p);
        }

        m_line.enabled = true;
    }

    private void OnDestroy()
    {
        // Only m_mat belongs to this cloud; the shared static materials, texture and mesh stay.
        if (m_mat)
            Destroy(m_mat);
    }

    /// <summary>
    /// Many soft sheets read as one soft thing. Each emit carries its
    /// own size, lift, colour and tilt, so no two are alike.
    /// </summary>
    private bool BuildSoft(Transform cloud)
    {
        // Returns false before creating anything when there's no soft material, so Build falls
        // back to the mesh. The puffs are emitted once, live almost forever and are then only
        // recoloured by TintPuffs.
        var mat = SoftMaterial();
        if (!mat)
            return false;

        var holder = new GameObject("puffs");
        var effectLayer = LayerMask.NameToLayer("effect");
        // Uses the "effect" layer when the project has one, else the cloud's own layer.
        holder.layer = effectLayer >= 0 ? effectLayer : gameObject.layer;
        // Off until configured, or they emit once on their own first.
        holder.SetActive(false);
        holder.transform.SetParent(cloud, false);

        var ps = holder.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.playOnAwake = false;
        main.loop = true;
        main.duration = 10f;
        main.startSpeed = 0f;
        main.gravityModifier = 0f;
        // Eight spare slots above the 70 puffs emitted.
        main.maxParticles = PuffCount + 8;
        // Local space with hierarchy scaling, so the puffs follow, turn and scale with the holder.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;

        var emission = ps.emission;
        // Emission and shape are off, so only the manual Emit calls below create puffs.
        emission.enabled = false;
        var shape = ps.shape;
        shape.enabled = false;

        var spin = ps.rotationOverLifetime;
        spin.enabled = true;
        // Each puff drifts in rotation by up to 6 degrees per second either way.
        spin.z = new ParticleSystem.MinMaxCurve(-6f * Mathf.Deg2Rad, 6f * Mathf.Deg2Rad);

        var r = holder.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        // Sorted by distance so the overlapping translucent sheets blend back to front.
        r.sortMode = ParticleSystemSortMode.Distance;
        r.minParticleSize = 0f;
        // A large cap so near puffs aren't limited in screen size.
        r.maxParticleSize = 50f;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.sharedMaterial = mat;

        holder.SetActive(true);
        ps.Play();

        // A fixed seed, so every cloud gets the same puff layout.
        var rng = new System.Random(11);
        float R(float lo, float hi) => lo + (float)rng.NextDouble() * (hi - lo);

        for (var i = 0; i < PuffCount; i++)
        {
            // Spread out flat, wider than deep, lower toward the edges.
            var ang = R(0f, Mathf.PI * 2f);
            // Clustered toward the middle, so from a distance it reads as
            // one coherent cloud.
            var edge = Mathf.Sqrt((float)rng.NextDouble());
            // Height runs up to HeadY at the centre and up to half of that at the rim.
            var up = R(0f, HeadY) * (1f - 0.5f * edge);
            // 1.5 to 2.6 across, up to 35% smaller at the top; at up = HeadY the factor is 0.65.
            var size = R(1.5f, 2.6f) * (1f - 0.35f * up / HeadY);
            // Dark belly below, bright tops above.
            var color = Color.Lerp(Belly, Tops, Mathf.Clamp01((up + 0.1f) / (HeadY + 0.6f)));

            // Not fully opaque: the puffs blend into each other.
            color.a = PuffAlpha;

            ps.Emit(new ParticleSystem.EmitParams
            {
                position = new Vector3(Mathf.Cos(ang) * edge * 2.3f, up + size * 0.25f, Mathf.Sin(ang) * edge * 1.7f),
                velocity = Vector3.zero,
                startSize = size,
                startLifetime = 100000f,
                startColor = color,
                rotation = R(0f, 360f),
            }, 1);
        }

        m_puffs = ps;
        // TintPuffs relies on GetParticles returning the puffs in this same order.
        m_parts = new ParticleSystem.Particle[main.maxParticles];
        var n = ps.GetParticles(m_parts);
        m_baseColors = new Color32[n];
        for (var i = 0; i < n; i++)
            m_baseColors[i] = m_parts[i].startColor;

        return true;
    }

    /// <summary>
    /// k of 0 restores the base colours and 1 gives full FlashTint; alpha always stays the puff's
    /// own.
    /// </summary>
    private void TintPuffs(float k)
    {
        if (!m_puffs || m_baseColors == null || Mathf.Approximately(k, m_tinted))
            return;

        m_tinted = k;
        var n = m_puffs.GetParticles(m_parts);
        // Bounded by both counts, in case the live particle count differs from what was captured.
        for (var i = 0; i < n && i < m_baseColors.Length; i++)
        {
            var c = (Color)m_baseColors[i];
            var tinted = Color.Lerp(c, FlashTint, k);
            tinted.a = c.a;
            m_parts[i].startColor = tinted;
        }
        m_puffs.SetParticles(m_parts, n);
    }

    /// <summary>
    /// For trying values in game: `sphere` sets the soft material's
    /// light-normal factor, `soft` the puffs' edge softness, which rebuilds
    /// the puff texture.
    /// </summary>
    internal static string Tune(float? sphere, float? soft)
    {
        var mat = SoftMaterial();
        if (!mat)
            return "no soft cloud material";

        if (sphere.HasValue && mat.HasProperty("_LightNormalFactor"))
            mat.SetFloat("_LightNormalFactor", sphere.Value);

        if (soft.HasValue)
        {
            s_edgeSoft = Mathf.Clamp01(soft.Value);
            // A fresh shape to try; the puffs themselves carry on.
            if (s_puffTex) UnityEngine.Object.Destroy(s_puffTex);
            s_puffTex = null;
            mat.SetTexture("_MainTex", PuffTexture());
        }

        // Reports the material's current factor, or "(none)" when its shader lacks the property.
        var shading = mat.HasProperty("_LightNormalFactor")
            ? mat.GetFloat("_LightNormalFactor").ToString("0.##")
            : "(none)";

        return $"sphere shading {shading}, edge softness {s_edgeSoft:0.##}";
    }

    /// <summary>
    /// A copy of the shipped smoke's own lit particle material, with our own
    /// puff texture.
    /// </summary>
    private static Material SoftMaterial()
    {
        // The flag is set before searching, so a miss or an exception isn't retried. A null result
        // makes BuildSoft fall back.
        if (s_softSearched)
            return s_softMat;

        s_softSearched = true;

        try
        {
            foreach (var name in SmokeHosts)
            {
                var host = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (!host)
                    continue;

                // The first particle renderer whose shader is the lit
                // particles one.
                foreach (var r in host.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    var mat = r ? r.sharedMaterial : null;
                    if (!mat || !mat.shader || mat.shader.name.IndexOf("Lit Particles", StringComparison.Ordinal) < 0)
                        continue;

                    // A copy, so replacing the texture doesn't alter the host effect. The hide
                    // flag keeps it through unused-asset unloads.
                    s_softMat = new Material(mat)
                    {
                        name = "OLY_ThorCloud_soft",
                        hideFlags = HideFlags.DontUnloadUnusedAsset,
                    };
                    // Our own puff shape in place of theirs.
                    s_softMat.SetTexture("_MainTex", PuffTexture());
                    Jotunn.Logger.LogInfo($"Power of Thor: the storm cloud's puffs use '{mat.name}' ({mat.shader.name}) from {name}/{r.name}");
                    return s_softMat;
                }
            }

            Jotunn.Logger.LogInfo("Power of Thor: no lit smoke material found; the storm cloud is the solid one");
        }
        catch (Exception e)
        {
            SE_OLY_ThorSet.WarnOnce("finding the cloud's smoke material", e);
        }

        return null;
    }

    /// <summary>
    /// Soft, irregular: the round silhouette shows through otherwise.
    /// </summary>
    private static Texture2D PuffTexture()
    {
        if (s_puffTex)
            return s_puffTex;

        const int S = 128;
        var px = new Color32[S * S];
        // s_edgeSoft of 1 gives fade 0.9 and density 0.75, while 0 gives 1.6 and 1 for harder,
        // fuller sheets.
        var fade = Mathf.Lerp(1.6f, PuffAlpha, s_edgeSoft);
        var min = Mathf.Lerp(1f, 0.75f, s_edgeSoft);
        var freq = new[] { 4f, 8f, 16f, 32f };
        var amp = new[] { 0.5f, 0.25f, 0.15f, 0.1f };
        for (var y = 0; y < S; y++)
        for (var x = 0; x < S; x++)
        {
            var u = x / (float)(S - 1);
            var v = y / (float)(S - 1);
            var cx = u * 2f - 1f;
            var cy = v * 2f - 1f;
            var r = Mathf.Sqrt(cx * cx + cy * cy);

            // Four Perlin octaves whose weights sum to 1, each shifted by its own offset. (n -
            // 0.5) × 1.4 then pushes the edge in or out by up to 0.7.
            var n = 0f;
            for (var o = 0; o < freq.Length; o++)
                n += amp[o] * Mathf.PerlinNoise(u * freq[o] + 17.3f * (o + 1), v * freq[o] + 41.9f * (o + 1));

            // At the centre with neutral noise and softness 1: clamp(0.9)^1.3 ≈ 0.872, times 0.75
            // ≈ 0.65 alpha.
            var a = r >= 1f
                ? 0f
                : Mathf.Pow(Mathf.Clamp01((1f - r) * fade + (n - 0.5f) * 1.4f), 1.3f) * min;
            // Ramps alpha to zero across the outer sixth of the radius (r above 5/6), so the rim
            // has no hard edge.
            a *= Mathf.Clamp01((1f - r) * 6f);

            px[y * S + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
        }

        var tex = new Texture2D(S, S, TextureFormat.RGBA32, true) { name = "OLY_ThorCloud_puff" };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        tex.SetPixels32(px);
        // Builds the mipmaps and drops the CPU copy; the texture can't be read back afterwards.
        tex.Apply(true, true);
        s_puffTex = tex;
        return tex;
    }

    /// <summary>
    /// One solid cloud, banked above and thinned at its sides; one piece, so
    /// the whole hangs and spins together.
    /// </summary>
    private static Mesh CloudMesh()
    {
        // Nine lump pairs plus six top lumps, 24 spheres in all, merged into one submesh. Seed
        // 4242 makes the shape the same every time.
        if (s_mesh)
            return s_mesh;

        // Built from a primitive sphere's mesh, so the shape can be tuned here.
        var prim = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        var sphere = prim.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.DestroyImmediate(prim);

        var rng = new System.Random(4242);
        var parts = new System.Collections.Generic.List<CombineInstance>();
        float R(float lo, float hi) => lo + (float)rng.NextDouble() * (hi - lo);

        const float Half = Width / 2f;
        // The primitive sphere is 1 across, so a scale of 2r gives radius r. squash flattens it
        // vertically, and each one gets a random yaw.
        void Puff(Vector3 local, float r, float squash) =>
            parts.Add(new CombineInstance
            {
                mesh = sphere,
                transform = Matrix4x4.TRS(
                    local,
                    Quaternion.Euler(0f, R(0f, 360f), 0f),
                    new Vector3(2f * r, 2f * r * squash, 2f * r)),
            });

        // Two rows of lumps along its length, bigger toward the middle...
        for (var i = 0; i < 9; i++)
        {
            // z runs from -2 to 2 in steps of 0.5. mid is 1 at the centre and 0.2 at the ends, so
            // lumps run about 1.05 in the middle and 0.65 at the ends.
            var z = -Half + 0.5f + (Width - 1f) * i / 8f;
            var mid = 1f - Mathf.Abs(z) / Half;
            var lump = Mathf.Lerp(0.55f, 1.05f, mid) * R(0.9f, 1.08f);
            // A front row set back 0.2 to 0.6 and a back row 0.3 to 0.8 forward, across the mesh's
            // depth.
            Puff(new Vector3(z, lump * 0.45f, R(-0.6f, -0.2f)), lump, 0.8f);
            Puff(new Vector3(z + R(-0.2f, 0.2f), lump * 0.45f, R(0.3f, 0.8f)), lump * R(0.8f, 1f), 0.8f);
        }

        // ...and a few small ones on top, so the top isn't one smooth dome.
        for (var i = 0; i < 6; i++)
        {
            // Within the middle 55% of the half-length, 1 to 1.35 up, with radius 0.55 to 0.85 and
            // squash 0.9.
            var z = R(-Half * 0.55f, Half * 0.55f);
            var r = R(0.55f, Opacity);
            Puff(new Vector3(z, 1f + R(0f, 0.35f), R(-0.4f, 0.4f)), r, PuffAlpha);
        }

        // 32-bit indices, so the merged vertex count isn't limited to 16-bit indexing.
        var mesh = new Mesh { name = "OLY_ThorCloud", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.CombineMeshes(parts.ToArray(), true, true);
        mesh.RecalculateBounds();
        mesh.UploadMeshData(false);
        s_mesh = mesh;
        return mesh;
    }

    /// <summary>
    /// A copy of the hammer's own material; colour and glow are the cloud's.
    /// </summary>
    private static Material CloudMaterial()
    {
        if (s_cloudMat)
            return s_cloudMat;

        Material src = null;
        // Null when ObjectDB isn't ready or the item lacks a mesh renderer. Nothing is cached
        // then, so later clouds try again.
        var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("OLY_Mjolnir") : null;
        var renderer = item ? item.GetComponentInChildren<MeshRenderer>(true) : null;
        if (renderer)
            src = renderer.sharedMaterial;
        // Without the hammer there's nothing to copy from.
        if (!src)
            return null;

        // Its own surface isn't metal; don't inherit one of its other effects
        var mat = new Material(src)
        {
            name = "OLY_ThorCloud_mat",
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        // The white map and flat Slate colour give an even surface. The white emission map lets
        // _EmissionColor alone set the glow that Flicker changes.
        mat.SetTexture("_MainTex", Texture2D.whiteTexture);
        mat.SetTexture("_BumpMap", null);
        mat.SetTexture("_MetallicGlossMap", null);
        mat.SetColor("_Color", Slate);
        mat.SetFloat("_Metallic", 0f);
        mat.SetFloat("_Glossiness", 0.05f);
        mat.SetFloat("_MetalGloss", 0.05f);
        mat.SetTexture("_EmissionMap", Texture2D.whiteTexture);
        mat.SetColor("_EmissionColor", Ambient);
        mat.EnableKeyword("_EMISSION");
        s_cloudMat = mat;
        return mat;
    }

    /// <summary>
    /// A Standard material set up for alpha blending, so the cloud can be
    /// seen through.
    /// </summary>
    private static Material SeeThroughMaterial()
    {
        if (s_seeMat)
            return s_seeMat;

        Shader shader = null;
        // Takes the Standard shader from a loaded prefab's renderers when one uses it, else looks
        // it up by name.
        var host = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("KnifeSkollAndHati");
        foreach (var r in host ? host.GetComponentsInChildren<Renderer>(true) : new Renderer[0])
        {
            if (r && r.sharedMaterial && r.sharedMaterial.shader && r.sharedMaterial.shader.name == "Standard")
            {
                shader = r.sharedMaterial.shader;
                break;
            }
        }
        if (!shader)
            shader = Shader.Find("Standard");
        if (!shader)
            return null;

        var mat = new Material(shader)
        {
            name = "OLY_ThorCloud_fade",
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };

        // These settings match the Standard shader's Fade mode: blended by source alpha, no depth
        // writes, transparent queue.
        mat.SetFloat("_Mode", 2f);
        mat.SetOverrideTag("RenderType", "Transparent");
        mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        mat.SetInt("_ZWrite", 0);
        mat.DisableKeyword("_ALPHATEST_ON");
        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        mat.EnableKeyword("_ALPHABLEND_ON");
        mat.EnableKeyword("_EMISSION");
        mat.renderQueue = 3000;

        // Slate at 0.85 alpha.
        mat.SetColor("_Color", new Color(Slate.r, Slate.g, Slate.b, Opacity));
        mat.SetFloat("_Metallic", 0f);
        mat.SetFloat("_Glossiness", 0.05f);
        mat.SetTexture("_EmissionMap", Texture2D.whiteTexture);
        mat.SetColor("_EmissionColor", Ambient);
        mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;

        s_seeMat = mat;
        return mat;
    }

    /// <summary>
    /// The see-through material made invisible and writing depth: it runs
    /// first, and the blended pass after it.
    /// </summary>
    private static Material DepthMaterial()
    {
        if (s_depthMat)
            return s_depthMat;

        var src = SeeThroughMaterial();
        if (!src)
            return null;

        var mat = new Material(src)
        {
            name = "OLY_ThorCloud_depth",
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };

        // Zero alpha with the same blending draws nothing visible but still fills depth. The
        // blended pass at 3000 then shows only the nearest surface.
        mat.SetColor("_Color", new Color(Slate.r, Slate.g, Slate.b, 0f));
        mat.SetColor("_EmissionColor", Color.black);
        mat.SetInt("_ZWrite", 1);
        mat.renderQueue = 2999;

        s_depthMat = mat;
        return mat;
    }

    private static Material LineMaterial()
    {
        if (s_lineMat)
            return s_lineMat;

        // Used both by the lightning bolt and as the rain's fallback; null if the shader can't be
        // found.
        var shader = Shader.Find("Sprites/Default");
        if (!shader)
            return null;

        var mat = new Material(shader)
        {
            name = "OLY_ThorCloud_flicker",
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };

        s_lineMat = mat;
        return mat;
    }

    /// <summary>
    /// The game's own rain material, from the first rain or thunder weather
    /// that has a stretched rain particle, along with its size, colour and
    /// stretch settings.
    /// </summary>
    private static Material RainMaterial()
    {
        if (s_rainSearched)
            return s_rainMat;

        s_rainSearched = true;

        try
        {
            var env = EnvMan.instance;
            // Returns with the searched flag already set, so a missing EnvMan is not retried.
            if (env == null)
                return null;

            foreach (var weather in env.m_environments)
            {
                if (weather == null || weather.m_psystems == null)
                    continue;

                var nm = weather.m_name ?? "";
                if (nm.IndexOf("rain", StringComparison.OrdinalIgnoreCase) < 0
                    && nm.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                foreach (var psys in weather.m_psystems)
                {
                    if (!psys)
                        continue;

                    foreach (var r in psys.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        var mat = r ? r.sharedMaterial : null;
                        if (!mat)
                            continue;

                        // The renderer or its material must be named rain, and
                        // it must be a stretched particle.
                        if (r.name.IndexOf("rain", StringComparison.OrdinalIgnoreCase) < 0
                            && mat.name.IndexOf("rain", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        if (r.renderMode != ParticleSystemRenderMode.Stretch)
                            continue;

                        s_rainMat = mat;
                        var ps = r.GetComponent<ParticleSystem>();
                        if (ps)
                        {
                            var m = ps.main;
                            var size = m.startSize;
                            // A constant size, the upper of two constants, or else the size
                            // multiplier, never below 0.02.
                            s_rainSize = Mathf.Max(0.02f, size.mode == ParticleSystemCurveMode.Constant ? size.constant
                                : size.mode == ParticleSystemCurveMode.TwoConstants ? size.constantMax
                                : m.startSizeMultiplier);

                            // The drops' colour, with at least half alpha.
                            var c = m.startColor.mode == ParticleSystemGradientMode.Color
                                ? m.startColor.color : m.startColor.colorMax;
                            s_rainColor = new Color(c.r, c.g, c.b, Mathf.Max(0.5f, c.a));
                        }

                        s_rainVelScale = r.velocityScale;
                        s_rainLenScale = r.lengthScale;

                        Jotunn.Logger.LogInfo(
                            $"Power of Thor: the storm cloud's rain uses '{mat.name}' ({weather.m_name} / {r.name}): " +
                            $"size {s_rainSize:0.###}, colour {s_rainColor}, velocity scale {s_rainVelScale:0.###}, " +
                            $"length scale {s_rainLenScale:0.###}");
                        return s_rainMat;
                    }
                }
            }

            Jotunn.Logger.LogInfo("Power of Thor: no rain material found in the weathers; the cloud's rain is plain streaks");
        }
        catch (Exception e)
        {
            SE_OLY_ThorSet.WarnOnce("finding the rain", e);
        }

        return null;
    }

    private static ParticleSystem BuildRain(Transform parent)
    {
        var go = new GameObject("rain");
        // Built inactive and set up fully before it is switched on and played.
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        // Turned 90 degrees about x so the circle emitter lies flat.
        go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

        var ps = go.AddComponent<ParticleSystem>();

        var main = ps.main;
        main.loop = true;
        main.playOnAwake = true;
        // Drops start from rest; the velocity module moves them.
        main.startSpeed = 0f;
        var mat = RainMaterial();
        // A fraction of the game's rain size.
        main.startSize = Mathf.Clamp(s_rainSize * 0.12f, 0.03f, 0.15f);
        // Place replaces this each frame with the lifetime for the current height.
        main.startLifetime = 0.42f;
        main.startColor = new Color(s_rainColor.r, s_rainColor.g, s_rainColor.b, s_rainColor.a * 0.8f);
        // At 320 per second for up to about 0.42 s, some 134 drops are alive, well under this cap.
        main.maxParticles = 700;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = RainRadius;
        shape.radiusThickness = 1f;

        // Straight down in world space, with a little sideways drift.
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        // World space, so the root's spin doesn't swirl the drops: 14 down with a 0.6 drift along
        // x.
        vel.space = ParticleSystemSimulationSpace.World;
        vel.x = new ParticleSystem.MinMaxCurve(-0.6f);
        vel.y = new ParticleSystem.MinMaxCurve(-14f);
        vel.z = new ParticleSystem.MinMaxCurve(0f);

        var rate = ps.emission;
        rate.rateOverTime = 320f;

        var r = go.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Stretch;
        // Floors of 0.03 and 1 keep the streaks visibly stretched.
        r.velocityScale = Mathf.Max(0.03f, s_rainVelScale);
        r.lengthScale = Mathf.Max(1f, s_rainLenScale);
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        // Falls back to the bolt's sprite material when no game rain was found.
        r.sharedMaterial = mat ? mat : LineMaterial();

        go.SetActive(true);
        ps.Play();

        return ps;
    }
}
