/*
 * Attached to a dropped quiver, it polls the item's arrow summary and quality look level. It
 * rebuilds a child arrow model only when the combined key changes, and it destroys that model
 * along with itself.
 */
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>A quiver lying on the ground shows the arrows inside it on the model for its quality;
    /// the look is rebuilt when the contents or the quality change.</summary>
    internal class QuiverGroundArrows : MonoBehaviour
    {
        private ItemDrop m_drop;
        private GameObject m_arrows;
        private string m_key;
        private float m_next;

        private void Awake() 
        {
            m_drop = GetComponent<ItemDrop>();
        }

        // Checked about twice a second, with a little jitter, rather than every frame.
        private void Update() 
        {
            if(Time.time < m_next) return;
            m_next = Time.time + 0.5f + (UnityEngine.Random.value * 0.1f);
            ItemDrop.ItemData it = m_drop ? m_drop.m_itemData : null;
            if(it == null) return;
            string content = QuiverArrows.Summary(it);
            int level = QualityLooks.LookLevel(it.m_quality);
            // Joining contents, look level and QuiverArrows.Version means a change in any one of
            // them forces a rebuild, for example the same arrows at a new quality level.
            string key = content + "#" + level + "#" + QuiverArrows.Version;
            if(key == m_key) return;
            m_key = key;
            // The old model always goes first; an empty summary then leaves none.
            if(m_arrows) Destroy(m_arrows);
            m_arrows = null;
            if(content.Length == 0) return;
            // The model path depends on the level. When that child is missing nothing is shown,
            // and no retry happens until the key changes.
            Transform model = transform.Find("attach/RQ_q" + level + "/mesh");
            if(model) m_arrows = QuiverArrows.Build(model, content);
        }

        private void OnDestroy() 
        {
            if(m_arrows) Destroy(m_arrows);
        }
    }
}
