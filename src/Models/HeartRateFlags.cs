/*
 * Bit flags of a reading; values combine, so 0x18 sets both 0x08 and 0x10.
 */
using System;

namespace HR_OSC_VRChat.Models;

[Flags]
public enum HeartRateFlags
{
    None = 0x00,
    IsShort = 0x01,
    HasEnergyExpended = 0x08,
    HasRRInterval = 0x10
}
