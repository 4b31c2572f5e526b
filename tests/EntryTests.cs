/*
 * Tests that a linked program runs each routine begun by an ENTRY record from that point, fails
 * with run-time error 15 when an entry uses an argument it wasn't given, and runs nested catch and
 * finally blocks in order. calc builds the callee file and run_main builds MAIN around a test's
 * body. run_main then links both files in process, requires exit code 0, and runs the executable.
 */
using Xunit;

namespace Quabeto.Tests
{
	public class EntryTests
	{
		/// <summary>
		/// CALC(A, B) = A + B, with ENTRY TWICEB(B) = 2 * B and ENTRY ONLYA(A) = A + B, which lacks B.
		/// Each 0x37 holds: name, a byte, flags, the argument map (count, values), return type, argument types.
		/// </summary>
		private static string calc(bool with_end)
		{
			dbk_writer dbk = new dbk_writer().record(0x16, 3, 0x20).routine("CALC", 0, 3, 0x20, 0x20)
				.record(0x3a, (short) 0).op(dbk_writer.ldind_i4).record(0x3a, (short) 1).op(dbk_writer.ldind_i4).op(dbk_writer.add).op(dbk_writer.ret)
				.record(0x37, "TWICEB", (byte) 0, 0, 2, 0, 1, 3, 0x20)
				.record(0x3a, (short) 1).op(dbk_writer.ldind_i4).ldc(2).op(dbk_writer.mul).op(dbk_writer.ret)
				.record(0x37, "ONLYA", (byte) 0, 0, 2, 1, 0, 3, 0x20)
				.record(0x3a, (short) 0).op(dbk_writer.ldind_i4).record(0x3a, (short) 1).op(dbk_writer.ldind_i4).op(dbk_writer.add);
			// With with_end the file closes with ret plus record 7; without it, only a bare ret,
			// so both endings get linked.
			return (with_end ? dbk.end() : dbk.op(dbk_writer.ret)).save("calc.dbk");
		}

		/// <summary>MAIN: X = 3, Y = 5, then the body; type 0x30 is System.Exception.</summary>
		private static string run_main(System.Func<dbk_writer, dbk_writer> body, bool with_end)
		{
			// Ids 50, 51 and 52 name CALC, TWICEB and ONLYA for the 0x0d calls in each body.
			dbk_writer main = new dbk_writer().record(0x16, 3, 0x20).record(0x3d, 0x30, "System.Exception").routine("MAIN", 1, 0)
				.record(0x4d, 1, "X").record(0x4d, 2, "Y").record(1, 1, 3).record(1, 2, 3)
				.record(0x0e, 50, "CALC", (byte) 0, 3, 0x20, 0x20).record(0x0e, 51, "TWICEB", (byte) 0, 3, 0x20).record(0x0e, 52, "ONLYA", (byte) 0, 3, 0x20)
				.ldc(3).variable(dbk_writer.stloc, 1).ldc(5).variable(dbk_writer.stloc, 2);
			string printed;
			Assert.Equal(0, dbk_writer.link(out printed, body(main).end().save("entry.dbk"), calc(with_end)));
			// The output is stdout followed by stderr, so an uncaught exception's text can be
			// matched.
			return dbk_writer.run("entry.exe");
		}

		[Fact]
		public void each_ENTRY_is_a_method_that_starts_at_its_place()
		{
			foreach (bool with_end in new bool[] { true, false })
			{
				// CALC(3, 5) = 3 + 5 = 8 and TWICEB(5) = 2 * 5 = 10.
				Assert.Equal("8\n10\n", run_main(dbk => dbk
					.variable(dbk_writer.ldloca, 1).variable(dbk_writer.ldloca, 2).record(0x0d, 50, 0, (byte) 0).write_line(3)
					.variable(dbk_writer.ldloca, 2).record(0x0d, 51, 0, (byte) 0).write_line(3), with_end));
			}
		}

		[Fact]
		public void a_missing_ENTRY_argument_is_run_time_error_15()
		{
			Assert.Contains("System.Exception: Run-time error 15", run_main(dbk => dbk.variable(dbk_writer.ldloca, 1).record(0x0d, 52, 0, (byte) 0).write_line(3), true));
		}

		[Fact]
		public void exception_blocks_catch_and_finally()
		{
			// try { try { 1 / 0 } finally { "inner" } } catch (Exception e) { e.Message } finally { "outer" }
			System.Func<dbk_writer, dbk_writer> body = dbk => dbk.record(0x43).record(0x43).ldc(1).ldc(0).op(0x5b).write_line(3)
				.record(0x44, -1).text("inner").write_line(13).record(0x45)
				.record(0x44, 0x30).record(0x49, (byte) 0, 0x30, "Message").write_line(13)
				.record(0x44, -1).text("outer").write_line(13).record(0x45);
			// The inner finally prints before the outer catch prints the message, and the outer
			// finally prints last.
			Assert.Equal("inner\nAttempted to divide by zero.\nouter\n", run_main(body, true));
		}
	}
}
