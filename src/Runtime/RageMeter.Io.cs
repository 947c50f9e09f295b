using System.Globalization;
using UnityEngine;

namespace OlympianArsenal.Runtime;

// ---------------- persistence and the state the wearer shows ----------------
internal static partial class RageMeter
{
    private static void Save(Player p, bool force)
    {
        if (!p || p.m_customData == null) return;
        int whole = Mathf.FloorToInt(Bar);
        if (!force && whole == s_lastSaved) return;
        s_lastSaved = whole;
        p.m_customData[SaveKey] = Bar.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>Write the public ZDO only when it changes, and only on the wearer's copy.</summary>
    private static void WriteZdo(int value)
    {
        if (value == s_lastZdo) return;
        if (!s_nview || !s_nview.IsValid() || !s_nview.IsOwner()) return;
        s_nview.GetZDO().Set(ZdoKey, value);
        s_lastZdo = value;
    }

    /// <summary>Raw value for observers; 0 (the default) when there is nothing to show.</summary>
    public static int Read(ZNetView nview)
    {
        if (!nview || !nview.IsValid()) return 0;
        var z = nview.GetZDO();
        if (z == null) return 0;
        return z.GetInt(ZdoKey, 0);
    }
}
