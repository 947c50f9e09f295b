// Stand-in for the game's Utils: small helpers for prefab names, child search, camera and screen.
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    /// <summary>The name without the "(Clone)" suffix and anything after it.</summary>
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        return name.Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    /// <summary>A descendant (not the root) with that name, or null.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (!aParent || aName == null) return null;
        if (searchType == IterativeSearchType.BreadthFirst)
        {
            var queue = new Queue<Transform>();
            for (int i = 0; i < aParent.childCount; i++) queue.Enqueue(aParent.GetChild(i));
            while (queue.Count > 0)
            {
                Transform t = queue.Dequeue();
                if (t.name == aName) return t;
                for (int i = 0; i < t.childCount; i++) queue.Enqueue(t.GetChild(i));
            }
            return null;
        }
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName, IterativeSearchType.DepthFirst);
            if (found) return found;
        }
        return null;
    }

    /// <summary>The game camera's Camera, else Unity's main camera.</summary>
    public static Camera GetMainCamera()
    {
        if (GameCamera.instance)
        {
            Camera cam = GameCamera.instance.GetComponent<Camera>();
            if (cam) return cam;
        }
        return Camera.main;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Moves a UI rectangle so its corners stay inside the screen.</summary>
    public static void ClampUIToScreen(RectTransform transform)
    {
        var corners = new Vector3[4];
        transform.GetWorldCorners(corners);
        float minX = Mathf.Min(corners[0].x, corners[2].x), maxX = Mathf.Max(corners[0].x, corners[2].x);
        float minY = Mathf.Min(corners[0].y, corners[2].y), maxY = Mathf.Max(corners[0].y, corners[2].y);
        Vector3 shift = Vector3.zero;
        if (maxX > Screen.width) shift.x = Screen.width - maxX;
        if (minX + shift.x < 0f) shift.x = -minX;
        if (maxY > Screen.height) shift.y = Screen.height - maxY;
        if (minY + shift.y < 0f) shift.y = -minY;
        transform.position += shift;
    }
}
