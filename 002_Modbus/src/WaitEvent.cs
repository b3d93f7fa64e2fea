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
        public ManualResetEvent ManualReset { get { return null; } }

        /// <summary>
        /// The cancel state lives apart from the event, so setting it does not signal any waiter.
        /// </summary>
        private bool isCancelld_ = false;
        public void TryCancelled() { }
        public void UnTryCancelled() { }

        #endregion




        public void Reinit() { }

        public void Cancelled() { }
        public bool IsCancelled() { return true; }
    }
}
