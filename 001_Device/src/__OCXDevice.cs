namespace Device
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The outgoing (source) dispinterface of the OCXDevice control: the control calls these
    /// methods on every sink advised on its connection point. The IID is the one Init() asks
    /// the control's connection point container for; the DispIds follow the declaration order.
    /// </summary>
    [ComImport]
    [Guid("193175F7-448B-49AD-B1BD-6E227252E2AB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface __OCXDevice
    {
        [DispId(1)]
        void CardSwipe();

        [DispId(2)]
        void Error(short Errorcode);
    }

    /// <summary>
    /// The events of the OCXDevice control. __OCXDevice_EventProvider implements them with its
    /// add_/remove_ methods; the attribute names the source interface and the provider that the
    /// runtime creates on the control's connection point container.
    /// </summary>
    [ComEventInterface(typeof(__OCXDevice), typeof(__OCXDevice_EventProvider))]
    [ComVisible(false)]
    public interface __OCXDevice_Event
    {
        void add_CardSwipe(__OCXDevice_CardSwipeEventHandler dele);

        void remove_CardSwipe(__OCXDevice_CardSwipeEventHandler dele);

        void add_Error(__OCXDevice_ErrorEventHandler dele);

        void remove_Error(__OCXDevice_ErrorEventHandler dele);
    }
}
