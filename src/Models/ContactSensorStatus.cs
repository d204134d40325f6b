/*
 * Contact state of a reading; 0x00 and 0x01 both mean unsupported.
 */
namespace HR_OSC_VRChat.Models;

public enum ContactSensorStatus
{
    NotSupported = 0x00,
    NotSupported2 = 0x01,
    NoContact = 0x02,
    Contact = 0x03
}
