/*
 * Wraps a native MIDI input object. The constructor allocates a native block and constructs the
 * object in it, and each method forwards to a native function with that pointer. Dispose or
 * finalization destructs and frees the object once. Open and Close turn a nonzero native result
 * into true.
 */
using System;

public unsafe class ManagedCMidiIn : IDisposable
{
	internal CMidiIn* _pMidiIn;

	public ManagedCMidiIn()
	{
		// If construction throws, the block is freed in finally; if allocation returns null,
		// _pMidiIn stays null.
		CMidiIn* memory = (CMidiIn*)MidiNative.Allocate(8352u);
		bool constructed = false;
		CMidiIn* midiIn = null;
		try
		{
			if (memory != null)
			{
				midiIn = MidiNative.MidiInConstruct(memory);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				MidiNative.Free(memory);
			}
		}
		_pMidiIn = midiIn;
	}

	~ManagedCMidiIn()
	{
		Dispose(false);
	}

	private void ReleaseMidiIn()
	{
		CMidiIn* midiIn = _pMidiIn;
		// Clearing the pointer makes any repeated call do nothing.
		if (midiIn != null)
		{
			MidiNative.MidiInDestruct(midiIn);
			MidiNative.Free(midiIn);
			_pMidiIn = null;
		}
	}

	protected virtual void Dispose(bool disposing)
	{
		ReleaseMidiIn();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	public string GetDeviceName(int index)
	{
		return MidiNative.MidiInGetDeviceName(_pMidiIn, index);
	}

	public int GetDeviceCount()
	{
		return MidiNative.MidiInGetDeviceCount(_pMidiIn);
	}

	public byte* GetExData()
	{
		return MidiNative.MidiInGetExData(_pMidiIn);
	}

	public int DeleteData()
	{
		return MidiNative.MidiInDeleteData(_pMidiIn);
	}

	public int Start()
	{
		return MidiNative.MidiInStart(_pMidiIn);
	}

	public uint DeviceID
	{
		get
		{
			// Reads and writes a 32-bit value directly at byte offset 8 of the native object, not
			// through a native call.
			return *(uint*)((byte*)_pMidiIn + 8);
		}
		set
		{
			*(uint*)((byte*)_pMidiIn + 8) = value;
		}
	}

	public bool Open(uint uDeviceID)
	{
		return MidiNative.MidiInOpen(_pMidiIn, uDeviceID) != 0;
	}

	public bool Close()
	{
		return MidiNative.MidiInClose(_pMidiIn) != 0;
	}
}
