/*
 * File kinds numbered upward from 1, so each member's value is its position in the list.
 */
namespace MotionController.firmware
{
	#region 自定义数据类型
	public enum MODBUS_FILE_TYPE
	{
		MODBUS_FILE_USER_HEADER = 1,
		MODBUS_FILE_USER_PROG,
		MODBUS_FILE_USER_SOURCE,
		MODBUS_FILE_PLC_PARA,
		MODBUS_FILE_USER_GLOBAL,
		MODBUS_FILE_PLC_PROP,
		MODBUS_FILE_INSTRU_TABLE,
		MODBUS_FILE_SOFT_ELEM_TABLE,
		MODBUS_FILE_INTER,
		MODBUS_CANOPEN_PARAM,
		MODBUS_MQTT_CONFIG,
		MODBUS_MQTT_RUN_DATA,
		/// <summary>
		/// Takes 13, the value after MODBUS_MQTT_RUN_DATA.
		/// </summary>
		MODBUS_FILE_USER_HEADER_Ex
	}
	#endregion
}
