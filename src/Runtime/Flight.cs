using System;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The settings of one flight: its aim and distance to the target, arrival, speed and timing, pose, and the
    // callbacks it runs on the way and at its end.
    internal sealed class Flight
    {
        public string Name = "flight";
        public float ArriveDistance = 1.6f;
        public float NearEnough = 3f;
        public float Speed = 20f;
        public float Timeout = 6f;
        public float Lean = 45f;
        public bool GrapplingPose = true;
        public float SoftLanding = 4f;
        public float FallProtection = 10f;
        public float EaseIn = 6f;
        public float RampFrom = 0.6f;
        public float RampUp = 0.15f;
        public Func<Vector3, Vector3> Aim;
        public Func<Vector3, float> Distance;
        public bool KeepFacing;
        public bool IgnoreVehicles;
        public bool FromWater;
        public float LeanBack;
        public float CameraFov;
        public Func<bool> StillValid;
        public Action<Player, FlightEnd> OnEnd;
        public Func<Player, Vector3, bool> OnStep;
    }
}
