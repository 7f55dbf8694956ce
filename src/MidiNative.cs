/*
 * Drives MIDI input and output through winmm.dll, keeping the state of each port in structs that
 * live in native memory. Input works through a callback. MidiInStart opens the port with the
 * CMidiIn's own address as the instance value, then hands winmm one prepared buffer. OnMidiIn
 * appends every filled buffer to data and gives the buffer back, until MidiInClose clears the
 * handle. Output sends one SysEx header at a time, preparing and unpreparing it around each send.
 * The wrappers return 1 on success and 0 on failure, the reverse of winmm's 0 for no error.
 */
using System;
using System.Runtime.InteropServices;

//
//  MIDI入力: the open port, the buffer given to it and the bytes received so far
//
[StructLayout(LayoutKind.Explicit, Size = 8352)]
public unsafe struct CMidiIn
{
	/// <summary>
	/// Zero whenever no input port is open. MidiInStart opens a port only in that case, and
	/// OnMidiIn drops buffers once MidiInClose has set it back to zero.
	/// </summary>
	[FieldOffset(0)] public IntPtr handle;
	/// <summary>
	/// Set to -1 by MidiInConstruct. MidiInOpen stores the port index here before the first
	/// MidiInStart.
	/// </summary>
	[FieldOffset(8)] public int deviceID;
	/// <summary>
	/// Number of valid bytes in data, from 0 to DataSize. OnMidiIn adds to it and MidiInDeleteData
	/// sets it back to 0.
	/// </summary>
	[FieldOffset(12)] public int length;
	/// <summary>
	/// Handed to winmm by address while the port is open, so the struct must not move until
	/// MidiInClose has unprepared it.
	/// </summary>
	[FieldOffset(16)] public midihdr_tag header;
	/// <summary>
	/// The offsets chain together: buffer runs 160 + 1024 = 1184, where data starts, and data ends
	/// at 1184 + 7168 = 8352, the declared Size.
	/// </summary>
	[FieldOffset(160)] public fixed byte buffer[MidiNative.BufferSize];
	[FieldOffset(1184)] public fixed byte data[MidiNative.DataSize];
}

//
//  MIDI出力
//
public struct CMidiOut
{
	/// <summary>
	/// Zero while closed. MidiOutOpen sets it and MidiOutClose clears it.
	/// </summary>
	public IntPtr handle;
}

//
//  MIDIHDR
//
[StructLayout(LayoutKind.Sequential)]
public unsafe struct midihdr_tag
{
	/// <summary>
	/// The fields follow the Win32 MIDIHDR in order. This code fills or reads only lpData,
	/// dwBufferLength and dwBytesRecorded; every other field stays zero from default.
	/// </summary>
	public byte* lpData;
	public uint dwBufferLength;
	public uint dwBytesRecorded;
	public IntPtr dwUser;
	public uint dwFlags;
	public IntPtr lpNext;
	public IntPtr reserved;
	public uint dwOffset;
	public IntPtr dwReserved0, dwReserved1, dwReserved2, dwReserved3, dwReserved4, dwReserved5, dwReserved6, dwReserved7;
}

//
//  winmm.dll によるMIDI入出力; 0以外が成功
//
public static unsafe class MidiNative
{
	/// <summary>
	/// Size of the single input buffer. A SysEx message longer than this arrives in several fills,
	/// and OnMidiIn appends them in order.
	/// </summary>
	public const int BufferSize = 1024;
	/// <summary>
	/// Upper limit on the bytes CMidiIn.data keeps. MyMidi's _recvBuffer has the same size, so a
	/// whole message always fits in it.
	/// </summary>
	public const int DataSize = 7168;
	//	MS-50Gのポート名 (大文字)
	public const string DeviceName = "MS-50G";
	/// <summary>
	/// Win32 values: the open flag that selects a function callback, and the input message sent
	/// when a SysEx buffer comes back filled.
	/// </summary>
	const uint CALLBACK_FUNCTION = 0x30000;
	const uint MIM_LONGDATA = 0x3C4;

	[StructLayout(LayoutKind.Sequential)]
	struct MidiCaps
	{
		/// <summary>
		/// Only szPname is read. The name is 32 ANSI characters, and the whole 52 bytes is passed
		/// as the size.
		/// </summary>
		public ushort wMid, wPid;
		public uint vDriverVersion;
		public fixed sbyte szPname[32];
		public fixed byte rest[12];
	}

	/// <summary>
	/// Signature of the winmm input callback. dwInstance carries the value given to midiInOpen, and
	/// for MIM_LONGDATA dwParam1 is the returned header.
	/// </summary>
	delegate void MidiInProc(IntPtr hMidiIn, uint wMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2);

