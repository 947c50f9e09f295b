/*
 * Plain data that describes fold animations, with no behaviour of its own. A FoldSpec holds a list
 * of FoldGroups plus shared turn, scale and slide settings and the open and fold durations. A
 * FoldModel pairs a mesh with its submesh materials, group names, per-vertex group entries and its
 * FoldSpec.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OlympianArsenal.Runtime
{
    /// <summary>Which vertices one fold rotation, scale or slide applies to.</summary>
    internal sealed class FoldGroup
    {
        public string Name;
        /// <summary>
        /// By default a group scales and slides, and both of its windows span the full range from 0
        /// to 1.
        /// </summary>
        public bool Scales = true;
        public bool Slides = true;
        public Vector2 TurnWindow = new Vector2(0f, 1f);
        public Vector2 SinkWindow = new Vector2(0f, 1f);
        public bool Fixed;
        public bool HasPivot;
        public Vector3 Pivot;
        public float TurnDeg;
        public float Sink;
    }

    /// <summary>
    /// Everything one fold shape is made of: which group turns, scales or slides, about which centres
    /// and by how much, and the per-use timings.
    /// </summary>
    internal sealed class FoldSpec
    {
        public bool BuiltIn;
        public List<FoldGroup> Groups = new List<FoldGroup>();
        public Vector3 TurnCentre;
        public Vector3 TurnAxis = Vector3.forward;
        public Vector3 ScalePivot;
        /// <summary>
        /// By default the shape scales to 0.4 about ScalePivot and turns about TurnCentre around
        /// the z axis.
        /// </summary>
        public float Scale = 0.4f;
        public Vector2 ScaleWindow = new Vector2(0f, 1f);
        public Vector3 Slide;
        public Vector2 SlideWindow = new Vector2(0f, 1f);
        public float OpenSeconds = 0.065f, FoldSeconds = 0.25f;
    }

    /// <summary>
    /// One folded item's geometry: its mesh, the materials of its submeshes, the group every vertex
    /// moves with and the spec describing the motion.
    /// </summary>
    internal sealed class FoldModel
    {
        public Mesh Mesh;
        public List<string> Materials;      // one per submesh, in mesh order
        public List<string> GroupNames;
        public List<int> VertexGroup;
        public FoldSpec Spec;
    }

}
