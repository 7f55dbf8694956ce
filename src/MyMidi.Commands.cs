/*
 * Runs request/reply SysEx commands over the MIDI ports. Each request is built in _sendBuffer by
 * BeginRequest and the Put* methods. Request closes it with F7 and sends it with SendAndWait,
 * which blocks until ProcEnter, polling input, copies a complete reply into _recvBuffer and
 * signals _event. The reply is then parsed from _recvPos with the Read* methods. Public Send*
 * methods return the transport result and status by ref, while the protected ones fold both into
 * the older signed result through Result.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

//
//  MIDI送受信クラス: 受信とSysExコマンド
//
//	要求 F0 52 00 id cmd fields F7、応答 F0 52 00 id cmd status fields F7。
//	数値は32ビットを7ビットずつ5バイト (下位から)、名前はASCIIと0、データは1バイトを上位4ビット・下位4ビットの2バイト。
//	Send*: 0 応答あり、-10833 ポートなし・送信失敗、-10829 タイムアウト。
//	旧形式: 0以上が成功 (応答の値)、負が失敗。
//
public partial class MyMidi{
	//	受信バッファ
	protected byte[] _recvBuffer=new byte[MidiNative.DataSize];
	/// <summary>
	/// Length of the last complete reply in _recvBuffer, counting the leading F0 and the trailing
	/// F7.
	/// </summary>
	protected int _recvLength;
	/// <summary>
	/// Read cursor shared by ReadNumber, ReadName and FileRead. Each read moves it forward.
	/// </summary>
	protected int _recvPos;
	/// <summary>
	/// Count of bytes filled in _sendBuffer. BeginRequest resets it to 5.
	/// </summary>
	protected int _sendLength;

	//	受信処理 (10ms タイマ): 揃った SysEx を入力から移し、_event を立てる
	protected unsafe void ProcEnter(){
		if(_bRecieveThreadFlag==0||_midiIn._pMidiIn==null)
			return;
		byte* data=_midiIn.GetExData();
		int length=_midiIn._pMidiIn->length;
		// A message is only looked for once its start byte sits at data[0]; DeleteData clears that
		// byte between replies.
		if(data[0]!=0xF0)
			return;
		for(int i=1;i<length;i++){
			if(data[i]==0xF7){
				// If F7 is found at index 9, ten bytes are copied and _recvLength becomes 10.
				// Until F7 arrives, the partial bytes stay in place for the next tick.
				Marshal.Copy((IntPtr)data,_recvBuffer,0,i+1);
				_recvLength=i+1;
				// Clearing input here lets the next reply start again at data[0].
				_midiIn.DeleteData();
				_event.Set();
				return;
			}
		}
	}
	//	_sendBuffer を送り、応答を待つ
	protected unsafe int SendAndWait(){
		// The event is reset and input cleared before sending, so a reply left over from an
		// earlier request cannot be taken for this one.
		_event.Reset();
		_midiIn.DeleteData();
		// _sendBuffer is pinned only for the Out call, which uses it through lpData.
		fixed(byte* p=_sendBuffer){
			midihdr_tag header=new midihdr_tag();
			header.lpData=p;
			header.dwBufferLength=(uint)_sendLength;
			header.dwBytesRecorded=(uint)_sendLength;
			if(!_midiOut.Out(&header))
				return -10833;
		}
		if(!_event.WaitOne(3000))
			return -10829;
		// A reply starts with the five bytes F0 52 00 id cmd, so reading begins at the status
		// field.
		_recvPos=5;
		return 0;
	}
	protected void BeginRequest(byte cmd){
		_sendBuffer[0]=0xF0;
		_sendBuffer[1]=0x52;
		_sendBuffer[2]=0x00;
		_sendBuffer[3]=_deviceID;
		_sendBuffer[4]=cmd;
		_sendLength=5;
	}
	/// <summary>
	/// The value is treated as unsigned, with 7 bits per byte. 300 becomes 2C 02 00 00 00, and -1
	/// becomes 7F 7F 7F 7F 0F because the fifth byte holds only bits 28 to 31.
	/// </summary>
	protected void PutNumber(int value){
		for(int i=0;i<5;i++)
			_sendBuffer[_sendLength++]=(byte)(((uint)value>>(7*i))&0x7F);
	}
	protected void PutName(string name){
		foreach(byte c in Encoding.ASCII.GetBytes(name))
			_sendBuffer[_sendLength++]=c;
		_sendBuffer[_sendLength++]=0;
	}
	/// <summary>
	/// Each byte becomes a high nibble then a low nibble, so 0xA7 is sent as 0A 07 and no data byte
	/// reaches 0x80.
	/// </summary>
	protected void PutData(byte[] data,int offset,int size){
		for(int i=offset;i<offset+size;i++){
			_sendBuffer[_sendLength++]=(byte)(data[i]>>4);
			_sendBuffer[_sendLength++]=(byte)(data[i]&0x0F);
		}
	}
	/// <summary>
	/// Reverses PutNumber. Bits above 32 fall away in the shift, so -1 comes back as -1.
	/// </summary>
	protected int ReadNumber(){
		uint value=0;
		for(int i=0;i<5;i++)
			value|=(uint)_recvBuffer[_recvPos++]<<(7*i);
		return (int)value;
	}
	protected string ReadName(){
		int start=_recvPos;
		while(_recvBuffer[_recvPos]!=0)
			_recvPos++;
		// The post-increment steps past the terminating zero, leaving _recvPos on the next field.
		return Encoding.ASCII.GetString(_recvBuffer,start,_recvPos++-start);
	}
	//	コマンドを送り、応答の status を返す
	protected int Command(byte cmd,ref int status,params int[] fields){
		BeginRequest(cmd);
		foreach(int field in fields)
			PutNumber(field);
		return Request(ref status);
	}
	protected int Request(ref int status){
		// The closing F7 is added here, so every request built through Request is terminated.
		_sendBuffer[_sendLength++]=0xF7;
		int result=SendAndWait();
		// status is written only when a reply arrived; otherwise the caller's value stays.
		if(result==0)
			status=ReadNumber();
		return result;
	}
	//	値を1つ返すコマンド: 値、status の順に返す
	protected int ValueCommand(byte cmd,ref int value,ref int status,params int[] fields){
		// The value field is read only after a status of 0, because any other status ends the
		// reply early.
		int result=Command(cmd,ref status,fields);
		if(result==0&&status==0)
			value=ReadNumber();
		return result;
	}
	//	旧形式の結果
	protected static int Result(int result,int status,int value){
		// A transport error wins, for example -10829 stays -10829. Otherwise a status of 1 gives
		// -1, and 0 gives the value.
		int error=result!=0?result:status;
		return error!=0?-Math.Abs(error):value;
	}
	protected int CommandResult(byte cmd,params int[] fields){
		int status=0;
		return Result(Command(cmd,ref status,fields),status,0);
	}
	protected int ValueResult(byte cmd,params int[] fields){
		int value=0,status=0;
		return Result(ValueCommand(cmd,ref value,ref status,fields),status,value);
	}

	//	機器ID確認: 汎用の機器問い合わせ
	public int CheckDeviceID(){
		// The standard MIDI identity request, addressed to every device. It does not use
		// BeginRequest, so it works before _deviceID is known.
		byte[] request={0xF0,0x7E,0x7F,0x06,0x01,0xF7};
		request.CopyTo(_sendBuffer,0);
		_sendLength=request.Length;
		int result=SendAndWait();
		if(result==0){
			// The id is taken from reply byte 6, and the version from the four ASCII characters at
			// bytes 10 to 13. A version that is not numeric makes double.Parse throw.
			_deviceID=_recvBuffer[6];
			_versionStr=Encoding.ASCII.GetString(_recvBuffer,10,4);
			_version=double.Parse(_versionStr,CultureInfo.InvariantCulture);
		}
		return result;
	}
	//	01 情報読み出し
	public int InfoRead(){
		int status=0;
		// The reply carries four numbers after status, in this order.
		int result=Command(0x01,ref status);
		if(result==0&&status==0){
			m_Info=(uint)ReadNumber();
			m_Files=(uint)ReadNumber();
			m_Sectors=(uint)ReadNumber();
			m_FFS_Version=(uint)ReadNumber();
		}
		return Result(result,status,0);
	}
	//	02-04 セマフォ: 0 取得・解放・空き、1 取得済み・未取得・使用中
	public int SendGetSemaphore(ref int semaphoreStatus,ref int syscStatus){return ValueCommand(0x02,ref semaphoreStatus,ref syscStatus);}
	public int SendReleaseSemaphore(ref int semaphoreStatus,ref int syscStatus){return ValueCommand(0x03,ref semaphoreStatus,ref syscStatus);}
	protected int GetSemaphore(){return ValueResult(0x02);}
	protected int RelSemaphore(){return ValueResult(0x03);}
	protected int RefSemaphore(){return ValueResult(0x04);}
	//	05-06 ファイルモード: エラーコード、status の順
	public int SendFileModeStart(int mode,ref int fileModeStatus,ref int errorCode){return ValueCommand(0x05,ref fileModeStatus,ref errorCode,mode);}
	public int SendFileModeEnd(int mode,ref int fileModeStatus,ref int errorCode){return ValueCommand(0x06,ref fileModeStatus,ref errorCode,mode);}
	/// <summary>
	/// Both wrappers always pass mode 2.
	/// </summary>
	protected int FileModeStart(){return ValueResult(0x05,2);}
	protected int FileModeEnd(){return ValueResult(0x06,2);}
	//	07 フォーマット
	public int SendFileFormat(ref int fileModeStatus){return Command(0x07,ref fileModeStatus);}
	//	08 ディスクリプタ: 失敗の status を結果として返す
	public int SendFileDiscriptor(){
		int status=0;
		int result=Command(0x08,ref status);
		return result!=0?result:status;
	}
	protected int GetDiscriptor(){return CommandResult(0x08);}
	//	09 ファイルオープン: flag 1 書き込み、2 読み出し
	public int SendFileOpen(string path,int flag,ref uint handle){
		int status=0;
		BeginRequest(0x09);
		PutNumber(flag);
		PutName(path);
		int result=Request(ref status);
		if(result!=0)
			return result;
		// A nonzero status is returned as it is, positive, and handle is set only on status 0.
		if(status==0)
			handle=(uint)ReadNumber();
		return status;
	}
	/// <summary>
	/// Maps a positive status s to -s, so a refused open shows up as negative.
	/// </summary>
	protected int FileOpen(string path,int flag){return Result(SendFileOpen(path,flag,ref _fileHandle),0,0);}
	//	0A ファイル書き込み: 失敗の status を結果として返す
	public int SendFileWrite(uint handle,byte[] data,ref int syscStatus){return WriteData(handle,data,0,data.Length,ref syscStatus);}
	protected int FileWrite(byte[] data,int offset,int size){
		int status=0;
		return Result(WriteData(_fileHandle,data,offset,size,ref status),0,0);
	}
	/// <summary>
	/// The request fields are the handle followed by the nibble-split data, so each source byte
	/// takes two request bytes.
	/// </summary>
	protected int WriteData(uint handle,byte[] data,int offset,int size,ref int status){
		BeginRequest(0x0A);
		PutNumber((int)handle);
		PutData(data,offset,size);
		int result=Request(ref status);
		return result!=0?result:status;
	}
	//	0B ファイル読み出し: 読めたバイト数を返す
	protected int FileRead(byte[] buffer,int offset,int size){
		int status=0;
		int result=Command(0x0B,ref status,(int)_fileHandle,size);
		if(result!=0||status!=0)
			return Result(result,status,0);
		int count=0;
		// The loop stops before any pair that would reach the F7. A 13-byte reply holds 5 header,
		// 5 status and 2 data bytes and yields a count of 1.
		for(;_recvPos+2<_recvLength;_recvPos+=2)
			buffer[offset+count++]=(byte)(_recvBuffer[_recvPos]<<4|_recvBuffer[_recvPos+1]);
		return count;
	}
	//	0C ファイルクローズ
	public int SendFileClose(uint handle,ref int fileModeStatus){return Command(0x0C,ref fileModeStatus,(int)handle);}
	protected int FileClose(){return CommandResult(0x0C,(int)_fileHandle);}
	//	0D-0E ファイル検索: 名前順、残りがなければ status 1
	protected int FindNext(){
		int status=0;
		int result=Command(0x0D,ref status);
		if(result!=0||status!=0)
			return Result(result,status,0);
		// The reply carries the size before the name, and the lists are kept in step, one entry
		// each per call.
		_sizeList.Add(ReadNumber());
		_fileList.Add(ReadName());
		return 0;
	}
	protected int FindClose(){return CommandResult(0x0E);}
	//	0F フラッシュ、10 キャンセル
	protected int Flush(){return CommandResult(0x0F);}
	protected int Cancel(){return CommandResult(0x10);}
}
