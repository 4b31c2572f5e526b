/*
 * Links small DBK programs against a shared file of routines, then checks what the executables
 * print, how a bad link fails, and the methods they expose. routines() writes SQUARE, PLAIN and
 * ALT to routines.dbk. link_main appends that file after a caller's file and any options, requires
 * an exit code of 0, and runs the caller's executable. Calls are compared with the routine they
 * name: a mismatch fails the link, unless the call's flag byte relaxes the check. Other tests
 * cover by-address arguments, .NET and run-time library calls, check mode, per-thread alternate
 * returns and native STDCALL routines.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace Quabeto.Tests
{
	public class CallTests
	{
		/// <summary>SQUARE(N) compiled with checking, PLAIN() and ALT(), which sets alternate return 2.</summary>
		private static string routines()
		{
			// Flag 8 sets is_checked in declare_function. The two 0x3a records each load argument
			// 0, so mul yields N*N; for 6 that is 36.
			return new dbk_writer().routine("SQUARE", 8, 3, 3).record(0x3a, (short) 0).record(0x3a, (short) 0).op(dbk_writer.mul).end()
				.routine("PLAIN", 0, 0).end()
				.routine("ALT", 0, 0).ldc(2).record(0x31, (byte) 1).end().save("routines.dbk");
		}

		/// <summary>
		/// The caller's file comes before routines.dbk, so the executable takes the caller's name,
		/// name + ".exe". body.end() closes the caller's open routine.
		/// </summary>
		private static string link_main(string name, dbk_writer body, params string[] options)
		{
			string printed;
			// Two slots after the options: the caller's file, then routines.dbk.
			string[] args = new string[options.Length + 2];
			options.CopyTo(args, 0);
			args[options.Length] = body.end().save(name + ".dbk");
			args[options.Length + 1] = routines();
			Assert.Equal(0, dbk_writer.link(out printed, args));
			return dbk_writer.run(name + ".exe");
		}

		[Fact]
		public void calls_a_routine_of_another_file_with_arguments()
		{
			// SUMSQ(X, Y) = X*X + Y, its arguments by address (type 0x20 = int&).
			string other = new dbk_writer().record(0x16, 3, 0x20).routine("SUMSQ", 0, 3, 0x20, 0x20)
				.record(0x21, 0, 1, "X", (byte) 0, (byte) 0, 0).record(0x21, 1, 0, "Y", (byte) 0, (byte) 0, 0)
				.record(0x3a, (short) 0).op(dbk_writer.ldind_i4).record(0x3a, (short) 0).op(dbk_writer.ldind_i4).op(dbk_writer.mul)
				.record(0x3a, (short) 1).op(dbk_writer.ldind_i4).op(dbk_writer.add).end()
				// BUMP(N), N by value: stores N + 1 into its argument (mode 2), then prints it through its address (mode 1).
				.routine("BUMP", 0, 0, 3).record(0x3a, (short) 0).ldc(1).op(dbk_writer.add).record(0x3a, unchecked((short) 0x8000))
				.record(0x3a, (short) 0x4000).op(dbk_writer.ldind_i4).write_line(3).end().save("sumsq.dbk");
			// Record 0x16 makes type 0x20 from type 3 plus "&", and 0x24 makes 0x21 from type 0
			// plus "*". Pass 1 binds these before any routine record uses the ids.
			string main = new dbk_writer().record(0x16, 3, 0x20).record(0x24, 0, 0x21).routine("MAIN", 1, 0)
				.record(0x4d, 1, "A").record(0x4d, 2, "B").record(1, 1, 3).record(1, 2, 3)
				.ldc(3).variable(dbk_writer.stloc, 1).ldc(4).variable(dbk_writer.stloc, 2)
				.record(0x0e, 50, "SUMSQ", (byte) 0, 3, 0x20, 0x20).record(0x0e, 52, "BUMP", (byte) 0, 0, 3).ldc(41).record(0x0d, 52, 0, (byte) 0)
				.variable(dbk_writer.ldloca, 1).variable(dbk_writer.ldloca, 2).record(0x0d, 50, 0, (byte) 0).write_line(3)
				// A run-time library routine: PtrFromIntPtr(IntPtr) returning void* (type 0x21).
				.ldc(42).op(0xd3).record(0x0e, 51, "PtrFromIntPtr", (byte) 0, 0x21, 15).record(0x0d, 51, 0, (byte) 0).op(0x69).write_line(3)
				.end().save("calls.dbk");
			string printed;
			Assert.Equal(0, dbk_writer.link(out printed, main, other));
			// BUMP prints 41 + 1 = 42. SUMSQ(3, 4) gives 3*3 + 4 = 13. 42 passed through
			// PtrFromIntPtr and back prints 42.
			Assert.Equal("42\n13\n42\n", dbk_writer.run("calls.exe"));
			// The generated type is named after the first DBK file, calls.dbk.
			System.Type calls = Assembly.LoadFrom(Path.Combine(dbk_writer.directory, "calls.exe")).GetType("calls");
			// BUMP's starg 0 and ldarga 0 each take a two-byte operand.
			Assert.Contains("FE-0B-00-00-FE-0A-00-00-4A", System.BitConverter.ToString(calls.GetMethod("BUMP").GetMethodBody().GetILAsByteArray()));
			// Parameter names come from the 0x21 records in lower case. X's record differs from
			// Y's in its second field, and only X is expected to carry the In attribute.
			ParameterInfo[] parameters = calls.GetMethod("SUMSQ").GetParameters();
			Assert.Equal("x", parameters[0].Name);
			Assert.True(parameters[0].IsIn);
			Assert.Equal("y", parameters[1].Name);
		}

		[Fact]
		public void calls_library_and_dotnet_methods_function_pointers_and_threads()
		{
			// Record 0x3d binds type ids 0x30 and 0x31 to .NET classes by name, so locals T and SB
			// hold a Thread and a StringBuilder.
			dbk_writer main = new dbk_writer().record(0x3d, 0x30, "System.Threading.Thread").record(0x3d, 0x31, "System.Text.StringBuilder")
				.routine("MAIN", 1, 0).record(0x4d, 1, "T").record(0x4d, 2, "SB").record(1, 1, 0x30).record(1, 2, 0x31)
				.record(0x0f, "CancelCheckModeInfo", 0)
				.record(9, (short) 0x23, 2.0).record(9, (short) 0x23, 10.0).record(0x17, "Pow", (byte) 1).write_line(6)
				.ldc(3).ldc(8).record(0x51, (byte) 0, "System.Math", "Max", 0, 3, 3).write_line(3)
				.text("ab").record(0x35, (byte) 1, "System.Text.StringBuilder", "ctor(System.String)").variable(dbk_writer.stloc, 2)
				.variable(dbk_writer.ldloc, 2).text("cd").record(0x35, (byte) 0, "System.Text.StringBuilder", "Append(System.String)").op(0x26)
				.variable(dbk_writer.ldloc, 2).record(0x35, (byte) 0, "System.Text.StringBuilder", "ToString()").write_line(13)
				.ldc(6).record(0x1b, "SQUARE").record(0x1c, 3, 3).write_line(3)
				.op(0x14).record(0x1b, "ALT").record(0x42).variable(dbk_writer.stloc, 1)
				.variable(dbk_writer.ldloc, 1).record(0x35, (byte) 0, "System.Threading.Thread", "Start()")
				.variable(dbk_writer.ldloc, 1).record(0x35, (byte) 0, "System.Threading.Thread", "Join()")
				.record(0x31, (byte) 0).write_line(3);
			// Pow(2, 10) gives 1024 and Max(3, 8) gives 8. The StringBuilder holds "ab" + "cd".
			// SQUARE(6) gives 36. ALT, run on the thread T, sets alternate return 2, which the
			// 0x31 record reads after Join.
			Assert.Equal("1024\n8\nabcd\n36\n2\n", link_main("library_calls", main));
		}

		[Fact]
		public void a_call_that_differs_from_the_routine_fails_the_link()
		{
			// The first call passes two arguments. The second declares return type 6 for SQUARE's
			// single argument.
			dbk_writer[] calls = new dbk_writer[]
			{
				new dbk_writer().record(0x0e, 50, "SQUARE", (byte) 0, 3, 3, 3),
				new dbk_writer().record(0x0e, 50, "SQUARE", (byte) 0, 6, 3)
			};
			// Only the call's argument types appear in the message. A call that differs only in
			// its result still names SQUARE(System.Int32).
			string[] messages = new string[] { "*** Inconsistent call to SQUARE(System.Int32,System.Int32)", "*** Inconsistent call to SQUARE(System.Int32)" };
			for (int k = 0; k < calls.Length; k++)
			{
				string printed;
				// Each mismatch makes link return 1 and write its message. Carriage returns are
				// removed before the exact comparison.
				Assert.Equal(1, dbk_writer.link(out printed, calls[k].routine("MAIN", 1, 0).end().save("mismatch.dbk"), routines()));
				Assert.Equal(messages[k] + "\n", printed.Replace("\r", ""));
			}
			// Flag 8: the result is not used, so its type is not checked; flag 1: nothing is checked.
			dbk_writer unchecked_calls = new dbk_writer().routine("MAIN", 1, 0)
				.record(0x0e, 50, "SQUARE", (byte) 8, 6, 3).record(0x0e, 51, "SQUARE", (byte) 1, 6, 6);
			// An empty output means both relaxed calls linked and the program ran without
			// printing.
			Assert.Equal("", link_main("unchecked_calls", unchecked_calls));
		}

		[Fact]
		public void a_checked_call_cancels_check_mode_only_for_unchecked_routines()
		{
			dbk_writer main = new dbk_writer().routine("MAIN", 1, 0)
				.record(0x0e, 50, "SQUARE", (byte) 8, 3, 3).record(0x0e, 51, "PLAIN", (byte) 0, 0)
				.text("set").record(0x46, (short) dbk_writer.stsfld, "Quabeto.Fortran.Runtime.CheckModeInfo")
				.record(0x4b).ldc(1).record(0x0d, 50, 0, (byte) 0).op(0x26)
				.record(0x46, (short) dbk_writer.ldsfld, "Quabeto.Fortran.Runtime.CheckModeInfo").write_line(14)
				.record(0x4b).record(0x0d, 51, 0, (byte) 0)
				.record(0x46, (short) dbk_writer.ldsfld, "Quabeto.Fortran.Runtime.CheckModeInfo").write_line(14);
			// After the checked SQUARE, CheckModeInfo still prints "set". After the unchecked
			// PLAIN it prints as an empty line.
			Assert.Equal("set\n\n", link_main("checked_call", main));
		}

		[Fact]
		public void the_alternate_return_is_per_thread_with_MT()
		{
			// ALT stores 2; the caller loads it, then reads Runtime.AlternateReturn itself.
			System.Func<dbk_writer> main = () => new dbk_writer().routine("MAIN", 1, 0)
				.record(0x0e, 50, "ALT", (byte) 0, 0).record(0x0d, 50, 0, (byte) 0).record(0x31, (byte) 0).write_line(3)
				.record(0x46, (short) dbk_writer.ldsfld, "Quabeto.Fortran.Runtime.AlternateReturn").write_line(3);
			// Without /MT the caller's own read of Runtime.AlternateReturn also gives 2. With /MT
			// that read gives 0, while the 0x31 record still yields 2.
			Assert.Equal("2\n2\n", link_main("alternate_return", main()));
			Assert.Equal("2\n0\n", link_main("alternate_return", main(), "/MT"));
		}

		[Fact]
		public void stdcall_routines_come_from_the_native_libraries()
		{
			string main = new dbk_writer().routine("MAIN", 1, 0).ldc(-5)
				.record(0x0e, 52, "abs@4", (byte) 2, 3, 3).record(0x0d, 52, 0, (byte) 0).write_line(3).end().save("stdcall.dbk");
			string printed;
			// With no native library named, the link fails. The message names abs without its "@4"
			// suffix.
			Assert.Equal(1, dbk_writer.link(out printed, main));
			Assert.StartsWith("*** STDCALL function abs not found", printed);
			// Both spellings of the option are accepted. The C library's abs then prints 5 for -5.
			Assert.Equal(0, dbk_writer.link(out printed, "/NATIVE", "libm.so.6", "/native", "libc.so.6", main));
			Assert.Equal("5\n", dbk_writer.run("stdcall.exe"));
		}
	}
}
