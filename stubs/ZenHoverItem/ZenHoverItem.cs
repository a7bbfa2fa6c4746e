// A plain stand-in for the third-party ZenHoverItem mod, written for this project (not that mod's
// code): a plug-in that gives build pieces without a hover text of their own one that names them,
// by adding its StaticHover to their prefabs when it loads.
using BepInEx;
using UnityEngine;

namespace ZenHoverItem
{
    [BepInPlugin("ZenDragon.ZenHoverItem", "ZenHoverItem", "1.0.0")]
    public class ZenHoverItemPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                if (prefab.GetComponent<Piece>() != null && prefab.GetComponent<Hoverable>() == null) prefab.AddComponent<HoverText.StaticHover>();
        }
    }

    namespace HoverText
    {
        public class StaticHover : MonoBehaviour, Hoverable
        {
            public string GetHoverText()
            {
                Piece piece = GetComponent<Piece>();
                return Localization.instance.Localize(piece.m_name + "\n" + string.Join(", ", System.Array.ConvertAll(piece.m_resources, r => r.m_resItem.m_itemData.m_shared.m_name)));
            }

            public string GetHoverName() => Localization.instance.Localize(GetComponent<Piece>().m_name);
        }
    }
}
