/*
 * Stand-in for Windows' raw-input API in user32.dll and the remote-control device behind it,
 * for running PSResourceLib under Mono on Linux, where DllImport("user32.dll") loads this
 * library as libuser32.so from the assembly's folder. Only the three functions the library
 * calls, with the Windows signatures. A raw-input handle is the address of a RAWINPUT block
 * laid out as a device delivers it; a device handle is the address of its RID_DEVICE_INFO.
 */
#include <errno.h>
#include <stdint.h>
#include <string.h>

typedef unsigned int UINT;

typedef struct {
	unsigned short usUsagePage;
	unsigned short usUsage;
	unsigned int dwFlags;
	void *hwndTarget;
} RAWINPUTDEVICE;

typedef struct {
	unsigned int dwType;
	unsigned int dwSize;
	void *hDevice;
	uintptr_t wParam;
} RAWINPUTHEADER;

#define RID_INPUT 0x10000003
#define RIDI_DEVICEINFO 0x2000000b
#define RID_DEVICE_INFO_SIZE 32
#define ERROR_INVALID_PARAMETER 87

int RegisterRawInputDevices(const RAWINPUTDEVICE *devices, UINT count, UINT cbSize)
{
	if (count == 0 || cbSize != sizeof(RAWINPUTDEVICE)) {
		/* Mono's Marshal.GetLastWin32Error reads errno */
		errno = ERROR_INVALID_PARAMETER;
		return 0;
	}
	return 1;
}

/* a null buffer asks for the size; a smaller buffer fails; else the data is copied */
static UINT copyOut(const void *src, UINT size, void *pData, UINT *pcbSize)
{
	if (pData == NULL) {
		*pcbSize = size;
		return 0;
	}
	if (*pcbSize < size) {
		return (UINT)-1;
	}
	memcpy(pData, src, size);
	return size;
}

UINT GetRawInputData(void *hRawInput, UINT uiCommand, void *pData, UINT *pcbSize, UINT cbSizeHeader)
{
	const RAWINPUTHEADER *header = hRawInput;
	if (uiCommand != RID_INPUT || cbSizeHeader != sizeof(RAWINPUTHEADER)) {
		return (UINT)-1;
	}
	return copyOut(header, header->dwSize, pData, pcbSize);
}

UINT GetRawInputDeviceInfoW(void *hDevice, UINT uiCommand, void *pData, UINT *pcbSize)
{
	if (uiCommand != RIDI_DEVICEINFO) {
		return (UINT)-1;
	}
	return copyOut(hDevice, RID_DEVICE_INFO_SIZE, pData, pcbSize);
}
