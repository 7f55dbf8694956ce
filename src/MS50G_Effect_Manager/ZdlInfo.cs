using System;

namespace MS50G_Effect_Manager
{
    /// <summary>
    /// zdlファイル情報
    /// </summary>
    public class ZdlInfo : IDisposable
    {
        //! <summary>
        //! zdlファイルの基本情報（tag_config）に書かれている名前
        //! </summary>
        public string displayName;
        //! <summary>
        //! パスを含んだファイル名
        //! </summary>
        public string fileName;
        //! <summary>
        //! default.zdlを指している
        //! </summary>
        public bool isDefault;
        //! <summary>
        //! MainFormで最後に選択したエフェクト
        //! </summary>
        public bool lastSelected;

        public ZdlInfo()
        {
            // Both names start empty, so neither is ever null before it is filled.
            this.displayName = "";
            this.fileName = "";
            // A new entry is never the default file and is never marked selected until the caller
            // sets these flags.
            this.isDefault = false;
            this.lastSelected = false;
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #region IDisposable Support
        public void Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを上の Dispose(ByVal disposing As Boolean) に入力します。
            this.Dispose(true);
            // Dispose(bool) holds no cleanup and no finalizer is declared, so disposing only
            // follows the pattern; the fields stay readable afterwards.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
