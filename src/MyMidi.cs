/*
 * Drives a device over MIDI through a pair of native MIDI input and output handles: version and ID
 * checks, mode and semaphore commands, file listing, and file reads and writes. The constructor
 * starts a 10 ms timer that calls ProcEnter for reception. Most commands first pass PreProcedure,
 * which refuses while _bThreadFlag is 1, starts MIDI input on the chosen device and checks the
 * device ID; a negative result aborts the command. Writes load a local file into _binData and send
 * it in chunks, and reads fill _binData in 0x200-byte blocks. Dispose stops reception, then frees
 * the timer, the event and both MIDI wrappers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;

//
//  MIDI送受信クラス
//
public partial class MyMidi : IDisposable{
	public MyMidi(){
		//=== シグナル用イベント
		_event=new ManualResetEvent(false);
		_midiIn=new ManagedCMidiIn();
		_midiOut=new ManagedCMidiOut();
		_sendBuffer=new byte[0x10000];		
		// -1 means no device chosen yet; MidiInStart passes this value to the native side
		// unchanged.
		_inDevice=-1;
		_outDevice=-1;
		_bThreadFlag=0;
		_deviceID=0x58;//88
		// Init runs last, so the timer callback, which fires at once, sees every field already
		// set.
		Init();
	}
	protected System.Threading.Timer _recvTimer;
	protected System.Threading.TimerCallback _recvTimerCallback;
	public System.Threading.ManualResetEvent _event;//!< Manual Reset Event
	public ManagedCMidiIn _midiIn;
	public ManagedCMidiOut _midiOut;
	//
	//	送信バッファ
	protected byte[] _sendBuffer;
	//
	//	入力デバイス
	protected int _inDevice;
	//
	//	出力デバイス
	protected int _outDevice;
	//
	//	スレッド動作中=1	停止中=0
	protected int _bThreadFlag;
	//
	//	送受信結果格納
    public volatile int _result;
	public volatile int _respondenceResult;
	//
	//	デバイスID
	public byte _deviceID;
	public string _versionStr;
	public double _version;
	public List<string> _fileList;
	public List<int> _sizeList;
	//
	//	バイナリパス
	public string _filePath;
	//
	//	バイナリデータ
	public byte[] _binData;
	public int _binSize;
	public uint _fileHandle;
	//
	//	受信スレッド動作中=1	停止中=0
	public int _bRecieveThreadFlag;
	
	
	public uint m_Info;
	public uint m_Files;
	public uint m_Sectors;
	public uint m_FFS_Version;
	//	受信スレッド破棄
	private void StopReceiveThread(){
		_bRecieveThreadFlag=0;
		// The sleep gives the timer callback time to see the cleared flag before Dispose frees the
		// timer.
		Thread.Sleep(200);
	}
	//	受信スレッド
	protected void ProcTime(Object obj){ProcEnter();}
	//	Dispose
	protected virtual void Dispose(bool disposing){
		if(disposing){
			// Reception is stopped before the timer and event it may use are released.
			StopReceiveThread();
			_recvTimer.Dispose();
			_event.Close();
			_midiIn.Dispose();
			_midiOut.Dispose();
		}
	}
	//	バイナリ読み込み
	//	in:		path	パス
	//			fname	ファイル名
	//	ret:	<0:not found
	protected int LoadBin(string path,string fname){
		string fullPath=path+@"\"+fname;
		if(!File.Exists(fullPath))
			return -1;
		FileInfo fileInfo=new FileInfo(fullPath);
		
		// This opens the file named by path and fname. The mode passed to FileOpen in DoFileWrite
		// uses only the bare fname kept in _filePath.
		var fileStream=new FileStream(fullPath,FileMode.Open);
		var binaryReader=new BinaryReader(fileStream);
		ulong fileLength=(ulong)fileInfo.Length;
		byte[] bytes=binaryReader.ReadBytes((int)fileLength);
		_binData=bytes;
		var readLength=(ulong)bytes.Length;
		// A short read returns -1 and leaves _binSize and _filePath unchanged.
		if(readLength!=fileLength)
			return -1;
		_binSize=(int)readLength;
		_filePath=fname;
		binaryReader.Close();
		fileStream.Close();
		return 0;
	}
	//	バイナリ保存
	//	in:		path	パス
	//			fname	ファイル名
	protected int SaveBin(string path, string fname){return 0;}
	//	シーケンス前処理
	protected int PreProcedure(){
		// Returns -1 while _bThreadFlag is 1. Otherwise the result is that of CheckDeviceID.
		if(_bThreadFlag==1)
			return -1;
		if(!MidiInStart())
			return -1;
		return CheckDeviceID();
	}
	//	シーケンス後処理
	protected int PostProcedure(){return 0;}
	//	MIDI Inputを開始する
	//	void:	なし
	public unsafe bool MidiInStart(){
		// The chosen input device index is written into the native struct before input starts.
		_midiIn._pMidiIn->deviceID=_inDevice;
		return MidiNative.MidiInStart(_midiIn._pMidiIn)!=0;
	}

	public int Init(){
		TimerCallback tcb=new TimerCallback(ProcTime);
		_recvTimerCallback=tcb;
		_recvTimer=new System.Threading.Timer(tcb,null,0,10);//タイマ開始 interval 10ms
		_bRecieveThreadFlag=1;
		return 0;
	}
	
	public void CheckVersion(){
		if(PreProcedure()<0)
			return;
		// CheckDeviceID runs a second time here, after the one inside PreProcedure.
		CheckDeviceID();
	}
	
	public int FindFirst(string path){return 0;}
	
	public void DoFileModeStart(){
		if(PreProcedure()<0)
			return;
		FileModeStart();
	}
	public void DoFileModeEnd(){
		if(PreProcedure()<0)
			return;
		FileModeEnd();
	}
	public int DoGetSemaphore(){
		if(PreProcedure()<0)
			return -1;
		return GetSemaphore();
	}
	public int DoRelSemaphore(){
		if(PreProcedure()<0)
			return -1;
		return RelSemaphore();
	}
	public int DoRefSemaphore(){
		if(PreProcedure()<0)
			return -1;
		return RefSemaphore();
	}
	public int DoFlush(){
		if(PreProcedure()<0)
			return -1;
		return Flush();
	}
	public int DoCancel(){
		if(PreProcedure()<0)
			return -1;
		return Cancel();
	}
	public int DiskFormat(){
		if(_bThreadFlag==1)
			return 0;
		if(!MidiInStart())
			return 0;
		Debug.WriteLine("Disk Format");
		return 0;
	}
	public int DoInfoRead(){
		if(PreProcedure()<0)
			return -1;
		return InfoRead();
	}
	public void DoFileWrite(string path, string fname){
		// The checks short-circuit in order, so later steps run only after earlier ones succeed.
		// FileOpen gets mode 1 here, while DoFileRead passes 2.
		if(_bThreadFlag!=1 &&
		LoadBin(path,fname)>=0 &&
		MidiInStart() &&
		CheckDeviceID()>=0 &&
		GetDiscriptor()>=0 && 
		FileOpen(_filePath,1)>=0
		){
			int offset=0;
			// Sends the image in chunks of at most 0x800 bytes; e.g. 5000 bytes go as 2048, 2048,
			// 904. A failed chunk closes the device file and returns.
			do{
				int size=_binSize-offset;
				int chunkSize;
				if(size<=0x800){
					chunkSize=size;
				}else{
					chunkSize=0x800;
				}
				if(FileWrite(_binData,offset,chunkSize)<0){
					FileClose();
					return;
				}
				offset=chunkSize+offset;
			}while(_binSize!=offset);
			if(FileClose()>=0){
				Debug.Write("書き込み終了：");
				Debug.WriteLine(_filePath);
			}
		}
	}
	public void DoFileRead(string path, string fname){
		if(_bThreadFlag!=1 && 
		MidiInStart()
		){
			if(CheckDeviceID()>=0 &&
			GetDiscriptor()>=0 &&
			FileOpen(fname,2)>=0
			){
				Debug.Write("書き込み開始：");
				Debug.WriteLine(_filePath);
				_binSize=0;
				int readSize;
				do{
					// Reads 0x200-byte blocks into _binData until a block comes back short. For
					// example, a 1300-byte file reads 512, 512 and 276 bytes. _binData must be
					// large enough for the whole file.
					readSize=FileRead(_binData,_binSize,0x200);
					_binSize=_binSize+readSize;
				}while(readSize==0x200);
				Debug.Write("書き込み終了：");
				Debug.WriteLine(_filePath);
			}
			// FileClose runs once MidiInStart succeeds, even if the descriptor or open step
			// failed.
			FileClose();
		}
	}
	public int GetFileList(){
		if(_bThreadFlag==1)
			return -1;
		if(!MidiInStart())
			return -1;
		// _fileList and _sizeList are not created in the constructor. They must be assigned before
		// this call.
		_fileList.Clear();
		_sizeList.Clear();
		CheckDeviceID();
		// FindNext is repeated until it returns a negative value. FindClose then ends the search.
		while(FindNext()>=0){
		}
		FindClose();
		return 0;
	}
	public int GetFileLength(string path){
		return 0;
	}
	public int DeleteFile(string path){
		if(_bThreadFlag==1)
			return 0;
		MidiInStart();
		return 0;
	    
	}
	public unsafe int GetInputDeviceCount(){
		return MidiNative.MidiInGetDeviceCount(_midiIn._pMidiIn);
	}
	public unsafe int GetOutputDeviceCount(){
		return MidiNative.MidiOutGetDeviceCount(_midiOut._pMidiOut);
	}
	public string GetInputDeviceName(int index){
		return _midiIn.GetDeviceName(index);
	}
	public string GetOutputDeviceName(int index){
		return _midiOut.GetDeviceName(index);
	}
	public bool OpenInputDevice(int index){
		_inDevice=index;
		return MidiInStart();
	}
	public unsafe bool OpenOutputDevice(int index){
		_outDevice=index;
		// The index is stored before opening, so OutDevice reflects it even if the open fails.
		return MidiNative.MidiOutOpen(_midiOut._pMidiOut,(uint)index)!=0;
	}
	public unsafe bool CloseInputDevice(){
		return MidiNative.MidiInClose(_midiIn._pMidiIn)!=0;
	}
	public unsafe bool CloseOutputDevice(){
		return MidiNative.MidiOutClose(_midiOut._pMidiOut)!=0;
	}
	public int InDevice{
		get{
			return _inDevice;
		}
		set{
			_inDevice=value;
		}
	}
	public int OutDevice{
		get{
			return _outDevice;
		}
		set{
			_outDevice=value;
		}
	}
	public int ThreadFlag{
		get{
			return _bThreadFlag;
		}
		private set{
			_bThreadFlag=value;
		}
	}
	///	Dispose
	public void Dispose(){Dispose(true);GC.SuppressFinalize(this);}
}
