/*
 * Connects a COM event source to .NET delegates for card-swipe and error notifications. The
 * constructor only stores the source as a connection-point container, and the first add call looks
 * up the connection point and creates the helper list. Each add registers its own sink helper
 * through Advise, and that helper keeps the cookie and one delegate. Each remove finds the first
 * helper with an equal delegate and unadvises it by cookie. When the last helper goes, the
 * connection point is released and both fields are reset, so the next add starts over.
 */
namespace Device
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;

    [ClassInterface(ClassInterfaceType.None)]
    internal sealed partial class __OCXDevice_EventProvider : __OCXDevice_Event , IDisposable
    {
        // Fields
        private ArrayList m_aEventSinkHelpers;
        /// <summary>
        /// This is null before the first add and again after the last remove, which is how the add
        /// methods decide to call Init.
        /// </summary>
        private IConnectionPoint m_ConnectionPoint;
        private IConnectionPointContainer m_ConnectionPointContainer;

        // Methods
        public __OCXDevice_EventProvider(object container)
        {
            // The cast fails if the object does not implement IConnectionPointContainer, and no
            // connection-point lookup happens until a handler is added.
            this.m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer) container;
        }

        public void add_CardSwipe(__OCXDevice_CardSwipeEventHandler dele)
        {
            // The lock is on the provider itself, so concurrent adds and removes cannot race on
            // the lazy Init or on the helper list.
            Monitor.Enter(this);
            try
            {
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                __OCXDevice_SinkHelper helper = new __OCXDevice_SinkHelper();
                int pdwCookie = 0;
                // Advise registers the helper as the sink and returns a cookie; if Advise throws,
                // the helper never enters the list.
                this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                // The cookie is kept so that the matching remove can Unadvise exactly this
                // registration.
                helper.m_dwCookie = pdwCookie;
                helper.m_CardSwipeDelegate = dele;
                // There is one helper per add call, so adding the same delegate twice gives two
                // registrations, and each needs its own remove.
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void add_Error(__OCXDevice_ErrorEventHandler dele)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                __OCXDevice_SinkHelper helper = new __OCXDevice_SinkHelper();
                int pdwCookie = 0;
                this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                helper.m_dwCookie = pdwCookie;
                // Only the error delegate is set, so the card-swipe field stays null and
                // remove_CardSwipe skips this helper.
                helper.m_ErrorDelegate = dele;
                this.m_aEventSinkHelpers.Add(helper);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void Dispose()
        {
            this.Finalize();
            GC.SuppressFinalize(this);
        }

        private void Init()
        {
            IConnectionPoint ppCP = null;
            // This is the interface ID of the event interface asked of the container.
            Guid gUID = new Guid(new byte[] { 0xf7, 0x75, 0x31, 0x19, 0x8b, 0x44, 0xad, 0x49, 0xb1, 0xbd, 0x6e, 0x22, 0x72, 0x52, 0xe2, 0xab });
            // If the lookup throws, both fields stay null and the next add tries Init again.
            this.m_ConnectionPointContainer.FindConnectionPoint(ref gUID, out ppCP);
            this.m_ConnectionPoint = (System.Runtime.InteropServices.ComTypes.IConnectionPoint) ppCP;
            // Init only runs while m_ConnectionPoint is null, so each run starts with an empty
            // list.
            this.m_aEventSinkHelpers = new ArrayList();
        }

        public void remove_CardSwipe(__OCXDevice_CardSwipeEventHandler dele)
        {
            Monitor.Enter(this);
            try
            {
                // This is null before any add and after the last remove, and in both cases the
                // remove does nothing.
                if (this.m_aEventSinkHelpers != null)
                {
                    // The count is read before RemoveAt, which is fine because the loop stops
                    // right after the first removal.
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        __OCXDevice_SinkHelper helper = (__OCXDevice_SinkHelper) this.m_aEventSinkHelpers[i];
                        // Delegate Equals compares target and method, so a separate delegate
                        // instance for the same method still matches; only the first match is
                        // removed.
                        if ((helper.m_CardSwipeDelegate != null) && helper.m_CardSwipeDelegate.Equals(dele))
                        {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            // A count of 1 means the helper just removed was the last one, so the
                            // list is now empty and the connection point is released.
                            if (count <= 1)
                            {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void remove_Error(__OCXDevice_ErrorEventHandler dele)
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_aEventSinkHelpers != null)
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        __OCXDevice_SinkHelper helper = (__OCXDevice_SinkHelper) this.m_aEventSinkHelpers[i];
                        // If no helper holds an equal error delegate, the list and the connection
                        // point are left unchanged.
                        if ((helper.m_ErrorDelegate != null) && helper.m_ErrorDelegate.Equals(dele))
                        {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if (count <= 1)
                            {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
}
