/*
 * Builds a push-button code string: a ':' start character, record type '5', then the function code
 * and subcode in decimal with no padding. For example, DataTransfer (47) with
 * TestBatteryDataRecord (3) gives ":5473".
 */
namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61
{
	class PushButtonCodeRecord
	{
		private static char START_CHAR = ':';
		private static char RECORD_TYPE = '5';

		public static readonly int UNIT_ID_RECORD_SUBCODE = 0;

		public enum FUNCTIONS
		{
			TransmitUnitIdRecord = 43,
			DataTransfer = 47,
		}

		public enum DATA_TRANSFER_SUBCODES
		{
			Ixtador61ShortDataRecord = 2,
			TestBatteryDataRecord = 3,
		}

		private int function_code;
		private int subcode;

		public PushButtonCodeRecord(int p_FunctionCode, int p_Subcode)
		{
			function_code = p_FunctionCode;
			subcode = p_Subcode;
		}

		public string GetString()
		{
			return START_CHAR.ToString() + RECORD_TYPE.ToString() + function_code.ToString() + subcode.ToString();
		}
	}
}
