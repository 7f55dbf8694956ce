/*
 * Stand-in for the Windows MIDI API (winmm.dll) and for the MS-50G pedal behind it.
 * Built as libwinmm.so, which Mono loads for DllImport("winmm.dll") through LD_LIBRARY_PATH.
 * It holds only the winmm functions that src/MidiNative.cs calls. While the folder named by
 * MS50G_PEDAL_DIR exists there is one MIDI in and one MIDI out port named "MS-50G"; otherwise none.
 * A SysEx message sent to the out port goes to the stand-in pedal, which keeps its files as plain
 * files in that folder and answers through the in port's callback (shared/DESIGN.md, "The protocol").
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint32_t UINT;
typedef uint32_t DWORD;
typedef uintptr_t DWORD_PTR;

typedef struct midihdr_tag {
	char *lpData;
	DWORD dwBufferLength;
	DWORD dwBytesRecorded;
	DWORD_PTR dwUser;
	DWORD dwFlags;
	struct midihdr_tag *lpNext;
	DWORD_PTR reserved;
	DWORD dwOffset;
	DWORD_PTR dwReserved[8];
} MIDIHDR;

typedef struct {
	uint16_t wMid, wPid;
	UINT vDriverVersion;
	char szPname[32];
} MIDICAPS;

typedef void (*MIDIINPROC)(void *, UINT, DWORD_PTR, DWORD_PTR, DWORD_PTR);

enum { BADDEVICEID = 2, INVALHANDLE = 5, NODRIVER = 6, UNPREPARED = 64, MIM_LONGDATA = 0x3C4,
	MHDR_DONE = 1, MHDR_PREPARED = 2, MHDR_INQUEUE = 4, DEVICE_ID = 0x58, SECTOR = 4096 };

/* The one in port and the one out port; a handle is the address of its port. */
static struct { int open, started; MIDIINPROC callback; DWORD_PTR instance; MIDIHDR *queue; } in_port;
static int out_port;

/* The pedal's own state. */
static int semaphore, file_mode, open_handle, next_handle = 1;
static FILE *open_file;
static char find_last[256];
static int finding;

static const char *pedal_dir(void)
{
	const char *dir = getenv("MS50G_PEDAL_DIR");
	struct stat st;
	return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? dir : NULL;
}

static void pedal_path(char *path, const char *name)
{
	snprintf(path, 4096, "%s/%s", pedal_dir(), name);
}

UINT midiInGetNumDevs(void) { return pedal_dir() ? 1 : 0; }
UINT midiOutGetNumDevs(void) { return pedal_dir() ? 1 : 0; }

static UINT get_caps(uintptr_t id, MIDICAPS *caps, UINT size)
{
	MIDICAPS c = { 0x52, 0, 0x100, "MS-50G" };
	if (id != 0 || !pedal_dir())
		return BADDEVICEID;
	memcpy(caps, &c, size < sizeof c ? size : sizeof c);
	return 0;
}

UINT midiInGetDevCapsA(uintptr_t id, MIDICAPS *caps, UINT size) { return get_caps(id, caps, size); }
UINT midiOutGetDevCapsA(uintptr_t id, MIDICAPS *caps, UINT size) { return get_caps(id, caps, size); }

UINT midiInOpen(void **handle, UINT id, DWORD_PTR callback, DWORD_PTR instance, DWORD flags)
{
	(void)flags;
	if (id != 0 || !pedal_dir())
		return BADDEVICEID;
	in_port.open = 1;
	in_port.started = 0;
	in_port.callback = (MIDIINPROC)callback;
	in_port.instance = instance;
	in_port.queue = NULL;
	*handle = &in_port;
	return 0;
}

UINT midiInPrepareHeader(void *h, MIDIHDR *hdr, UINT size)
{
	(void)size;
	if (h != &in_port || !in_port.open)
		return INVALHANDLE;
	hdr->dwFlags = MHDR_PREPARED;
	return 0;
}

