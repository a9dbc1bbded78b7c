namespace Device
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// One sink advised on the control's connection point, made for one handler: the control
    /// calls CardSwipe or Error, and the helper passes the call on to its delegate, if it has one.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    internal sealed class __OCXDevice_SinkHelper : __OCXDevice
    {
        // Fields
        public int m_dwCookie;
        public __OCXDevice_CardSwipeEventHandler m_CardSwipeDelegate;
        public __OCXDevice_ErrorEventHandler m_ErrorDelegate;

        // Methods
        public void CardSwipe()
        {
            if (this.m_CardSwipeDelegate != null)
            {
                this.m_CardSwipeDelegate();
            }
        }

        public void Error(short Errorcode)
        {
            if (this.m_ErrorDelegate != null)
            {
                this.m_ErrorDelegate(Errorcode);
            }
        }
    }
}
