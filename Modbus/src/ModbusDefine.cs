namespace Modbus
{
    public enum PortType
    {
        None,
        Serial,
        Net,
        Remote,
        /// <summary>
        /// Max comes after the last real port kind.
        /// </summary>
        Max,
    }

    //功能码定义
    public enum ModbusFuncCode : byte
    {
        ReadCoil = 0x01,                    //读线圈

        ReadReg = 0x03,                     //读保持寄存器

        ReadInputReg = 0x04,                //读输入寄存器

        WriteSingleCoil = 0x05,             //写单个线圈

        WriteSingleReg = 0x06,              //写单个保持寄存器

        Read_Exceptiion_Status = 0x07,      //读出指定设备的 8 位异常状态

        Diagnositics = 0x08,                //回送信息命令

        Get_Comm_Event_Counter = 0x0B,      //从服务器读取通信事件计数器的状态

        Get_Comm_Event_Log = 0x0C,          //从服务器读取现有的通信事件记录

        WriteMulCoils = 0x0F,               //写多个线圈

        WriteMulRegs = 0x10,                //写多个保持寄存器

        ReadDeviceID = 0x11,                //读从机ID

        ReadFile = 0x14,                    //读文件

        WriteFile = 0x15,                   //写文件

        ShopRead = 0x19,                    //黑匣子数据读取

        ServoRead = 0x2B,                   //伺服数据读取

        GroupRead = 0x41,                   //群读

        ReadUniqueID = 0x42,                //读取唯一性ID

        WriteCipher = 0x43,                 //写密文

        Login_Server = 0x44,                //上线

        ReadMac = 0x45,                     //读取mac地址

        Write_Oem = 0x50,                   //设置oem

        Query_Status = 0x63,                //查询状态

        ReadDWord = 0x64,                   //读双字
        /// <summary>
        /// Takes 0x65, one past ReadDWord, and moves if a code is added after it.
        /// </summary>
        Max,
    }

    /// <summary>
    /// 允许网与网之间传输 或网与串口之间传输
    /// </summary>
    public enum NetMode
    {
        Normal,
        Mac,
    }

    //执行modbus命令的一些返回值
    public enum ModbusResult
    {
        Ok,                                 //成功
        Err,                                //未知错误
        SerialErr,                          //端口操作失败
        CrcErr,                             //CRC校验错误
        Device_Unconnected,                 //设备未连接
        ModBus_FileNum,                     //文件文件名或文件号超出范围
        ModBus_RecordNum,                   //记录号超出范围
        Cancelled,                          //取消传输
        Station_Err,                        //站号不匹配

        /// <summary>
        /// Explicit value, so there is a gap after Station_Err (8); 9 belongs to no member.
        /// </summary>
        OEM_UnMatch = 0x0A,                 //OEM不匹配

        /// <summary>
        /// From 0x80 up the values match the Modbus rule that an exception reply sets the high bit
        /// of the function code.
        /// </summary>
        FuncCode_Err = 0x80,                //功能码不支持
        /// <summary>
        /// 0x94 is 0x80 | ReadFile (0x14) and 0x95 is 0x80 | WriteFile (0x15), so they must change
        /// together with those codes.
        /// </summary>
        Read_File_Record_Err = 0x94,        //读取文件记录失败
        Write_File_Record_Err = 0x95,       //写入文件记录失败

        /// <summary>
        /// Upper bound placed just past the last result code.
        /// </summary>
        Max = 0x96,
    }
}
