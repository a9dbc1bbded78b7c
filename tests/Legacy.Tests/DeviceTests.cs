/*
 * Checks the COM event wiring of the device control against a stub reader: handlers added through
 * the event interface reach the reader's swipe and error events in the order they are raised, and
 * removing one of two handlers stops only that one. Events builds the event provider by
 * reflection, so the tests use the same provider type the attribute names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Device;
using Xunit;

namespace Legacy.Tests
{
    public class DeviceTests
    {
        // The provider named by the event interface, created on the device as the runtime does for a COM control.
        private static __OCXDevice_Event Events(Stubs.OCXDevice reader)
        {
            // The first ComEventInterfaceAttribute on the interface names the provider type that
            // carries the events.
            var attribute = (ComEventInterfaceAttribute)typeof(__OCXDevice_Event).GetCustomAttributes(typeof(ComEventInterfaceAttribute), false)[0];
            // The provider is built with the reader as its only constructor argument, tying the
            // handlers to that reader.
            return (__OCXDevice_Event)Activator.CreateInstance(attribute.EventProvider, new object[] { reader });
        }

        [Fact]
        public void HandlersReceiveTheDeviceEvents()
        {
            var reader = new Stubs.OCXDevice();
            var events = Events(reader);
            var seen = new List<string>();
            events.add_CardSwipe(() => seen.Add("swipe"));
            events.add_Error(code => seen.Add("error " + code));

            reader.SwipeCard();
            // The error code is passed through to the handler, so 42 appears in the text.
            reader.RaiseError(42);

            Assert.Equal(new[] { "swipe", "error 42" }, seen);
        }

        [Fact]
        public void RemovingOneOfTwoHandlersStopsOnlyThatOne()
        {
            var reader = new Stubs.OCXDevice();
            var events = Events(reader);
            var seen = new List<string>();
            __OCXDevice_CardSwipeEventHandler first = () => seen.Add("first");
            __OCXDevice_CardSwipeEventHandler second = () => seen.Add("second");
            events.add_CardSwipe(first);
            events.add_CardSwipe(second);

            // The first handler is removed before the swipe, so only the second one records it.
            events.remove_CardSwipe(first);
            reader.SwipeCard();

            Assert.Equal(new[] { "second" }, seen);
        }
    }
}
