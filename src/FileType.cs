namespace UVCWindows
{
    /// <summary>
    /// The components that can be updated, in the order UpdateComboBox lists them.
    /// </summary>
    enum FileType
    {
        HTTP_SERVER,
        INIT,
        SW_INIT,
        APPLICATION,
        CONFIG,
        WIN_USB,
        SW_APPLICATION,
        ALL_COMPONENT,
        FIRMWARE,
        FIRMWARE_RECOVER
    }
}
