/* Stand-in for Windows' HID stack and the boards: the setupapi, hid, kernel32 and user32 calls
 * that the library declares, over boards held in memory, for running it under Mono. A report
 * written to an interface comes back as that interface's next input report; an unplugged
 * board leaves the enumeration and its handles fail with ERROR_HANDLE_EOF. plug(), unplug()
 * and registeredWindow() are for the managed part of the stand-in. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_HANDLES 256
#define QUEUE_LENGTH 16
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_HANDLE_EOF 38
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997

enum { FREE, EVENT, FILE_HANDLE, DEVICE_INFO_SET };

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { uintptr_t internal, internalHigh; uint32_t offset, offsetHigh; intptr_t event; } OVERLAPPED;
typedef struct { int size; GUID interfaceClassGuid; int flags; int reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int size; uint16_t vendorId, productId, versionNumber; } HIDD_ATTRIBUTES;
typedef struct { uint16_t usage, usagePage, inputReportByteLength; } HIDP_CAPS;

typedef struct Board
{
	int product, plugged;
	unsigned serial;
	char path[2][128];
	int reportLength[2];
	unsigned char pins[8];
	struct Board *next;
} Board;

typedef struct
{
	int kind;
	/* an event */
	int manualReset, signaled, busy, bytes, error;
	/* an open interface: its own queue of input reports and its pending read's event */
	Board *board;
	int iface, pending, head, count;
	unsigned char queue[QUEUE_LENGTH][64];
	/* a device information set: the paths present when it was made */
	char (*paths)[128];
	int pathCount;
} Handle;

