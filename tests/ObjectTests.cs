/*
 * Tests that DBK records built with dbk_writer link into working .NET assemblies. Each test saves
 * its records to the shared temp directory and links them in-process through Linker.Main. It then
 * checks the result by reflection on the loaded assembly or by running the program under mono and
 * comparing its printed lines. probe_attribute serves as the user attribute, flattening its
 * constructor arguments into one string so the values the linker encoded can be compared as text.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Quabeto.Tests
{
	/// <summary>A user attribute for record 0x4e: it keeps its values as text.</summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public class probe_attribute : Attribute
	{
		public string summary;
		/// <summary>
		/// Scalar form: the five values are joined with commas, and the bool prints as True or
		/// False, as in "abc,7,1.5,2.25,True".
		/// </summary>
		public probe_attribute(string text, int number, float single, double real, bool flag) { summary = string.Join(",", text, number, single, real, flag); }
		public probe_attribute(string[] texts, int[] numbers, float[] singles, double[] reals, bool[] flags)
		{
			// Array form: each array is joined with "+" and the five results with commas, so an
			// empty array leaves an empty field, as in "x+yz,1+2,0.5,,False+True".
			summary = string.Join(",", string.Join("+", texts), string.Join("+", numbers), string.Join("+", singles), string.Join("+", reals), string.Join("+", flags));
		}
	}

	public class ObjectTests
	{
		/// <summary>
		/// The output path is always args[0], inside dbk_writer.directory where save also writes,
		/// so run can later find the file by name alone.
		/// </summary>
		private static Assembly link(string output, params string[] inputs)
		{
			string printed;
			string[] args = new string[inputs.Length + 1];
			args[0] = Path.Combine(dbk_writer.directory, output);
			inputs.CopyTo(args, 1);
			// A nonzero exit code fails the test before any load is tried; the captured console
			// text goes to printed.
			Assert.Equal(0, dbk_writer.link(out printed, args));
			return Assembly.LoadFrom(args[0]);
		}

		[Fact]
		public void programs_use_dotnet_objects_and_derived_types()
		{
			// SETP(P) stores 5 at offset 4 of the derived type POINT, declared in both files under other ids.
			string other = new dbk_writer().record(0x30, "POINT", 0x40, 8).record(0x16, 0x40, 0x41)
				.routine("SETP", 0, 0, 0x41).record(0x3a, (short) 0).ldc(4).op(dbk_writer.add).ldc(5).op(dbk_writer.stind_i4).end().save("setp.dbk");
			string main = new dbk_writer().record(0x3d, 0x30, "System.Collections.ArrayList").record(0x3d, 0x31, "System.Text.StringBuilder")
				.record(0x30, "POINT", 0x32, 8).record(0x16, 0x32, 0x33).routine("MAIN", 1, 0)
				.record(0x4d, 1, "L").record(1, 1, 0x30).record(0x4d, 2, "C").record(1, 2, 0x17).record(0x4d, 3, "SB").record(1, 3, 0x31)
				.record(0x4d, 4, "D").record(1, 4, 0x18).record(0x4d, 5, "P").record(1, 5, 0x32)
				.record(0x35, (byte) 1, "System.Collections.ArrayList", "ctor()").variable(dbk_writer.stloc, 1)
				.variable(dbk_writer.ldloc, 1).ldc(41).record(0x23, 3).record(0x35, (byte) 0, "System.Collections.ArrayList", "Add(System.Object)").op(0x26)
				.variable(dbk_writer.ldloc, 1).ldc(0).record(0x35, (byte) 0, "System.Collections.ArrayList", "get_Item(System.Int32)")
				.record(0x53, 3).op(dbk_writer.ldind_i4).ldc(1).op(dbk_writer.add).write_line(3)
				.variable(dbk_writer.ldloc, 1).record(0x49, (byte) 0, 0x30, "Count").write_line(3)
				.variable(dbk_writer.ldloc, 1).record(0x47, 14).write_line(14)
				.ldc(2).record(0x29).op(0x8e).op(0x69).write_line(3)
				.record(0x35, (byte) 1, "System.Text.StringBuilder", "ctor()").variable(dbk_writer.stloc, 3)
				.variable(dbk_writer.ldloc, 3).text("hello").record(0x35, (byte) 0, "System.Text.StringBuilder", "Append(System.String)").op(0x26)
				.variable(dbk_writer.ldloc, 3).ldc(3).record(0x49, (byte) 1, 0x31, "Length")
				.variable(dbk_writer.ldloc, 3).record(0x35, (byte) 0, "System.Text.StringBuilder", "ToString()").write_line(13)
				.ldc(7).record(0x46, (short) dbk_writer.stsfld, "System.Environment.ExitCode")
				.record(0x46, (short) dbk_writer.ldsfld, "System.Environment.ExitCode").write_line(3)
				.ldc(0).record(0x46, (short) dbk_writer.stsfld, "System.Environment.ExitCode")
				.variable(dbk_writer.ldloca, 2).record(0x2d, (short) 0x22, 1.5f).record(0x2a, (byte) 4)
				.variable(dbk_writer.ldloca, 2).record(0x2d, (short) 0x22, 2.5f).record(0x2a, (byte) 6)
				.variable(dbk_writer.ldloca, 2).record(0x2a, (byte) 2).write_line(5)
				.variable(dbk_writer.ldloca, 4).record(9, (short) 0x23, 3.25).record(0x2a, (byte) 7)
				.variable(dbk_writer.ldloca, 4).record(0x2a, (byte) 3).write_line(6)
				.variable(dbk_writer.ldloca, 2).op(0xd3).record(0x52).op(0x4e).write_line(5)
				.record(0x0e, 50, "SETP", (byte) 0, 0, 0x33).variable(dbk_writer.ldloca, 5).record(0x0d, 50, 0, (byte) 0)
				.variable(dbk_writer.ldloca, 5).ldc(4).op(dbk_writer.add).op(dbk_writer.ldind_i4).write_line(3).end().save("objects.dbk");
			// POINT is declared with size 8 in both files under different ids (0x32 and 0x40), and
			// the linked type keeps that size.
			Assert.Equal(8, link("objects.exe", main, other).GetType("POINT").StructLayoutAttribute.Size);
			// The text has stdout and stderr together, with carriage returns removed by run.
			Assert.Equal("42\n1\nSystem.Collections.ArrayList\n2\nhel\n7\n2.5\n3.25\n1.5\n5\n", dbk_writer.run("objects.exe"));
			// ExitCode is reached through ldsflda, which asks for an address; linking this must
			// fail.
			string address = new dbk_writer().routine("MAIN", 1, 0).record(0x46, (short) dbk_writer.ldsflda, "System.Environment.ExitCode").end().save("property.dbk");
			string printed;
			Assert.Equal(1, dbk_writer.link(out printed, address));
			Assert.StartsWith("*** Illegal attempt to load address of property", printed);
		}

		/// <summary>
		/// The first 0x4e record comes before any routine and the second after SUB; the assertions
		/// find them on the assembly and on SUB.
		/// </summary>
		[Fact]
		public void user_attributes_go_on_the_assembly_and_the_routine()
		{
			// Type 0x30 is probe_attribute. Each value: type id, array length (-1 for one value), then the value(s).
			string dbk = new dbk_writer().record(0x3d, 0x30, typeof(probe_attribute).AssemblyQualifiedName)
				.record(0x4e, 0x30, 5, (byte) 1, 13, -1, 3, new byte[] { 97, 98, 99 }, 3, -1, 7, 5, -1, 1.5f, 6, -1, 2.25, 11, -1, (byte) 1)
				.routine("SUB", 0, 0)
				.record(0x4e, 0x30, 5, (byte) 0, 13, 2, 1, new byte[] { 120 }, 2, new byte[] { 121, 122 }, 3, 2, 1, 2, 5, 1, 0.5f, 6, 0, 11, 2, (byte) 0, (byte) 1)
				.record(0x38).end().save("attributes.dbk");
			Assembly output = link("attributes.dll", dbk);
			Assert.Equal("abc,7,1.5,2.25,True", ((probe_attribute) output.GetCustomAttributes(typeof(probe_attribute), false)[0]).summary);
			// SUB is looked up on a type named like the output file.
			MethodInfo routine = output.GetType("attributes").GetMethod("SUB");
			// Array lengths here are 2, 2, 1, 0 and 2, so the reals field is empty.
			Assert.Equal("x+yz,1+2,0.5,,False+True", ((probe_attribute) routine.GetCustomAttributes(typeof(probe_attribute), false)[0]).summary);
		}

		[Fact]
		public void the_assembly_interface_stub_passes_arrays_strings_values_and_references()
		{
			// STUBBED(V, S, N, R): R = V(1) + V(2) + N + ICHAR(S(1:1)); returns ICHAR(S(5:5)). Types: 0x20 int&, 0x21 byte&.
			string dbk = new dbk_writer().record(0x16, 3, 0x20).record(0x16, 7, 0x21).record(0x3d, 0x30, typeof(probe_attribute).AssemblyQualifiedName)
				.routine("STUBBED", 0, 3, 0x20, 0x21, 0x20, 0x20)
				.record(0x21, 0, 1, "VALUES", (byte) 1, (byte) 0, 0).record(0x21, 1, 1, "TEXT", (byte) 0, (byte) 0, 5)
				.record(0x21, 2, 1, "N", (byte) 0, (byte) 0, 0).record(0x21, 3, 2, "RESULT", (byte) 0, (byte) 0, 0)
				.record(0x3a, (short) 3).record(0x3a, (short) 0).op(dbk_writer.ldind_i4).record(0x3a, (short) 0).ldc(4).op(dbk_writer.add).op(dbk_writer.ldind_i4).op(dbk_writer.add)
				.record(0x3a, (short) 2).op(dbk_writer.ldind_i4).op(dbk_writer.add).record(0x3a, (short) 1).op(0x47).op(dbk_writer.add).op(dbk_writer.stind_i4)
				.record(0x3a, (short) 1).ldc(4).op(dbk_writer.add).op(0x47)
				.record(0x4e, 0x30, 5, (byte) 0, 13, -1, 1, new byte[] { 115 }, 3, -1, 1, 5, -1, 0f, 6, -1, 0.0, 11, -1, (byte) 0)
				.record(0x36, "Stubbed", "IIIO", 4, 0).record(0x38).end().save("stub.dbk");
			MethodInfo stub = link("stub.dll", dbk).GetType("stub").GetMethod("Stubbed");
			// V = {1, 2}, S = "ab", N = 10, R = 0; Invoke writes the new R back into arguments[3].
			object[] arguments = new object[] { new int[] { 1, 2 }, "ab", 10, 0 };
			// S is declared with length 5, but "ab" has only 2 characters, so position 5 reads as
			// a blank, whose code is 32.
			Assert.Equal(32, stub.Invoke(null, arguments));
			// R = 1 + 2 + 10 + 97, the code of 'a', = 110.
			Assert.Equal(110, arguments[3]);
			// The parameter names are the declared names in lower case.
			Assert.Equal("values text n result", string.Join(" ", Array.ConvertAll(stub.GetParameters(), p => p.Name)));
			Assert.Equal("s,1,0,0,False", ((probe_attribute) stub.GetCustomAttributes(typeof(probe_attribute), false)[0]).summary);
		}
	}
}
