/*
 * Event argument types that carry their own copy of a byte array. MD5ChangedEventArgs also carries
 * a fingerprint string, stored exactly as given. Because the array is copied, later changes to the
 * caller's array do not alter NewData.
 */
using System;
using System.Security.Cryptography;

namespace ManualMD5
{
	public class MD5ChangingEventArgs : EventArgs
	{
		public readonly byte[] NewData;
		public MD5ChangingEventArgs(byte[] data)
		{
			byte[] TheData = new byte[data.Length];
			for (int i = 0; i < data.Length; i++)
			{
				TheData[i] = data[i];
			}
			NewData = TheData;
		}
		public MD5ChangingEventArgs(string data)
		{
			byte[] TheData = new byte[data.Length];
			for (int i = 0; i < data.Length; i++)
			{
				// The cast keeps only the low byte of each char, so U+0141 becomes 0x41.
				TheData[i] = (byte)data[i];
			}
			NewData = TheData;
		}
	}


	public class MD5ChangedEventArgs : EventArgs
	{
		public readonly byte[] NewData;
		public readonly string FingerPrint;
		public MD5ChangedEventArgs(byte[] data, string HashedValue)
		{
			byte[] TheData = new byte[data.Length];
			for (int i = 0; i < data.Length; i++)
			{
				TheData[i] = data[i];
			}
			NewData = TheData;
			FingerPrint = HashedValue;
		}
		public MD5ChangedEventArgs(string data, string HashedValue)
		{
			byte[] TheData = new byte[data.Length];
			for (int i = 0; i < data.Length; i++)
			{
				TheData[i] = (byte)data[i];
			}
			NewData = TheData;
			FingerPrint = HashedValue;
		}
	}
}
