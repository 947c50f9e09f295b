namespace OlympianArsenal.Runtime
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection.Emit;
    using System.Runtime.CompilerServices;
    using BepInEx.Configuration;
    using Jotunn.Configs;
    using Jotunn.Entities;
    using Jotunn.Managers;
    using Jotunn.Utils;
    using UnityEngine;

    // --- The Mjolnir's model -----------------------------------------------------
    //
    // The hammer's shape, measured from its own geometry. Points are in the
    // haft's space: handle along +Y, striking faces along X, the thin edges
    // along Z.
    internal static class MjolnirModel
    {
        // Sub-mesh holding the leather wrap: left out when finding the
        // handle's bottom.
        public const string LeatherGroup = "OLY_MjolLeather";

        // One measurement of an asset's shape. Reads the mesh itself when it is
        // readable; returns the defaults otherwise. The vertices are mapped
        // through toHaft first.
        public static MjolnirDims Measure(Mesh mesh, List<string> names, Matrix4x4 toHaft)
        {
            MjolnirDims d = MjolnirDims.Default;
            if (mesh == null || !mesh.isReadable)
            {
                return d;
            }
            Vector3[] raw = mesh.vertices;
            if (raw == null || raw.Length == 0)
            {
                return d;
            }
            Vector3[] v = new Vector3[raw.Length];
            for (int i = 0; i < raw.Length; ++i)
            {
                v[i] = toHaft.MultiplyPoint3x4(raw[i]);
            }
            bool[] head = new bool[v.Length];
            bool[] noLeather = new bool[v.Length];
            for (int s = 0; s < mesh.subMeshCount; ++s)
            {
                bool leather = names != null && s < names.Count && names[s] == LeatherGroup;
                foreach (int i in mesh.GetTriangles(s))
                {
                    if (i < 0 || i >= v.Length)
                    {
                        continue;
                    }
                    head[i] = true;
                    if (!leather)
                    {
                        noLeather[i] = true;
                    }
                }
            }
            float seedHalf = 0f;
            float topY = float.NegativeInfinity;
            float botAny = float.PositiveInfinity;
            float botNoLeather = float.PositiveInfinity;
            for (int i = 0; i < v.Length; ++i)
            {
                if (!head[i])
                {
                    continue;
                }
                seedHalf = Mathf.Max(seedHalf, Mathf.Abs(v[i].x));
                topY = Mathf.Max(topY, v[i].y);
                botAny = Mathf.Min(botAny, v[i].y);
                if (noLeather[i])
                {
                    botNoLeather = Mathf.Min(botNoLeather, v[i].y);
                }
            }
            if (seedHalf <= 1e-4f || float.IsInfinity(topY))
            {
                return d;
            }
            float bottomY = float.PositiveInfinity;
            for (int i = 0; i < v.Length; ++i)
            {
                if (head[i] && Mathf.Abs(v[i].x) >= 0.5f * seedHalf)
                {
                    bottomY = Mathf.Min(bottomY, v[i].y);
                }
            }
            float bottomFor = float.IsInfinity(botNoLeather) ? botAny : botNoLeather;
            if (float.IsInfinity(bottomY) || bottomY >= topY || bottomFor >= bottomY)
            {
                return d;
            }
            // The head's depth from the points at or above its bottom; the
            // handle's radius from the points in a thin band about the origin.
            float depth = 0f;
            float throatR = 0f;
            float throatBand = 0.1f * (bottomY - bottomFor);
            for (int i = 0; i < v.Length; ++i)
            {
                if (!head[i])
                {
                    continue;
                }
                if (v[i].y >= bottomY)
                {
                    depth = Mathf.Max(depth, Mathf.Abs(v[i].z));
                }
                if (Mathf.Abs(v[i].y) <= throatBand)
                {
                    float r = new Vector2(v[i].x, v[i].z).magnitude;
                    throatR = Mathf.Max(throatR, r);
                }
            }
            // The head's underside: its lowest point close to the axis in X but
            // at least half the depth out in Z; the head's bottom when none is.
            float undersideY = float.PositiveInfinity;
            float axisHalf = 0.15f * seedHalf;
            float faceDepth = 0.5f * depth;
            for (int i = 0; i < v.Length; ++i)
            {
                if (head[i] && v[i].y >= bottomY && Mathf.Abs(v[i].x) <= axisHalf
                    && Mathf.Abs(v[i].z) >= faceDepth)
                {
                    undersideY = Mathf.Min(undersideY, v[i].y);
                }
            }
            if (float.IsInfinity(undersideY) || undersideY >= topY)
            {
                undersideY = bottomY;
            }
            return new MjolnirDims
            {
                HeadBottomY = bottomY,
                HeadTopY = topY,
                HalfWidth = seedHalf,
                HalfDepth = depth > 1e-4f ? depth : d.HalfDepth * seedHalf / d.HalfWidth,
                HandleRadius = throatR > 1e-4f && throatR < seedHalf
                    ? throatR
                    : d.HandleRadius * seedHalf / d.HalfWidth,
                PommelY = bottomFor,
                HeadUndersideY = undersideY,
                Measured = true,
            };
        }

        // Proportions off a renderer's bounds, for when the mesh cannot be
        // read: the top third is the head, which reads a little full, bounds
        // being the whole box.
        public static MjolnirDims FromBounds(Bounds b, Matrix4x4 toHaft)
        {
            float lo = float.PositiveInfinity;
            float hi = float.NegativeInfinity;
            float halfWidth = 0f;
            float halfDepth = 0f;
            for (int c = 0; c < 8; ++c)
            {
                Vector3 corner = new Vector3((c & 1) == 0 ? b.min.x : b.max.x,
                    (c & 2) == 0 ? b.min.y : b.max.y, (c & 4) == 0 ? b.min.z : b.max.z);
                Vector3 p = toHaft.MultiplyPoint3x4(corner);
                lo = Mathf.Min(lo, p.y);
                hi = Mathf.Max(hi, p.y);
                halfWidth = Mathf.Max(halfWidth, Mathf.Abs(p.x));
                halfDepth = Mathf.Max(halfDepth, Mathf.Abs(p.z));
            }
            if (!(hi > lo))
            {
                return MjolnirDims.Default;
            }
            float third = (hi - lo) / 3f;
            return new MjolnirDims
            {
                HeadBottomY = hi - third,
                HeadUndersideY = hi - third,
                HeadTopY = hi,
                HalfWidth = Mathf.Max(halfWidth, 0.05f),
                HalfDepth = Mathf.Max(halfDepth, 0.05f),
                HandleRadius = 0.03f,
                PommelY = lo,
                Measured = false,
            };
        }

        // A set of dimensions mapped through a uniform scale and a vertical
        // shift, so nothing is stretched.
        public static MjolnirDims Scaled(MjolnirDims d, float scale, float shiftY)
        {
            return new MjolnirDims
            {
                HeadBottomY = d.HeadBottomY * scale + shiftY,
                HeadTopY = d.HeadTopY * scale + shiftY,
                HalfWidth = d.HalfWidth * scale,
                HalfDepth = d.HalfDepth * scale,
                HandleRadius = d.HandleRadius * scale,
                PommelY = d.PommelY * scale + shiftY,
                HeadUndersideY = d.HeadUndersideY * scale + shiftY,
                Measured = d.Measured,
            };
        }
    }
}
