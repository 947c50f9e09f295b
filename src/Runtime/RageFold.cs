using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>One fold group: its turn about a pivot and its sink, each over its own window of the fold.</summary>
    internal sealed class FoldGroup
    {
        public string Name;
        public bool Fixed;
        public bool HasPivot;
        public float TurnDeg;
        public float Sink;
        public Vector3 Pivot;
        public bool Scales = true;
        public bool Slides = true;
        public Vector2 TurnWindow = new Vector2(0f, 1f);
        public Vector2 SinkWindow = new Vector2(0f, 1f);
    }

    /// <summary>A piece's fold: the shared turn, scale and slide, their timing, and its groups.</summary>
    internal sealed class FoldSpec
    {
        public Vector3 TurnCentre;
        public Vector3 ScalePivot;
        public Vector3 Slide;
        public bool BuiltIn;
        public Vector3 TurnAxis = Vector3.forward;
        public float Scale = 0.4f;
        public float OpenSeconds = 0.065f;
        public float FoldSeconds = 0.25f;
        public Vector2 ScaleWindow = new Vector2(0f, 1f);
        public Vector2 SlideWindow = new Vector2(0f, 1f);
        public List<FoldGroup> Groups = new List<FoldGroup>();
    }
}
