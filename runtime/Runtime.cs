using System;

namespace Quabeto.Fortran
{
	/// <summary>
	/// The run-time library that linked programs call: the members the linker emits calls to.
	/// </summary>
	public static class Runtime
	{
		/// <summary>The alternate return number of the last routine (record 0x31).</summary>
		public static int AlternateReturn;

		/// <summary>The alternate return number, one per thread (record 0x31 with /MT).</summary>
		[ThreadStatic]
		public static int mtAlternateReturn;

		/// <summary>What checked code knows of its caller. A call to an unchecked routine clears it.</summary>
		[ThreadStatic]
		public static object CheckModeInfo;

		/// <summary>The pointer that an IntPtr holds (record 0x52).</summary>
		public static unsafe void* PtrFromIntPtr(IntPtr pointer)
		{
			return pointer.ToPointer();
		}

		/// <summary>Stops the program with a numbered run-time error, for example 15 for a missing ENTRY argument.</summary>
		public static void RuntimeError(int number)
		{
			throw new Exception("Run-time error " + number);
		}

		/// <summary>Called before a routine that was not compiled with checking (record 0x4b).</summary>
		public static void CancelCheckModeInfo()
		{
			CheckModeInfo = null;
		}
	}

	/// <summary>The debug data of a routine or a field (records 0x32, 0x33 and 0x34).</summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Field)]
	public sealed class DebugInfoAttribute : Attribute
	{
		public byte[] Data;

		public DebugInfoAttribute(byte[] data)
		{
			Data = data;
		}
	}

	/// <summary>COMPLEX: type id 0x17.</summary>
	public struct Complex
	{
		public float Real;
		public float Imaginary;
	}

	/// <summary>DOUBLE COMPLEX: type id 0x18.</summary>
	public struct DoubleComplex
	{
		public double Real;
		public double Imaginary;
	}
}