UINT midiInUnprepareHeader(void *h, MIDIHDR *hdr, UINT size)
{
	(void)size;
	if (h != &in_port)
		return INVALHANDLE;
	hdr->dwFlags &= ~MHDR_PREPARED;
	return 0;
}

UINT midiInAddBuffer(void *h, MIDIHDR *hdr, UINT size)
{
	MIDIHDR **last = &in_port.queue;
	(void)size;
	if (h != &in_port || !in_port.open)
		return INVALHANDLE;
	if (!(hdr->dwFlags & MHDR_PREPARED))
		return UNPREPARED;
	hdr->dwFlags = (hdr->dwFlags & ~MHDR_DONE) | MHDR_INQUEUE;
	hdr->dwBytesRecorded = 0;
	hdr->lpNext = NULL;
	while (*last)
		last = &(*last)->lpNext;
	*last = hdr;
	return 0;
}

UINT midiInStart(void *h)
{
	if (h != &in_port || !in_port.open)
		return INVALHANDLE;
	in_port.started = 1;
	return 0;
}

/* Hands each queued buffer back empty, as Windows does. */
UINT midiInReset(void *h)
{
	if (h != &in_port || !in_port.open)
		return INVALHANDLE;
	in_port.started = 0;
	while (in_port.queue) {
		MIDIHDR *hdr = in_port.queue;
		in_port.queue = hdr->lpNext;
		hdr->dwFlags = (hdr->dwFlags & ~MHDR_INQUEUE) | MHDR_DONE;
		in_port.callback(h, MIM_LONGDATA, in_port.instance, (DWORD_PTR)hdr, 0);
	}
	return 0;
}

UINT midiInClose(void *h)
{
	if (h != &in_port || !in_port.open)
		return INVALHANDLE;
	in_port.open = 0;
	return 0;
}

UINT midiOutOpen(void **handle, UINT id, DWORD_PTR callback, DWORD_PTR instance, DWORD flags)
{
	(void)callback; (void)instance; (void)flags;
	if (id != 0 || !pedal_dir())
		return BADDEVICEID;
	out_port = 1;
	*handle = &out_port;
	return 0;
}

UINT midiOutClose(void *h)
{
	if (h != &out_port || !out_port)
		return INVALHANDLE;
	out_port = 0;
	return 0;
}

UINT midiOutPrepareHeader(void *h, MIDIHDR *hdr, UINT size)
{
	(void)size;
	if (h != &out_port || !out_port)
		return INVALHANDLE;
	hdr->dwFlags |= MHDR_PREPARED;
	return 0;
}

UINT midiOutUnprepareHeader(void *h, MIDIHDR *hdr, UINT size)
{
	(void)size;
	if (h != &out_port)
		return INVALHANDLE;
	hdr->dwFlags &= ~MHDR_PREPARED;
	return 0;
}

/* The pedal's reply, built here and then given to the in port buffer by buffer. */
static unsigned char reply[0x2100];
static int reply_length;

static void put_number(int32_t value)
{
	for (int i = 0; i < 5; i++)
		reply[reply_length++] = ((uint32_t)value >> (7 * i)) & 0x7F;
}

static void put_name(const char *name)
{
	for (; *name; name++)
		reply[reply_length++] = *name & 0x7F;
	reply[reply_length++] = 0;
}

static void start_reply(int cmd, int status)
{
	static const unsigned char head[] = { 0xF0, 0x52, 0x00, DEVICE_ID };
	memcpy(reply, head, sizeof head);
	reply_length = sizeof head;
	reply[reply_length++] = cmd;
	put_number(status);
}

