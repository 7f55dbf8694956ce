/*
 * Wraps a native MIDI output object in the same way as the input wrapper. It allocates a block and
 * constructs the object in place, forwards each call with the pointer, and destructs and frees it
 * on Dispose or finalization.
 */
using System;

public unsafe class ManagedCMidiOut : IDisposable
{
	internal CMidiOut* _pMidiOut;

	public ManagedCMidiOut()
	{
		// If construction throws, the block is freed in finally; if allocation returns null,
		// _pMidiOut stays null.
		CMidiOut* memory = (CMidiOut*)MidiNative.Allocate(8u);
		bool constructed = false;
		CMidiOut* midiOut = null;
		try
		{
			if (memory != null)
			{
				midiOut = MidiNative.MidiOutConstruct(memory);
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
		_pMidiOut = midiOut;
	}

	~ManagedCMidiOut()
	{
		Dispose(false);
	}

	private void ReleaseMidiOut()
	{
		CMidiOut* midiOut = _pMidiOut;
		// Clearing the pointer makes any repeated call do nothing.
		if (midiOut != null)
		{
			MidiNative.MidiOutDestruct(midiOut);
			MidiNative.Free(midiOut);
			_pMidiOut = null;
		}
	}

	protected virtual void Dispose(bool disposing)
	{
		ReleaseMidiOut();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	public string GetDeviceName(int index)
	{
		return MidiNative.MidiOutGetDeviceName(_pMidiOut, index);
	}

	public int GetDeviceCount()
	{
		return MidiNative.MidiOutGetDeviceCount(_pMidiOut);
	}

	public bool Close()
	{
		return MidiNative.MidiOutClose(_pMidiOut) != 0;
	}

	public bool Open(uint uDeviceID)
	{
		return MidiNative.MidiOutOpen(_pMidiOut, uDeviceID) != 0;
	}

	/// <summary>
	/// Passes the caller's header pointer through unchanged and returns true when the native send
	/// reports nonzero.
	/// </summary>
	public bool Out(midihdr_tag* pMidiHdr)
	{
		return MidiNative.MidiOutSend(_pMidiOut, pMidiHdr) != 0;
	}
}