	/// <summary>
	/// Each import returns 0 for no error, and the wrappers below turn that into 1.
	/// </summary>
	[DllImport("winmm.dll")] static extern uint midiInGetNumDevs();
	[DllImport("winmm.dll")] static extern uint midiOutGetNumDevs();
	[DllImport("winmm.dll")] static extern uint midiInGetDevCapsA(UIntPtr uDeviceID, MidiCaps* caps, uint cbMidiInCaps);
	[DllImport("winmm.dll")] static extern uint midiOutGetDevCapsA(UIntPtr uDeviceID, MidiCaps* caps, uint cbMidiOutCaps);
	[DllImport("winmm.dll")] static extern uint midiInOpen(out IntPtr lphMidiIn, uint uDeviceID, MidiInProc dwCallback, IntPtr dwInstance, uint dwFlags);
	[DllImport("winmm.dll")] static extern uint midiInPrepareHeader(IntPtr hMidiIn, midihdr_tag* lpMidiInHdr, uint cbMidiInHdr);
	[DllImport("winmm.dll")] static extern uint midiInUnprepareHeader(IntPtr hMidiIn, midihdr_tag* lpMidiInHdr, uint cbMidiInHdr);
	[DllImport("winmm.dll")] static extern uint midiInAddBuffer(IntPtr hMidiIn, midihdr_tag* lpMidiInHdr, uint cbMidiInHdr);
	[DllImport("winmm.dll")] static extern uint midiInStart(IntPtr hMidiIn);
	[DllImport("winmm.dll")] static extern uint midiInReset(IntPtr hMidiIn);
	[DllImport("winmm.dll")] static extern uint midiInClose(IntPtr hMidiIn);
	[DllImport("winmm.dll")] static extern uint midiOutOpen(out IntPtr lphMidiOut, uint uDeviceID, IntPtr dwCallback, IntPtr dwInstance, uint dwFlags);
	[DllImport("winmm.dll")] static extern uint midiOutPrepareHeader(IntPtr hMidiOut, midihdr_tag* lpMidiOutHdr, uint cbMidiOutHdr);
	[DllImport("winmm.dll")] static extern uint midiOutUnprepareHeader(IntPtr hMidiOut, midihdr_tag* lpMidiOutHdr, uint cbMidiOutHdr);
	[DllImport("winmm.dll")] static extern uint midiOutLongMsg(IntPtr hMidiOut, midihdr_tag* lpMidiOutHdr, uint cbMidiOutHdr);
	[DllImport("winmm.dll")] static extern uint midiOutClose(IntPtr hMidiOut);

	//	The callback stays referenced here for as long as the native side may call it.
	static readonly MidiInProc _midiInProc = OnMidiIn;

	/// <summary>
	/// Unmanaged heap memory does not move, so it can hold a CMidiIn whose address winmm keeps.
	/// Release it with Free.
	/// </summary>
	public static void* Allocate(uint size) { return (void*)Marshal.AllocHGlobal((int)size); }
	public static void Free(void* memory) { Marshal.FreeHGlobal((IntPtr)memory); }

	/// <summary>
	/// Zeroing the whole struct also zeroes handle and length, so a new CMidiIn reads as closed and
	/// empty.
	/// </summary>
	public static CMidiIn* MidiInConstruct(CMidiIn* midiIn)
	{
		*midiIn = default(CMidiIn);
		midiIn->deviceID = -1;
		return midiIn;
	}
	/// <summary>
	/// When no port is open, MidiInClose returns 0 at once, so destructing an unopened struct makes
	/// no native call.
	/// </summary>
	public static void MidiInDestruct(CMidiIn* midiIn) { MidiInClose(midiIn); }
	public static CMidiOut* MidiOutConstruct(CMidiOut* midiOut)
	{
		midiOut->handle = IntPtr.Zero;
		return midiOut;
	}
	public static void MidiOutDestruct(CMidiOut* midiOut) { MidiOutClose(midiOut); }

	public static int MidiInGetDeviceCount(CMidiIn* midiIn) { return (int)midiInGetNumDevs(); }
	public static int MidiOutGetDeviceCount(CMidiOut* midiOut) { return (int)midiOutGetNumDevs(); }

	public static string MidiInGetDeviceName(CMidiIn* midiIn, int index)
	{
		MidiCaps caps;
		// Returns the port name, or an empty string when winmm reports an error. new
		// string(sbyte*) stops at the first zero byte.
		return midiInGetDevCapsA((UIntPtr)(uint)index, &caps, (uint)sizeof(MidiCaps)) == 0 ? new string(caps.szPname) : "";
	}
	public static string MidiOutGetDeviceName(CMidiOut* midiOut, int index)
	{
		MidiCaps caps;
		return midiOutGetDevCapsA((UIntPtr)(uint)index, &caps, (uint)sizeof(MidiCaps)) == 0 ? new string(caps.szPname) : "";
	}

