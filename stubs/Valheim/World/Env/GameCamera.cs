// Stand-in for the game's GameCamera: the player camera's field of view, with a temporary FOV that eases in and out.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_fov = 65f;

    private float m_fovBase;
    private float m_fovTarget;
    private float m_fovTime = 0.5f;
    private Camera m_camera;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_fovBase = m_fov;
        m_fovTarget = m_fov;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        if (!m_camera) return;
        float step = m_fovTime > 0f ? Time.deltaTime / m_fovTime : 1f;
        m_camera.fieldOfView = Mathf.Lerp(m_camera.fieldOfView, m_fovTarget, Mathf.Clamp01(step * 4f));
    }

    /// <summary>Eases the field of view to the angle over the time, until ResetTempFOV.</summary>
    public void SetTempFOV(float fov, float time)
    {
        m_fovTarget = fov;
        m_fovTime = time;
    }

    /// <summary>Eases back to the usual field of view.</summary>
    public void ResetTempFOV()
    {
        m_fovTarget = m_fovBase;
    }
}
