// Stand-in for the game's Minimap: the map's mode and its pins (kept, not drawn).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    /// <summary>One pin on the map.</summary>
    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    /// <summary>The icon of a pin type.</summary>
    [System.Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    /// <summary>The icon of a location, by its name.</summary>
    [System.Serializable]
    public class LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public Toggle m_publicPosition;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();

    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData
        {
            m_name = name,
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        foreach (SpriteData sd in m_icons)
            if (sd.m_name == type) { pin.m_icon = sd.m_icon; break; }
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
