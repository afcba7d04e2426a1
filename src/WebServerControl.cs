/*
 * Ten of the eleven codes follow ERR_OK in steps of one, so the codes run from 0 to 10 with no
 * gaps.
 */
namespace UVCWindows
{
    /// <summary>
    /// Result codes of an update request, as Update_Button_Clicked reports them.
    /// </summary>
    static class WebServerControl
    {
        /// <summary>
        /// Zero marks success, and every other code here is nonzero, so a result can be checked
        /// against this value alone.
        /// </summary>
        public const ushort ERR_OK = 0;
        public const ushort ERR_INVALID_ACCESS_TOKEN = 1;
        public const ushort ERR_INVALID_URL = 2;
        public const ushort REFUSE_CONTROL_MODE = 3;
        public const ushort ERR_OUT_OF_RANGE = 4;
        public const ushort ERR_HTTP_COMMUNICATION = 5;
        public const ushort ERR_HTTP_RESPONSE = 6;
        public const ushort ERR_TRY_CONTROL_MODE = 7;
        public const ushort ERR_KILLER = 8;
        public const ushort ERR_TIMER = 9;
        public const ushort ERR_TGZ_COMPRESSION = 10;
    }
}
