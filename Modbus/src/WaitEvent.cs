/*
 * Holds a manual-reset event and a cancel flag for asynchronous waits. Cancelled sets the flag and
 * then signals the event, so a woken waiter sees the cancellation. TryCancelled only sets the
 * flag, and Reinit clears both before the object is reused.
 */
using System.Threading;

namespace Modbus
{
    /// <summary>
    /// 非同期待機のイベントを保持するクラスです。
    /// </summary>
    public class WaitEvent
    {
        #region プロパティ

        private ManualResetEvent manualReset_ = new ManualResetEvent(false);
        public ManualResetEvent ManualReset { get { return manualReset_; } }

        private bool isCancelled_ = false;
        public void TryCancelled() { isCancelled_ = true; }
        public void UnTryCancelled() { isCancelled_ = false; }

        #endregion




        public void Reinit() { isCancelled_ = false; manualReset_.Reset(); }

        public void Cancelled() { isCancelled_ = true; manualReset_.Set(); }
        public bool IsCancelled() { return isCancelled_; }
    }
}
