namespace Device
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;

    internal sealed partial class __OCXDevice_EventProvider
    {
        /// <summary>
        /// Called by Dispose: unadvises every sink still on the connection point and releases
        /// the connection point. Errors from the control are swallowed, as the provider is
        /// going away.
        /// </summary>
#pragma warning disable 0465
        public void Finalize()
#pragma warning restore 0465
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_ConnectionPoint != null)
                {
                    foreach (__OCXDevice_SinkHelper helper in this.m_aEventSinkHelpers)
                    {
                        this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                    }
                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
}
