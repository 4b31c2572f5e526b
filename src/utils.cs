using System;
using System.Text;

namespace Quabeto
{
	/// <summary>Readers of the little-endian values of a DBK record. Each one steps i past what it reads.</summary>
	public static class utils
	{
		public static short bytes_to_int16(byte[] data, ref int i)
		{
			short value = BitConverter.ToInt16(data, i);
			i += 2;
			return value;
		}

		public static int bytes_to_int32(byte[] data, ref int i)
		{
			int value = BitConverter.ToInt32(data, i);
			i += 4;
			return value;
		}

		public static long bytes_to_int64(byte[] data, ref int i)
		{
			long value = BitConverter.ToInt64(data, i);
			i += 8;
			return value;
		}

		public static float bytes_to_float(byte[] data, ref int i)
		{
			float value = BitConverter.ToSingle(data, i);
			i += 4;
			return value;
		}

		public static double bytes_to_double(byte[] data, ref int i)
		{
			double value = BitConverter.ToDouble(data, i);
			i += 8;
			return value;
		}

		/// <summary>One byte: non-zero is true.</summary>
		public static bool bytes_to_bool(byte[] data, ref int i)
		{
			return data[i++] != 0;
		}

		/// <summary>The bytes up to a zero byte, which is stepped over.</summary>
		public static string bytes_to_string(byte[] data, ref int i)
		{
			int end = Array.IndexOf(data, (byte) 0, i);
			string text = Encoding.Default.GetString(data, i, end - i);
			i = end + 1;
			return text;
		}

		/// <summary>Exactly length bytes.</summary>
		public static string bytes_to_string(byte[] data, ref int i, int length)
		{
			string text = Encoding.Default.GetString(data, i, length);
			i += length;
			return text;
		}
	}
}
