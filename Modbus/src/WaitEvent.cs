using System.Threading;

namespace Modbus
{
    /// <summary>
    /// 非同期待機のイベントを保持するクラスです。
    /// </summary>
    public class WaitEvent
    {
        #region プロパティ

        /// <summary>
        /// This event starts unsignaled and is created with the instance.
        /// </summary>
        private ManualResetEvent monitor_ = new ManualResetEvent(false);
        public ManualResetEvent ManualReset { get { return monitor_; } }

        /// <summary>
        /// The cancel state lives apart from the event, so setting it does not signal any waiter.
        /// </summary>
        private bool isCancelld_ = false;
        public void TryCancelled() { isCancelld_ = true; }
        public void UnTryCancelled() { isCancelld_ = false; }

        #endregion




        public void Reinit() { isCancelld_ = false; monitor_.Reset(); }

        public void Cancelled() { isCancelld_ = true; monitor_.Set(); }
        public bool IsCancelled() { return isCancelld_; }
    }
}