static void send_reply(void)
{
	int sent = 0;
	reply[reply_length++] = 0xF7;
	while (sent < reply_length && in_port.open && in_port.started && in_port.queue) {
		MIDIHDR *hdr = in_port.queue;
		int size = reply_length - sent;
		if (size > (int)hdr->dwBufferLength)
			size = hdr->dwBufferLength;
		in_port.queue = hdr->lpNext;
		memcpy(hdr->lpData, reply + sent, size);
		sent += size;
		hdr->dwBytesRecorded = size;
		hdr->dwFlags = (hdr->dwFlags & ~MHDR_INQUEUE) | MHDR_DONE;
		in_port.callback(&in_port, MIM_LONGDATA, in_port.instance, (DWORD_PTR)hdr, 0);
	}
}

/* The request being read: its bytes after the command and the read position. */
static const unsigned char *request;
static int request_length, request_pos;

static int32_t get_number(void)
{
	uint32_t value = 0;
	for (int i = 0; i < 5 && request_pos < request_length; i++)
		value |= (uint32_t)request[request_pos++] << (7 * i);
	return (int32_t)value;
}

static void get_name(char *name, int size)
{
	int n = 0;
	while (request_pos < request_length && request[request_pos] != 0 && n < size - 1)
		name[n++] = request[request_pos++];
	name[n] = 0;
	request_pos++;
}

static void close_file(void)
{
	if (open_file)
		fclose(open_file);
	open_file = NULL;
	open_handle = 0;
}

/* Calls visit for each of the pedal's files; stops when visit returns non-zero. */
static void each_file(int (*visit)(const char *name, long size, void *arg), void *arg)
{
	DIR *dir = opendir(pedal_dir());
	struct dirent *entry;
	char path[4096];
	struct stat st;
	if (!dir)
		return;
	while ((entry = readdir(dir)) != NULL) {
		pedal_path(path, entry->d_name);
		if (stat(path, &st) == 0 && S_ISREG(st.st_mode) && visit(entry->d_name, st.st_size, arg))
			break;
	}
	closedir(dir);
}

static int count_file(const char *name, long size, void *arg)
{
	long *info = arg;
	(void)name;
	info[0]++;
	info[1] += (size + SECTOR - 1) / SECTOR;
	return 0;
}

static int erase_file(const char *name, long size, void *arg)
{
	char path[4096];
	(void)size; (void)arg;
	pedal_path(path, name);
	remove(path);
	return 0;
}

/* Keeps the first name after find_last in name order. */
static char found_name[256];
static long found_size;

static int find_file(const char *name, long size, void *arg)
{
	(void)arg;
	if ((!finding || strcmp(name, find_last) > 0) && (!found_name[0] || strcmp(name, found_name) < 0)) {
		snprintf(found_name, sizeof found_name, "%s", name);
		found_size = size;
	}
	return 0;
}

