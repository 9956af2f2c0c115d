namespace SnmpEnabler
{
    /// <summary>
    /// Tag of a tab item; marks the manifest web tabs
    /// </summary>
    public class TabItemDescriptor
    {
        /// <summary>
        /// True for the manifest web tabs; false, the default, otherwise.
        /// </summary>
        public bool IsDynamic { get; set; }
    }
}
