using System;

namespace MS50G_Effect_Manager
{
    /// <summary>
    /// セレクトエリアで最後に選択したエフェクト
    /// </summary>
    public class LastSelected : IDisposable
    {
        //! <summary>
        //! 表示名
        //! </summary>
        public string displayName;
        //! <summary>
        //! true:ON, false:OFF
        //! </summary>
        public bool selectedState;

        public LastSelected()
        {
            // Starts empty rather than null, so readers can compare or concatenate without a null
            // check.
            this.displayName = "";
            this.selectedState = false;
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #region IDisposable Support
        public void Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを上の Dispose(ByVal disposing As Boolean) に入力します。
            this.Dispose(true);
            // Dispose(bool) frees nothing and there is no finalizer, so this call has no effect
            // yet; it is kept for the standard pattern.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