static void pedal_command(int cmd)
{
	char name[256], path[4096];
	unsigned char data[0x1000];
	int32_t value;
	long info[2] = { 0, 0 };
	int n;

	switch (cmd) {
	case 0x01: /* InfoRead: normal mode, files, sectors used, file-system version */
		each_file(count_file, info);
		start_reply(cmd, 0);
		put_number(0);
		put_number(info[0]);
		put_number(info[1]);
		put_number(1);
		break;
	case 0x02: /* GetSemaphore */
		start_reply(cmd, 0);
		put_number(semaphore);
		semaphore = 1;
		break;
	case 0x03: /* RelSemaphore */
		start_reply(cmd, 0);
		put_number(!semaphore);
		semaphore = 0;
		break;
	case 0x04: /* RefSemaphore */
		start_reply(cmd, 0);
		put_number(semaphore);
		break;
	case 0x05: /* FileModeStart */
		start_reply(cmd, 0);
		put_number(!semaphore);
		if (semaphore)
			file_mode = 1;
		break;
	case 0x06: /* FileModeEnd */
		start_reply(cmd, 0);
		put_number(!file_mode);
		file_mode = 0;
		close_file();
		break;
	case 0x07: /* format: erases every file */
		close_file();
		each_file(erase_file, NULL);
		start_reply(cmd, 0);
		break;
	case 0x09: /* FileOpen: 1 write (create or empty), 2 read */
		value = get_number();
		get_name(name, sizeof name);
		close_file();
		pedal_path(path, name);
		open_file = name[0] && !strchr(name, '/') ? fopen(path, value == 1 ? "wb" : "rb") : NULL;
		if (!open_file) {
			start_reply(cmd, 1);
			break;
		}
		open_handle = next_handle++;
		start_reply(cmd, 0);
		put_number(open_handle);
		break;
	case 0x0A: /* FileWrite */
		if (get_number() != open_handle || !open_file) {
			start_reply(cmd, 1);
			break;
		}
		for (n = 0; request_pos + 1 < request_length && n < (int)sizeof data; request_pos += 2)
			data[n++] = request[request_pos] << 4 | (request[request_pos + 1] & 0x0F);
		fwrite(data, 1, n, open_file);
		start_reply(cmd, 0);
		break;
	case 0x0B: /* FileRead */
		if (get_number() != open_handle || !open_file) {
			start_reply(cmd, 1);
			break;
		}
		value = get_number();
		n = fread(data, 1, value < (int)sizeof data ? value : (int)sizeof data, open_file);
		start_reply(cmd, 0);
		for (int i = 0; i < n; i++) {
			reply[reply_length++] = data[i] >> 4;
			reply[reply_length++] = data[i] & 0x0F;
		}
		break;
	case 0x0C: /* FileClose */
		value = get_number();
		start_reply(cmd, value != open_handle || !open_file);
		if (value == open_handle)
			close_file();
		break;
	case 0x0D: /* FindNext: the next file in name order */
		found_name[0] = 0;
		each_file(find_file, NULL);
		if (!found_name[0]) {
			start_reply(cmd, 1);
			break;
		}
		snprintf(find_last, sizeof find_last, "%s", found_name);
		finding = 1;
		start_reply(cmd, 0);
		put_number(found_size);
		put_name(found_name);
		break;
	case 0x0E: /* FindClose */
		finding = 0;
		start_reply(cmd, 0);
		break;
	case 0x0F: /* Flush */
		if (open_file)
			fflush(open_file);
		start_reply(cmd, 0);
		break;
	case 0x10: /* Cancel: closes an open file */
		close_file();
		start_reply(cmd, 0);
		break;
	case 0x08: /* descriptor */
		start_reply(cmd, 0);
		break;
	default:
		return;
	}
	send_reply();
}

static void pedal_receive(const unsigned char *msg, int length)
{
	static const unsigned char identity[] = { 0xF0, 0x7E, 0x7F, 0x06, 0x01, 0xF7 };
	static const unsigned char identity_reply[] = { 0xF0, 0x7E, 0x00, 0x06, 0x02, 0x52, DEVICE_ID,
		0x00, 0x00, 0x00, '1', '.', '0', '0' };
	if (length == sizeof identity && memcmp(msg, identity, length) == 0) {
		memcpy(reply, identity_reply, sizeof identity_reply);
		reply_length = sizeof identity_reply;
		send_reply();
		return;
	}
	/* A message addressed to another device ID is ignored. */
	if (length < 6 || msg[0] != 0xF0 || msg[1] != 0x52 || msg[2] != 0 || msg[3] != DEVICE_ID
		|| msg[length - 1] != 0xF7)
		return;
	request = msg + 5;
	request_length = length - 6;
	request_pos = 0;
	pedal_command(msg[4]);
}

UINT midiOutLongMsg(void *h, MIDIHDR *hdr, UINT size)
{
	(void)size;
	if (h != &out_port || !out_port)
		return INVALHANDLE;
	if (!(hdr->dwFlags & MHDR_PREPARED))
		return UNPREPARED;
	/* An unplugged pedal: the open port fails. */
	if (!pedal_dir())
		return NODRIVER;
	pedal_receive((const unsigned char *)hdr->lpData, hdr->dwBufferLength);
	hdr->dwFlags |= MHDR_DONE;
	return 0;
}
