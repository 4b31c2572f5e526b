/*
 * Links single DBK files and checks a program's printed output, a DLL called through reflection,
 * and failed links. links_and_runs_a_program builds MAIN with two locals, labels and branches for
 * a loop, 64-bit and floating constants, and a switch, then expects exact output. A failed link
 * must exit with 1, print a message starting with "***", and leave no executable. Parallel test
 * runs are turned off for the whole test assembly.
 */
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quabeto.Tests
{
	public class LinkTests
	{
		[Fact]
		public void links_and_runs_a_program()
		{
			// I = 1; SUM = 0; DO WHILE (I <= 10) SUM = SUM + I*I; I = I + 1; then a switch, a string and constants.
			dbk_writer dbk = new dbk_writer().routine("MAIN", 1, 0)
				.record(0x4d, 1, "I").record(0x4d, 2, "SUM").record(0x27)
				.record(1, 1, 3).record(1, 2, 3)
				.record(0x0a, 10).record(0x0a, 11).record(0x0a, 12).record(0x0a, 13).record(0x0a, 15)
				.ldc(0).variable(dbk_writer.stloc, 2).record(3, (short) dbk_writer.ldc_i4, (byte) 1).variable(dbk_writer.stloc, 1)
				.record(0x0c, 10).variable(dbk_writer.ldloc, 1).ldc(10).record(0x0b, (short) 0x3d, 11)
				.variable(dbk_writer.ldloc, 2).variable(dbk_writer.ldloc, 1).variable(dbk_writer.ldloc, 1).op(dbk_writer.mul).op(dbk_writer.add).variable(dbk_writer.stloc, 2)
				.variable(dbk_writer.ldloc, 1).ldc(1).op(dbk_writer.add).variable(dbk_writer.stloc, 1).record(0x0b, (short) dbk_writer.br, 10)
				.record(0x0c, 11).variable(dbk_writer.ldloc, 2).write_line(3)
				.record(0x22, (short) 0x21, 10000000000L).write_line(4)
				.record(9, (short) 0x23, 2.5).record(0x2d, (short) 0x22, 4.0f).op(0x6c).op(dbk_writer.mul).write_line(6)
				.record(3, (short) dbk_writer.ldc_i4, (byte) 0xff).record(0x4a, (short) 0x8c, 3).write_line(14)
				.record(3, (short) 0x1f, (byte) 0xfe).write_line(3)
				.ldc(1).record(0x2b, 12, 13).text("other").record(0x0b, (short) dbk_writer.br, 15)
				.record(0x0c, 12).text("zero").record(0x0b, (short) dbk_writer.br, 15)
				.record(0x0c, 13).text("one")
				.record(0x0c, 15).write_line(13).record(0x28).end();
			string printed;
			Assert.Equal(0, dbk_writer.link(out printed, dbk.save("program.dbk")));
			Assert.Equal("", printed);
			// 385 is 1 + 4 + … + 100 from the loop, and 2.5 * 4.0 gives 10. 0xfe as the operand of
			// IL 0x1f (ldc.i4.s) is signed, giving -2. Switch value 1 takes the second label, 13,
			// so "one" is printed.
			Assert.Equal("385\n10000000000\n10\n-1\n-2\none\n", dbk_writer.run("program.exe"));
		}

		[Fact]
		public void links_a_library_that_another_program_calls()
		{
			// INTEGER FUNCTION TWICE(N): its argument by value, doubled.
			string dbk = new dbk_writer().routine("TWICE", 0, 3, 3).record(0x3a, (short) 0).ldc(2).op(dbk_writer.mul).end().save("twice.dbk");
			string printed;
			// A .dll path before the DBK file names the output, which is then a library whose type
			// is named after twice.dbk.
			Assert.Equal(0, dbk_writer.link(out printed, Path.Combine(dbk_writer.directory, "twice.dll"), dbk));
			MethodInfo twice = Assembly.LoadFrom(Path.Combine(dbk_writer.directory, "twice.dll")).GetType("twice").GetMethod("TWICE");
			// TWICE takes its argument by value, so 21 passed through Invoke returns 42.
			Assert.Equal(42, twice.Invoke(null, new object[] { 21 }));
		}

		[Fact]
		public void failed_links_print_a_message_and_write_nothing()
		{
			string[] inputs = new string[]
			{
				new dbk_writer().routine("MAIN", 1, 0).record(0x99).end().save("unknown_record.dbk"),
				Path.Combine(dbk_writer.directory, "missing.dbk"),
				new dbk_writer().routine("SUB", 0, 0).end().save("no_main.dbk")
			};
			// Record type 153 is 0x99, a number pass 1 does not handle. A routine without the
			// main-program flag leaves no main program.
			string[] messages = new string[] { "*** Invalid DBK record type - 153", "*** Could not find file", "*** No main program" };
			for (int k = 0; k < inputs.Length; k++)
			{
				string exe = Path.ChangeExtension(inputs[k], ".exe");
				// Deleting the executable first means the File.Exists check below proves this link
				// wrote nothing.
				File.Delete(exe);
				string printed;
				Assert.Equal(1, dbk_writer.link(out printed, inputs[k]));
				Assert.StartsWith(messages[k], printed);
				Assert.False(File.Exists(exe));
			}
		}
	}
}