	//	受信データ: a SysEx message 0xF0 ... 0xF7, empty while the first byte is 0
	public static byte* MidiInGetExData(CMidiIn* midiIn) { return midiIn->data; }
	/// <summary>
	/// Clearing data[0] as well makes ProcEnter's 0xF0 test fail until a new message arrives.
	/// Always returns 1.
	/// </summary>
	public static int MidiInDeleteData(CMidiIn* midiIn)
	{
		midiIn->length = 0;
		midiIn->data[0] = 0;
		return 1;
	}

	public static int MidiInOpen(CMidiIn* midiIn, uint uDeviceID)
	{
		midiIn->deviceID = (int)uDeviceID;
		return MidiInStart(midiIn);
	}

	//	Opens port deviceID when it is not open yet, gives it the buffer and starts input.
	public static int MidiInStart(CMidiIn* midiIn)
	{
		uint size = (uint)sizeof(midihdr_tag);
		if (midiIn->handle == IntPtr.Zero)
		{
			IntPtr handle;
			// The struct's address goes to winmm as the callback instance, so OnMidiIn can find
			// length and data from it.
			if (midiInOpen(out handle, (uint)midiIn->deviceID, _midiInProc, (IntPtr)midiIn, CALLBACK_FUNCTION) != 0)
				return 0;
			midiIn->handle = handle;
			// The header is rebuilt on every fresh open so that flags left from an earlier session
			// are not passed to prepare.
			midiIn->header = default(midihdr_tag);
			midiIn->header.lpData = midiIn->buffer;
			midiIn->header.dwBufferLength = BufferSize;
			// If preparing or queuing fails, the port is closed and handle cleared, so a later
			// call starts over from an unopened state.
			if (midiInPrepareHeader(handle, &midiIn->header, size) != 0 || midiInAddBuffer(handle, &midiIn->header, size) != 0)
			{
				midiInClose(handle);
				midiIn->handle = IntPtr.Zero;
				return 0;
			}
		}
		// On a port that is already open, this line alone runs and restarts input.
		return midiInStart(midiIn->handle) == 0 ? 1 : 0;
	}

	public static int MidiInClose(CMidiIn* midiIn)
	{
		IntPtr handle = midiIn->handle;
		if (handle == IntPtr.Zero)
			return 0;
		// The handle is cleared before midiInReset, which hands back the queued buffer through the
		// callback. OnMidiIn then sees zero and does not queue it again.
		midiIn->handle = IntPtr.Zero;
		midiInReset(handle);
		midiInUnprepareHeader(handle, &midiIn->header, (uint)sizeof(midihdr_tag));
		return midiInClose(handle) == 0 ? 1 : 0;
	}

	//	Appends each filled buffer to the received bytes and gives the buffer back.
	static void OnMidiIn(IntPtr hMidiIn, uint wMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2)
	{
		CMidiIn* midiIn = (CMidiIn*)dwInstance;
		midihdr_tag* header = (midihdr_tag*)dwParam1;
		// Skips other messages, empty returns and any buffer arriving after close has begun.
		if (wMsg != MIM_LONGDATA || header->dwBytesRecorded == 0 || midiIn->handle == IntPtr.Zero)
			return;
		// Copies only what still fits. With length 7000 and 1024 bytes recorded, 168 bytes are
		// copied and the rest are dropped.
		int count = Math.Min((int)header->dwBytesRecorded, DataSize - midiIn->length);
		Buffer.MemoryCopy(header->lpData, midiIn->data + midiIn->length, count, count);
		midiIn->length += count;
		// Gives the same buffer back to winmm so the next part of the input can arrive.
		midiInAddBuffer(hMidiIn, header, (uint)sizeof(midihdr_tag));
	}

	public static int MidiOutOpen(CMidiOut* midiOut, uint uDeviceID)
	{
		IntPtr handle;
		// Opened with no callback, because sending does not wait for any output notification.
		if (midiOutOpen(out handle, uDeviceID, IntPtr.Zero, IntPtr.Zero, 0) != 0)
			return 0;
		midiOut->handle = handle;
		return 1;
	}

	public static int MidiOutClose(CMidiOut* midiOut)
	{
		IntPtr handle = midiOut->handle;
		if (handle == IntPtr.Zero)
			return 0;
		midiOut->handle = IntPtr.Zero;
		return midiOutClose(handle) == 0 ? 1 : 0;
	}

	//	Sends one SysEx message: prepare, send, unprepare.
	public static int MidiOutSend(CMidiOut* midiOut, midihdr_tag* header)
	{
		// The caller owns the header and its data and must set lpData and dwBufferLength. The
		// result of the unprepare call is not checked, and 1 is returned only when midiOutLongMsg
		// succeeded.
		uint size = (uint)sizeof(midihdr_tag);
		IntPtr handle = midiOut->handle;
		if (handle == IntPtr.Zero || midiOutPrepareHeader(handle, header, size) != 0)
			return 0;
		uint result = midiOutLongMsg(handle, header, size);
		midiOutUnprepareHeader(handle, header, size);
		return result == 0 ? 1 : 0;
	}
}
