// Stand-in for AzuExtendedPlayerInventory's character panel: the dummy player its preview shows.
namespace AzuEPI.Game.PlayerPreview
{
    public static class AzuEPICharacterPanel
    {
        /// <summary>The preview's copy of the local player, dressed from the slots; null while no preview is open.</summary>
        public static Player playerPreviewComp;
    }
}
