namespace IxrifenStandard
{
    /// <summary>
    /// Class-specific request codes of the camera's control interface.
    /// </summary>
    static class IxrifenWinUSBStatics
    {
        public const byte SET_CUR = 0x01;
        public const byte GET_CUR = 0x81;
        public const byte GET_LEN = 0x85;
    }
}
