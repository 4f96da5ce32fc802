/*
 * Recognises a short data record: a string exactly 49 characters long with '5' at index 1. On a
 * match it calls the request callback, if one was given, and returns 49; otherwise it returns 0.
 */
namespace ValbeLia.AlviNo.Domain.Audiometry.Audiometers.Ixtador61
{
	class ShortDataRecord : IRemoteRecord
	{
		private static readonly int LENGTH = 49;
		private static readonly char RECORD_TYPE = '5';

		private RequestDataDelegate requestMoreData;

		private enum recordOffset
		{
			RecordType = 1,
		}

		public ShortDataRecord(RequestDataDelegate requestData)
		{
			this.requestMoreData = requestData;
		}

		public int ProcessData(string receivedData)
		{
			// Length is tested first, so the read at index 1 only happens on a 49-character
			// string.
			if (receivedData.Length == LENGTH && receivedData[(int)recordOffset.RecordType] == RECORD_TYPE)
			{
				if (requestMoreData != null)
				{
					requestMoreData();
				}

				return receivedData.Length;
			}

			else
			{
				return 0;
			}
		}
	}
}
