/*
 * Declares the two delegate types for the device's COM events: one takes a short error code, and
 * the card-swipe one takes no arguments.
 */
#pragma warning disable 1591

namespace Device
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    [Guid("644F54E8-907F-49BF-A65F-048A1A5E6EDC")]
    [ComVisible(false)]
    public delegate void __OCXDevice_ErrorEventHandler(short Errorcode);
    [Guid("644F54E8-907F-49BF-A65F-048A1A5E6EDC")]
    [ComVisible(false)]
    public delegate void __OCXDevice_CardSwipeEventHandler();
}
#pragma warning restore 1591
