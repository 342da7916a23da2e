namespace TeleportCreatures
{
    /// <summary>
    /// Reads what portal rules match on from a live portal: the prefab name of its network view
    /// and its tag, the link text.
    /// </summary>
    internal static class PortalContextReader
    {
        /// <summary>
        /// Returns false, and never throws, when the portal is gone or its prefab name or tag
        /// cannot be read. An empty tag is readable: an unlinked portal has one.
        /// </summary>
        public static bool TryRead(TeleportWorld portal, out PortalContext context)
        {
            context = null;
            try
            {
                if (portal == null || portal.m_nview == null || !portal.m_nview.IsValid())
                    return false;

                string prefabName = portal.m_nview.GetPrefabName();
                string tag = portal.GetText();
                if (string.IsNullOrWhiteSpace(prefabName) || tag == null)
                    return false;

                context = new PortalContext(prefabName, tag);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
