using System;
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The worn plate pieces' models, made swappable by a plate style.
    //
    // A style swaps a piece's mesh and its looks for a model of its own. A style's model is built
    // the first time it is selected or shown; a style that cannot be built keeps the base look.

    internal static class ArmorStyles
    {
        // builds a style's model, or returns null with the reason
        internal delegate Model Builder(out string why);
        internal sealed class Model
        {
            public Mesh Mesh;
            public string LookKey;
            public Bounds Bounds;
        }

        private sealed class Piece
        {
            public string Who;
            public Model Base;
            public Dictionary<string, Builder> Builders;
            public readonly Dictionary<string, Model> Built = new Dictionary<string, Model>();
        }

        private static readonly Dictionary<string, Piece> s_pieces = new Dictionary<string, Piece>();

        private static string s_style;              // null = base

        // the name of the base style
        internal static string BaseStyle = "";

        // The style a piece currently shows, or null for its base model.
        internal static string ShownStyle(string key)
        {
            return s_style != null && key != null && s_pieces.TryGetValue(key, out var p)
                && p.Built.TryGetValue(s_style, out var m) && m != null ? s_style : null;
        }

        internal static void Select(string style)
        {
            var next = string.IsNullOrEmpty(style) || style == BaseStyle ? null : style;
            var changed = next != s_style;
            s_style = next;
            foreach (var p in s_pieces.Values) ModelOf(p);
            if (!changed) return;
            Jotunn.Logger.LogInfo("armor plate style: " + (next ?? BaseStyle));
            ArmorLooks.Reshow();
        }

        internal static void Register(string key, string who, Model baseModel, Dictionary<string, Builder> builders)
        {
            // a piece with nothing to build ships no builders (its look is already its own)
            if (string.IsNullOrEmpty(key) || baseModel == null || !baseModel.Mesh || builders == null || builders.Count == 0) return;
            var piece = new Piece { Who = who, Base = baseModel, Builders = builders };
            s_pieces[key] = piece;
            if (s_style != null) ModelOf(piece);
        }

        // swaps a worn piece to the selected style's model, with its looks at the level
        internal static void Show(OlyArmorLook look, int lookLevel)
        {
            if (s_pieces.Count == 0 || !look || look.m_key == null
                || !s_pieces.TryGetValue(look.m_key, out var p)) return;
            var m = ModelOf(p);
            if ((look.StyleKey ?? look.m_key) == m.LookKey) return;
            var materials = QualityLooks.Get(m.LookKey, lookLevel);
            if (materials == null || !m.Mesh || look.m_renderers == null) return;
            bool any = false;
            for (var i = 0; i < look.m_renderers.Length; i++)
                if (look.m_renderers[i] is SkinnedMeshRenderer smr && smr)
                {
                    smr.sharedMesh = m.Mesh;
                    smr.localBounds = m.Bounds;
                    smr.sharedMaterials = materials;
                    any = true;
                }
            if (any) look.StyleKey = m.LookKey;
        }

        private static Model ModelOf(Piece p)
        {
            if (s_style == null) return p.Base;
            if (!p.Built.TryGetValue(s_style, out var m)) m = Build(p, s_style);
            return m ?? p.Base;
        }

        private static Model Build(Piece p, string style)
        {
            Model m = null;
            // no builder under a name is a miss, not a failure -- the piece simply has no styled model
            if (p.Builders.TryGetValue(style, out var build) && build != null)
            {
                string why = null;
                try { m = build(out why); }
                catch (Exception e) { m = null; why = e.GetType().Name + ": " + e.Message; }
                // a style only counts if the model AND its looks both exist
                if (m == null || !m.Mesh || string.IsNullOrEmpty(m.LookKey) || QualityLooks.Get(m.LookKey, 1) == null)
                {
                    m = null;
                    Jotunn.Logger.LogWarning("plate style \"" + style + "\" for " + p.Who + ": "
                        + (why ?? "it could not be built") + "; it keeps the \"" + BaseStyle + "\" look");
                }
            }
            p.Built[style] = m;
            return m;
        }
    }
}
