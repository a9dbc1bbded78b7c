/* STAND-IN for the user32 calls of the Windows host that Mono lacks (its libMonoSupportW has
 * neither RegisterWindowMessage nor RegisterDeviceNotification). FlashBack's own DllImports reach
 * this library through the dllmap in App.config (FlashBack.exe.config); WinHost.cs asks it which
 * window registered for device broadcasts, to deliver the drive's WM_DEVICECHANGE messages there. */
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *message_names[256];
static int message_count;
static void *device_window;
static unsigned char device_class[16];

/* The same name (case ignored) always gets the same message number, in the range Windows gives
 * registered messages (0xC000 to 0xFFFF); 0 when no number is left. */
int RegisterWindowMessage(const char *name)
{
	int i;
	for (i = 0; i < message_count; i++)
		if (strcasecmp(message_names[i], name) == 0)
			return 0xC000 + i;
	if (message_count == 256)
		return 0;
	message_names[message_count] = strdup(name);
	return 0xC000 + message_count++;
}

/* The filter is a DEV_BROADCAST_DEVICEINTERFACE: size, device type, reserved, class GUID. The
 * window gets the device broadcasts from then on; the notification handle is the window's. */
void *RegisterDeviceNotification(void *window, const unsigned char *filter, int flags)
{
	device_window = window;
	memcpy(device_class, filter + 12, 16);
	return window;
}

/* The window registered for device broadcasts, and the class GUID it asked for. */
void *DeviceNotificationWindow(unsigned char *class_guid)
{
	memcpy(class_guid, device_class, 16);
	return device_window;
}
