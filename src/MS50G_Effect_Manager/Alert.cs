/*
 * Static helpers that each show one modal, OK-only message box with fixed English text, most with
 * the "Error" caption and the hand (stop) icon. No state is shared; a caller invokes the method
 * that matches its condition, and the call blocks until the user closes the box. Two methods take
 * a string and show nothing when it is null. Two protected helpers accept any text and caption for
 * subclasses.
 */
using System.Windows.Forms;

namespace MS50G_Effect_Manager
{
	//アラート関連クラス
	public class Alert
	{

		//! <summary>
		//! datファイルが見つからないとき
		//! </summary>
		public static void ShowAlertDatFileNotFound()
		{
			MessageBox.Show("Dat file not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! effect_list.dbが見つからないとき
		//! </summary>
		public static void ShowAlertEffectListNotFound()
		{
			MessageBox.Show("Effect list not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! datファイルの読み込みが失敗したとき
		//! </summary>
		public static void ShowAlertLoadingDatFileFailed()
		{
			MessageBox.Show("Loading dat file failed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! effect_list.dbの読み込みが失敗したとき
		//! </summary>
		public static void ShowAlertLoadingEffectListFailed()
		{
			MessageBox.Show("Loading effect list failed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! 指定されたエフェクトが見つからないとき
		//! </summary>
		public static void ShowAlertEffectNotFound(string effectName)
		{
			// A null name skips the box entirely, so the caller sees no alert at all; an empty
			// string still shows " not found.".
			if (effectName != null) {
				MessageBox.Show(effectName + " not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}


		//! <summary>
		//! MIDIInデバイスが開けなかったとき
		//! </summary>
		public static void ShowAlertCantOpenMIDIInDevice()
		{
			MessageBox.Show("Can't open MIDI In device.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! MIDIOutデバイスが開けなかったとき
		//! </summary>
		public static void ShowAlertCantOpenMIDIOutDevice()
		{
			MessageBox.Show("Can't open MIDI Out device.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! エフェクトが多すぎるとき
		//! </summary>
		public static void ShowAlertOverEffectLimit()
		{
			MessageBox.Show("Not enough memory. Manage the effects.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! 不正なデバイスが接続されているとき
		//! </summary>
		public static void ShowAlertIllegalDeviceConnected()
		{
			MessageBox.Show("Illegal device connected.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! ブートモードの場合
		//! </summary>
		public static void ShowAlertConnectDeviceOnBootMode()
		{
			MessageBox.Show("Please restart in normal mode.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! かなり古いバージョンが接続されているとき
		//! </summary>
		public static void ShowAlertUpdateAndMoreVersion()
		{
			MessageBox.Show("Please update your MS-50G to the latest version.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! 反応がなかったとき
		//! </summary>
		public static void ShowAlertFailedRespondenceReceived(int timing, int errCode)
		{
			// Both numbers appear in a fixed order, timing first: timing 3 and errCode 5 give
			// "Error (3:5)".
			MessageBox.Show(string.Format("Error ({0}:{1})", timing.ToString(), errCode.ToString()), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! 完了したとき
		//! </summary>
		public static void ShowAlertWriteEffectsComplete()
		{
			// The only public success message: empty caption and no icon, unlike the error boxes.
			MessageBox.Show("Complete! Please restart the pedal.", "", MessageBoxButtons.OK, MessageBoxIcon.None);
		}


		//! <summary>
		//! デバイスが見つからなかったとき
		//! </summary>
		public static void ShowAlertDeviceNotFound()
		{
			// The \n breaks the text onto two lines inside the box.
			MessageBox.Show("Device not found.\nPlease reconnect.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		//! <summary>
		//! タイムアウトエラー
		//! </summary>
		public static void ShowAlertTimeOutError(string errorSource)
		{
			// As in ShowAlertEffectNotFound, null suppresses the message altogether.
			if (errorSource != null) {
				// An errorSource of "read" gives "Time out error (read)".
				MessageBox.Show(string.Format("Time out error ({0})", errorSource), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}


		//! <summary>
		//! エラー
		//! </summary>
		public static void ShowAlertError(int errorCode)
		{
			// An errorCode of -1 gives "Error! (-1)".
			MessageBox.Show(string.Format("Error! ({0})", errorCode.ToString()), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}

        //! <summary>
        //! アラート表示
        //! </summary>
        protected static void ShowAlert(string informationText, string titleText)
        {
            // Same style as the public error methods, but the caller supplies both text and
            // caption; protected, so only Alert and its subclasses reach it.
            MessageBox.Show(informationText, titleText, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        protected static void ShowAlertNormal(string informationText, string titleText)
        {
            // No-icon variant, matching the look of the completion message.
            MessageBox.Show(informationText, titleText, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

		/// <summary>
		/// Every member is static, so an instance holds no state.
		/// </summary>
		public Alert()
		{
		}
	}
}
