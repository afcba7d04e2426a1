namespace UVCWindows
{
    /// <summary>
    /// Which versions GetVersionFromDevice reads.
    /// </summary>
    enum VersionType
    {
        All
    }
}