static const GUID hidGuid = { 0x4d1e55b2, 0xf16f, 0x11cf, { 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static Board *boards;
static Handle handles[MAX_HANDLES];
static intptr_t window;

static int unlockWith(int result)
{
	pthread_mutex_unlock(&lock);
	return result;
}

static int fail(int code)
{
	pthread_mutex_unlock(&lock);
	errno = code;
	return 0;
}

static Handle *get(intptr_t h, int kind)
{
	if (h <= 0 || h >= MAX_HANDLES || handles[h].kind != kind)
		return NULL;
	return &handles[h];
}

static int newHandle(int kind)
{
	for (int h = 1; h < MAX_HANDLES; h++)
		if (handles[h].kind == FREE)
		{
			memset(&handles[h], 0, sizeof(Handle));
			handles[h].kind = kind;
			return h;
		}
	return 0;
}

static void complete(intptr_t event, int bytes, int error)
{
	Handle *e = get(event, EVENT);
	if (e == NULL)
		return;
	e->busy = 0;
	e->bytes = bytes;
	e->error = error;
	e->signaled = 1;
	pthread_cond_broadcast(&changed);
}

static Handle *openInterface(int fd)
{
	Handle *f = get(fd, FILE_HANDLE);
	if (f == NULL)
		errno = ERROR_INVALID_HANDLE;
	else if (!f->board->plugged)
		errno = ERROR_HANDLE_EOF;
	else
		return f;
	return NULL;
}

/* Queues an input report on every open handle of the interface; a pending read completes
 * empty, so that the next ReadFile takes the report. */
static void arrive(Board *b, int iface, const unsigned char *report)
{
	for (int h = 1; h < MAX_HANDLES; h++)
	{
		Handle *f = &handles[h];
		if (f->kind != FILE_HANDLE || f->board != b || f->iface != iface || f->count == QUEUE_LENGTH)
			continue;
		memset(f->queue[(f->head + f->count) % QUEUE_LENGTH], 0, 64);
		memcpy(f->queue[(f->head + f->count) % QUEUE_LENGTH], report, b->reportLength[iface]);
		f->count++;
		complete(f->pending, 0, 0);
		f->pending = 0;
	}
}

int plug(int product, unsigned serial)
{
	Board *b = calloc(1, sizeof(Board));
	if (b == NULL)
		return 0;
	b->product = product;
	b->serial = serial;
	b->plugged = 1;
	b->reportLength[0] = product == 0x1500 ? 5 : product == 0x1503 ? 8 : 3;
	b->reportLength[1] = product == 0x1503 ? 64 : 8;
	memset(b->pins + 1, 0xFF, sizeof(b->pins) - 1);
	for (int i = 0; i < 2; i++)
		snprintf(b->path[i], sizeof(b->path[i]), "\\\\?\\hid#vid_07c0&pid_%04x&mi_%02d#%08x#{4d1e55b2-f16f-11cf-88cb-001111000030}", product, i, serial);
	pthread_mutex_lock(&lock);
	b->next = boards;
	boards = b;
	return unlockWith(1);
}

int unplug(unsigned serial)
{
	int found = 0;
	pthread_mutex_lock(&lock);
	for (Board *b = boards; b != NULL; b = b->next)
		if (b->plugged && b->serial == serial)
		{
			b->plugged = 0;
			found = 1;
		}
	for (int h = 1; h < MAX_HANDLES; h++)
		if (handles[h].kind == FILE_HANDLE && !handles[h].board->plugged && handles[h].pending)
		{
			complete(handles[h].pending, 0, ERROR_HANDLE_EOF);
			handles[h].pending = 0;
		}
	return unlockWith(found);
}

intptr_t registeredWindow(void)
{
	pthread_mutex_lock(&lock);
	intptr_t recipient = window;
	pthread_mutex_unlock(&lock);
	return recipient;
}

void HidD_GetHidGuid(GUID *guid)
{
	*guid = hidGuid;
}

intptr_t SetupDiGetClassDevs(GUID *classGuid, const char *enumerator, int hwndParent, int flags)
{
	pthread_mutex_lock(&lock);
	int h = newHandle(DEVICE_INFO_SET);
	if (h == 0)
		return unlockWith(-1);
	int count = 0;
	for (Board *b = boards; b != NULL; b = b->next)
		count += b->plugged ? 2 : 0;
	handles[h].paths = malloc(sizeof(*handles[h].paths) * (count + 1));
	for (Board *b = boards; b != NULL; b = b->next)
		for (int i = 0; i < 2 && b->plugged; i++)
			strcpy(handles[h].paths[handles[h].pathCount++], b->path[i]);
	return unlockWith(h);
}

int SetupDiEnumDeviceInterfaces(intptr_t set, int deviceInfoData, GUID *guid, int index, SP_DEVICE_INTERFACE_DATA *data)
{
	pthread_mutex_lock(&lock);
	Handle *s = get(set, DEVICE_INFO_SET);
	if (s == NULL || index < 0 || index >= s->pathCount)
		return fail(ERROR_NO_MORE_ITEMS);
	data->interfaceClassGuid = *guid;
	data->flags = 1;
	data->reserved = index;
	return unlockWith(1);
}

/* The detail is the size field followed by the path, single-byte as Mono reads it. */
int SetupDiGetDeviceInterfaceDetail(intptr_t set, SP_DEVICE_INTERFACE_DATA *data, char *detail, int size, int *requiredSize, void *deviceInfoData)
{
	pthread_mutex_lock(&lock);
	Handle *s = get(set, DEVICE_INFO_SET);
	if (s == NULL || data->reserved < 0 || data->reserved >= s->pathCount)
		return fail(ERROR_INVALID_PARAMETER);
	const char *path = s->paths[data->reserved];
	*requiredSize = 4 + (int)strlen(path) + 1;
	if (detail == NULL || size < *requiredSize)
		return fail(ERROR_INSUFFICIENT_BUFFER);
	strcpy(detail + 4, path);
	return unlockWith(1);
}

int CloseHandle(int h);

int SetupDiDestroyDeviceInfoList(intptr_t set)
{
	return CloseHandle((int)set);
}

int CreateFile(const char *fileName, unsigned access, int shareMode, void *securityAttributes, int creation, int flags, int templateFile)
{
	pthread_mutex_lock(&lock);
	for (Board *b = boards; b != NULL; b = b->next)
		for (int i = 0; i < 2 && b->plugged; i++)
			if (strcmp(b->path[i], fileName) == 0)
			{
				int h = newHandle(FILE_HANDLE);
				if (h == 0)
					break;
				handles[h].board = b;
				handles[h].iface = i;
				return unlockWith(h);
			}
	fail(ERROR_FILE_NOT_FOUND);
	return -1;
}

int CloseHandle(int h)
{
	pthread_mutex_lock(&lock);
	if (h <= 0 || h >= MAX_HANDLES || handles[h].kind == FREE)
		return fail(ERROR_INVALID_HANDLE);
	if (handles[h].kind == DEVICE_INFO_SET)
		free(handles[h].paths);
	handles[h].kind = FREE;
	return unlockWith(1);
}

int HidD_GetAttributes(int fd, HIDD_ATTRIBUTES *attributes)
{
	pthread_mutex_lock(&lock);
	Handle *f = openInterface(fd);
	if (f == NULL)
		return fail(errno);
	attributes->vendorId = 0x07C0;
	attributes->productId = f->board->product;
	attributes->versionNumber = 0x1000;
	return unlockWith(1);
}

int HidD_GetPreparsedData(int fd, int **preparsedData)
{
	pthread_mutex_lock(&lock);
	Handle *f = openInterface(fd);
	if (f == NULL)
		return fail(errno);
	*preparsedData = malloc(sizeof(int));
	**preparsedData = f->board->reportLength[f->iface];
	return unlockWith(1);
}

int HidD_FreePreparsedData(int **preparsedData)
{
	free(*preparsedData);
	return 1;
}

int HidP_GetCaps(int *preparsedData, HIDP_CAPS *caps)
{
	caps->usage = 1;
	caps->usagePage = 0xFF00;
	caps->inputReportByteLength = *preparsedData;
	return 0x00110000;
}

int HidD_GetSerialNumberString(int fd, char *buffer, int length)
{
	pthread_mutex_lock(&lock);
	Handle *f = openInterface(fd);
	if (f == NULL)
		return fail(errno);
	if (length < 9)
		return fail(ERROR_INSUFFICIENT_BUFFER);
	snprintf(buffer, length, "%08X", f->board->serial);
	return unlockWith(1);
}

/* Reads the IO pins: report id 0, then the state they were last set to. */
int HidD_GetInputReport(int fd, unsigned char *buffer, int length)
{
	pthread_mutex_lock(&lock);
	Handle *f = openInterface(fd);
	if (f == NULL)
		return fail(errno);
	if (f->iface != 0 || length < f->board->reportLength[0])
		return fail(ERROR_INVALID_PARAMETER);
	memcpy(buffer, f->board->pins, f->board->reportLength[0]);
	return unlockWith(1);
}

int CreateEvent(void *securityAttributes, int manualReset, int initialState, const char *name)
{
	pthread_mutex_lock(&lock);
	int h = newHandle(EVENT);
	if (h == 0)
		return unlockWith(0);
	handles[h].manualReset = manualReset;
	handles[h].signaled = initialState;
	return unlockWith(h);
}

int SetEvent(intptr_t event)
{
	pthread_mutex_lock(&lock);
	Handle *e = get(event, EVENT);
	if (e == NULL)
		return fail(ERROR_INVALID_HANDLE);
	e->signaled = 1;
	pthread_cond_broadcast(&changed);
	return unlockWith(1);
}

/* Takes the oldest queued report at once, or leaves a read pending on the overlapped event. */
int ReadFile(int fd, unsigned char *buffer, int length, int *bytesRead, OVERLAPPED *overlapped)
{
	pthread_mutex_lock(&lock);
	Handle *f = openInterface(fd);
	if (f == NULL)
		return fail(errno);
	Handle *e = get(overlapped->event, EVENT);
	if (f->count == 0)
	{
		f->pending = overlapped->event;
		if (e != NULL)
		{
			e->signaled = 0;
			e->busy = 1;
		}
		return fail(ERROR_IO_PENDING);
	}
	int n = f->board->reportLength[f->iface] < length ? f->board->reportLength[f->iface] : length;
	memcpy(buffer, f->queue[f->head], n);
	f->head = (f->head + 1) % QUEUE_LENGTH;
	f->count--;
	*bytesRead = n;
	complete(overlapped->event, n, 0);
	return unlockWith(1);
}

/* A report as long as the interface's report comes back as its next input report; on the IO
 * interface it also sets the pins. */
int WriteFile(int fd, const unsigned char *buffer, int length, int *bytesWritten, OVERLAPPED *overlapped)
{
	pthread_mutex_lock(&lock);
	Handle *f = openInterface(fd);
	if (f == NULL)
		return fail(errno);
	if (length != f->board->reportLength[f->iface])
		return fail(ERROR_INVALID_PARAMETER);
	if (f->iface == 0)
		memcpy(f->board->pins, buffer, length);
	arrive(f->board, f->iface, buffer);
	*bytesWritten = length;
	complete(overlapped->event, length, 0);
	return unlockWith(1);
}

int GetOverlappedResult(int fd, OVERLAPPED *overlapped, int *bytesTransferred, int wait)
{
	pthread_mutex_lock(&lock);
	Handle *e = get(overlapped->event, EVENT);
	if (e == NULL)
		return fail(ERROR_INVALID_HANDLE);
	while (e->busy && wait)
		pthread_cond_wait(&changed, &lock);
	if (e->busy)
		return fail(ERROR_IO_INCOMPLETE);
	*bytesTransferred = e->bytes;
	if (e->error != 0)
		return fail(e->error);
	return unlockWith(1);
}

int CancelIo(int fd)
{
	pthread_mutex_lock(&lock);
	Handle *f = get(fd, FILE_HANDLE);
	if (f == NULL)
		return fail(ERROR_INVALID_HANDLE);
	complete(f->pending, 0, ERROR_OPERATION_ABORTED);
	f->pending = 0;
	return unlockWith(1);
}

/* Waits for any one of the events; an auto-reset event is reset by the wait it ends. */
unsigned WaitForMultipleObjects(int count, intptr_t *events, int waitAll, int milliseconds)
{
	struct timespec until;
	clock_gettime(CLOCK_REALTIME, &until);
	until.tv_sec += milliseconds / 1000;
	until.tv_nsec += (milliseconds % 1000) * 1000000L;
	if (until.tv_nsec >= 1000000000L)
	{
		until.tv_sec++;
		until.tv_nsec -= 1000000000L;
	}
	pthread_mutex_lock(&lock);
	for (;;)
	{
		for (int i = 0; i < count; i++)
		{
			Handle *e = get(events[i], EVENT);
			if (e == NULL)
			{
				fail(ERROR_INVALID_HANDLE);
				return WAIT_FAILED;
			}
			if (e->signaled)
			{
				e->signaled = e->manualReset;
				return unlockWith(i);
			}
		}
		if (pthread_cond_timedwait(&changed, &lock, &until) != 0)
			return unlockWith(WAIT_TIMEOUT);
	}
}

intptr_t RegisterDeviceNotification(intptr_t recipient, void *filter, int flags)
{
	pthread_mutex_lock(&lock);
	window = recipient;
	return unlockWith(1);
}

int UnregisterDeviceNotification(intptr_t handle)
{
	pthread_mutex_lock(&lock);
	window = 0;
	return unlockWith(1);
}
