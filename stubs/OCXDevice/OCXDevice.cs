// STAND-IN for the ActiveX card-swipe control "OCXDevice" (the device and its OCX can't be had,
// and Mono has no COM). A managed object that is the connection point container the Device
// library's __OCXDevice_EventProvider takes: one connection point for the source interface
// __OCXDevice, which raises CardSwipe and Error to every advised sink.
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using Device;

    public sealed class OCXDevice : IConnectionPointContainer
    {
        private readonly SourcePoint point;

        public OCXDevice()
        {
            point = new SourcePoint(this);
        }

        /// <summary>A card goes through the reader.</summary>
        public void SwipeCard()
        {
            foreach (__OCXDevice sink in point.Sinks())
            {
                sink.CardSwipe();
            }
        }

        /// <summary>The reader reports an error with its code.</summary>
        public void RaiseError(short errorCode)
        {
            foreach (__OCXDevice sink in point.Sinks())
            {
                sink.Error(errorCode);
            }
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(__OCXDevice).GUID)
            {
                // CONNECT_E_NOCONNECTION
                throw new COMException("No connection point for " + riid, unchecked((int)0x80040200));
            }
            ppCP = point;
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            throw new NotImplementedException();
        }

        private sealed class SourcePoint : IConnectionPoint
        {
            private readonly IConnectionPointContainer container;
            private readonly Dictionary<int, __OCXDevice> sinks = new Dictionary<int, __OCXDevice>();
            private int lastCookie;

            public SourcePoint(IConnectionPointContainer container)
            {
                this.container = container;
            }

            public List<__OCXDevice> Sinks()
            {
                lock (sinks)
                {
                    return new List<__OCXDevice>(sinks.Values);
                }
            }

            public void Advise(object pUnkSink, out int pdwCookie)
            {
                lock (sinks)
                {
                    pdwCookie = ++lastCookie;
                    sinks.Add(pdwCookie, (__OCXDevice)pUnkSink);
                }
            }

            public void Unadvise(int dwCookie)
            {
                lock (sinks)
                {
                    if (!sinks.Remove(dwCookie))
                    {
                        // CONNECT_E_NOCONNECTION
                        throw new COMException("Unknown cookie " + dwCookie, unchecked((int)0x80040200));
                    }
                }
            }

            public void GetConnectionInterface(out Guid pIID)
            {
                pIID = typeof(__OCXDevice).GUID;
            }

            public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
            {
                ppCPC = container;
            }

            public void EnumConnections(out IEnumConnections ppEnum)
            {
                throw new NotImplementedException();
            }
        }
    }
}
