/*
 * Checks, through reflection, how MainPage's private CameraDeviceItem.DeviceId pairs a camera
 * device path with a control device path; the tests expect a match when the instance segments
 * agree, even though interface numbers and class GUIDs differ.
 */
using System;
using System.Reflection;
using Xunit;

namespace UVCWindows.Tests
{
    public class DeviceIdTests
    {
        // The camera's control device is looked up by the id of MainPage's private DeviceId.
        private static readonly Type deviceIdType = typeof(MainPage)
            .GetNestedType("CameraDeviceItem", BindingFlags.NonPublic)
            .GetNestedType("DeviceId", BindingFlags.NonPublic);

        /// <summary>
        /// Builds a DeviceId from each path through its one-string constructor, then calls Check on
        /// the camera's DeviceId with the control's DeviceId.
        /// </summary>
        private static bool Matches(string cameraId, string controlId)
        {
            object camera = Activator.CreateInstance(deviceIdType, cameraId);
            object control = Activator.CreateInstance(deviceIdType, controlId);
            return (bool)deviceIdType.GetMethod("Check").Invoke(camera, new[] { control });
        }

        [Fact]
        public void CameraMatchesTheControlInterfaceOfTheSameDeviceInstance()
        {
            // These paths differ in MI_00 and MI_02, in the last instance field (0000 and 0002)
            // and in the GUID, yet they must match; the next pair also differs in abc and def, so
            // it must not match.
            Assert.True(Matches(@"\\?\USB#VID_A689&PID_0001&MI_00#7&abc&0&0000#{e5323777-f976-4f5b-9b55-b94699c46e44}",
                @"\\?\USB#VID_A689&PID_0001&MI_02#7&abc&0&0002#{dee824ef-729b-4a0e-9c14-b7117d33a817}"));
            Assert.False(Matches(@"\\?\USB#VID_A689&PID_0001&MI_00#7&abc&0&0000#{e5323777-f976-4f5b-9b55-b94699c46e44}",
                @"\\?\USB#VID_A689&PID_0001&MI_02#7&def&0&0002#{dee824ef-729b-4a0e-9c14-b7117d33a817}"));
        }

        [Fact]
        public void InstanceWithoutAmpersandIsMatchedWhole()
        {
            // The instance segment has no ampersand here, so it is compared whole: SERIAL123
            // matches itself but not SERIAL456.
            Assert.True(Matches(@"\\?\USB#VID_A689&PID_0001#SERIAL123#{e5323777-f976-4f5b-9b55-b94699c46e44}",
                @"\\?\USB#VID_A689&PID_0001#SERIAL123#{dee824ef-729b-4a0e-9c14-b7117d33a817}"));
            Assert.False(Matches(@"\\?\USB#VID_A689&PID_0001#SERIAL123#{e5323777-f976-4f5b-9b55-b94699c46e44}",
                @"\\?\USB#VID_A689&PID_0001#SERIAL456#{dee824ef-729b-4a0e-9c14-b7117d33a817}"));
        }
    }
}
