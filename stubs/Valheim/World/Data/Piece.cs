// Stand-in for the game's Piece: a buildable object and the Requirement rows that price pieces and recipes.
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    /// <summary>One resource row: amount at quality 1, and per extra quality level.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>The amount for a quality level: the base amount at 1, the per-level amount times the levels above 1.</summary>
        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1) return m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    /// <summary>The id of the player who built it, kept in its ZDO under "creator"; 0 for a piece of the world.</summary>
    public long GetCreator()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview && nview.IsValid() ? nview.GetZDO().GetLong("creator", 0L) : 0L;
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}
