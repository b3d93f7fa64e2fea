/*
 * Exposes open state, closing, clearing, a receive timeout and raw buffer send and receive.
 */
namespace Modbus
{
    public interface IDevice
    {
        int ReceiveTimeOut { get; set; }

        bool IsOpen { get; }

        void Closed();

        void clear();

        int Send(byte[] buffer, int offset, int length);
        int Receive(byte[] buffer, int offset, int length);
    }
}
