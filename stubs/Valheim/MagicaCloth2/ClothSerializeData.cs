// Stand-in for MagicaCloth2's ClothSerializeData: the cloth's settings (kept; only the build reads them).
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    /// <summary>
    /// This stub keeps only a small part of MagicaCloth2's settings. Import copies just these
    /// fields, and the real class has many more constraints and options.
    /// </summary>
    [System.Serializable]
    public class ClothSerializeData
    {
        public enum PaintMode
        {
            Manual,
            Texture_Fixed_Move,
            Texture_Fixed_Move_Limit
        }

        public ClothProcess.ClothType clothType = ClothProcess.ClothType.MeshCloth;
        public List<Renderer> sourceRenderers = new List<Renderer>();
        public PaintMode paintMode = PaintMode.Manual;
        public List<Texture2D> paintMaps = new List<Texture2D>();
        public List<Transform> rootBones = new List<Transform>();
        public ReductionSettings reductionSetting = new ReductionSettings();
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new ColliderCollisionConstraint.SerializeData();
        public CurveSerializeData radius = new CurveSerializeData(0.02f);
        public float gravity = 5f;
        public CurveSerializeData damping = new CurveSerializeData(0.05f);
        public AngleConstraint.RestorationSerializeData angleRestorationConstraint = new AngleConstraint.RestorationSerializeData();
        public AngleConstraint.LimitSerializeData angleLimitConstraint = new AngleConstraint.LimitSerializeData();
        public InertiaConstraint.SerializeData inertiaConstraint = new InertiaConstraint.SerializeData();
        public WindParams wind = new WindParams();

        /// <summary>Copies the settings (not the renderers, paint maps or bones unless deep) from another cloth.</summary>
        public void Import(ClothSerializeData src, bool deepCopy = false)
        {
            if (src == null) return;
            clothType = src.clothType;
            paintMode = src.paintMode;
            if (deepCopy)
            {
                sourceRenderers = new List<Renderer>(src.sourceRenderers);
                paintMaps = new List<Texture2D>(src.paintMaps);
                rootBones = new List<Transform>(src.rootBones);
            }
            reductionSetting = new ReductionSettings { simpleDistance = src.reductionSetting.simpleDistance, shapeDistance = src.reductionSetting.shapeDistance };
            colliderCollisionConstraint = new ColliderCollisionConstraint.SerializeData
            {
                mode = src.colliderCollisionConstraint.mode,
                colliderList = new List<ColliderComponent>(src.colliderCollisionConstraint.colliderList)
            };
            radius = new CurveSerializeData(src.radius.value);
            gravity = src.gravity;
            damping = new CurveSerializeData(src.damping.value);
            angleRestorationConstraint = new AngleConstraint.RestorationSerializeData
            {
                useAngleRestoration = src.angleRestorationConstraint.useAngleRestoration,
                stiffness = new CurveSerializeData(src.angleRestorationConstraint.stiffness.value)
            };
            angleLimitConstraint = new AngleConstraint.LimitSerializeData
            {
                useAngleLimit = src.angleLimitConstraint.useAngleLimit,
                limitAngle = new CurveSerializeData(src.angleLimitConstraint.limitAngle.value)
            };
            inertiaConstraint = new InertiaConstraint.SerializeData
            {
                worldInertia = src.inertiaConstraint.worldInertia,
                localInertia = src.inertiaConstraint.localInertia,
                depthInertia = src.inertiaConstraint.depthInertia
            };
            wind = new WindParams { influence = src.wind.influence };
        }
    }

    [System.Serializable]
    public class ReductionSettings
    {
        public float simpleDistance = 0.05f;
        public float shapeDistance = 0.03f;
    }

    /// <summary>A value that may vary along the cloth: here one value.</summary>
    [System.Serializable]
    public class CurveSerializeData
    {
        /// <summary>
        /// Only a single value is kept in this stub. MagicaCloth2's CurveSerializeData also holds a
        /// curve and a switch for using it, so values cannot vary along the cloth here.
        /// </summary>
        public float value;

        public CurveSerializeData(float value)
        {
            this.value = value;
        }

        public void SetValue(float value)
        {
            this.value = value;
        }
    }

    [System.Serializable]
    public class ColliderCollisionConstraint
    {
        public enum Mode
        {
            None,
            Point,
            Edge
        }

        [System.Serializable]
        public class SerializeData
        {
            public Mode mode = Mode.Point;
            public List<ColliderComponent> colliderList = new List<ColliderComponent>();
        }
    }

    [System.Serializable]
    public class AngleConstraint
    {
        [System.Serializable]
        public class RestorationSerializeData
        {
            public bool useAngleRestoration = true;
            public CurveSerializeData stiffness = new CurveSerializeData(0.2f);
        }

        [System.Serializable]
        public class LimitSerializeData
        {
            public bool useAngleLimit;
            public CurveSerializeData limitAngle = new CurveSerializeData(60f);
        }
    }

    [System.Serializable]
    public class InertiaConstraint
    {
        [System.Serializable]
        public class SerializeData
        {
            public float worldInertia = 1f;
            public float localInertia = 1f;
            public float depthInertia;
        }
    }

    [System.Serializable]
    public class WindParams
    {
        public float influence = 1f;
    }
}
