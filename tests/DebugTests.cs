/*
 * Checks what the linker carries into executables besides code: Windows resources, source line
 * information and debug records, plus the /show_records trace. resource() builds one .res entry in
 * memory, and resources_reach_the_executable links entries under two options, then reads the PE
 * image. Debug records 0x32 to 0x34 come back as DebugInfoAttribute data on members of the
 * generated type, which debug_info shows as hyphenated hex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Quabeto.Fortran;
using Xunit;

namespace Quabeto.Tests
{
	public class DebugTests
	{
		/// <summary>A .res entry: data size, header size, type and name ids, data version, flags, language, version, characteristics, data.</summary>
		private static byte[] resource(int type, string data)
		{
			// The header is 32 bytes and the data is padded with zero bytes to a multiple of 4.
			// For "QUABETO RESOURCE", 16 bytes stay 16, making a 48-byte entry.
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(data.Length);
			writer.Write(32);
			// 0xffff in the low word marks a numeric id held in the high word. The name id is 0
			// for type 0 and 1 otherwise.
			writer.Write(0xffff | (type << 16));
			writer.Write(0xffff | ((type == 0 ? 0 : 1) << 16));
			writer.Write(new byte[16]);
			writer.Write(Encoding.ASCII.GetBytes(data.PadRight((data.Length + 3) & ~3, '\0')));
			return stream.ToArray();
		}

		[Fact]
		public void resources_reach_the_executable()
		{
			MemoryStream stream = new MemoryStream();
			// An empty type-0 entry of 32 bytes comes first, as at the start of a .res file.
			stream.Write(resource(0, ""), 0, 32);
			stream.Write(resource(10, "QUABETO RESOURCE"), 0, 48);
			dbk_writer dbk = new dbk_writer().record(0x48, stream.ToArray());
			string main = dbk.routine("MAIN", 1, 0).end().save("resources.dbk");
			// The number of temporary files is compared after both links, so linking must leave
			// none behind.
			int temporary_files = Directory.GetFiles(Path.GetTempPath(), "*.tmp").Length;
			foreach (bool windows in new bool[] { false, true })
			{
				string printed;
				Assert.Equal(0, dbk_writer.link(out printed, windows ? "/WINDOWS" : "/NO_XP_STYLE", main));
				// The subsystem word lies at e_lfanew (read at 0x3c) + 24, past the 4-byte
				// signature and 20-byte file header, then 68 bytes into the optional header.
				byte[] exe = File.ReadAllBytes(Path.ChangeExtension(main, ".exe"));
				string text = Encoding.ASCII.GetString(exe);
				Assert.Contains("QUABETO RESOURCE", text);
				// Only the /WINDOWS link is expected to embed the common-controls manifest.
				Assert.Equal(windows, text.Contains("Microsoft.Windows.Common-Controls"));
				// The PE optional header's subsystem: 2 Windows GUI, 3 console.
				Assert.Equal(windows ? 2 : 3, BitConverter.ToInt16(exe, BitConverter.ToInt32(exe, 0x3c) + 24 + 68));
			}
			Assert.Equal(temporary_files, Directory.GetFiles(Path.GetTempPath(), "*.tmp").Length);
			// Two 0x48 records in one link are an error.
			string twice = new dbk_writer().record(0x48, stream.ToArray()).record(0x48, stream.ToArray()).routine("MAIN", 1, 0).end().save("resources_twice.dbk");
			string message;
			Assert.Equal(1, dbk_writer.link(out message, twice));
			Assert.StartsWith("*** More than one set of resources supplied", message);
		}

		[Fact]
		public void line_numbers_reach_a_stack_trace()
		{
			string source = Path.Combine(dbk_writer.directory, "lines.f");
			string main = new dbk_writer().record(0x1f, source).routine("MAIN", 1, 0).record(0x20, 1, source).op(0)
				.record(0x20, 2, source).ldc(1).ldc(0).op(0x5b).op(0x26).record(0x20, 3, source).end().save("lines.dbk");
			File.WriteAllText(source, "      PROGRAM MAIN\n      I = 1 / 0\n      END\n");
			string printed;
			Assert.Equal(0, dbk_writer.link(out printed, main));
			Assert.Contains("at lines.MAIN () [0x00001] in " + source + ":2", dbk_writer.run("lines.exe", "--debug"));
			Assert.True(Assembly.LoadFrom(Path.ChangeExtension(main, ".exe")).IsDefined(typeof(DebuggableAttribute), false));
		}

		private static string debug_info(MemberInfo member)
		{
			// Each member is expected to carry one DebugInfoAttribute, read as element 0.
			return BitConverter.ToString(((DebugInfoAttribute) member.GetCustomAttributes(typeof(DebugInfoAttribute), false)[0]).Data);
		}

		[Fact]
		public void debug_records_become_debug_attributes()
		{
			// 0x32 item: name, kind, type id, extra; 0x34: kind, name, count, crc, data length, data; 0x33 as 0x32.
			string dbk = new dbk_writer().record(0x19, 3, "BLK", 8).routine("MAIN", 1, 0)
				.record(0x4d, 1, "X").record(1, 1, 3).record(0x4d, 2, "S").record(0x10, 2, 3)
				.record(0x32, 1, "X", 1, 3, 0).record(0x34, 0, "BLK", 2, 99, 3, (byte) 1, (byte) 2, (byte) 3)
				.record(0x34, 0, "BLK", 2, 98, 1, (byte) 4).record(0x32, -1).record(0x33, 2, "S", 2, 3, 0).end().save("debug.dbk");
			string printed;
			Assert.Equal(0, dbk_writer.link(out printed, dbk));
			Type type = Assembly.LoadFrom(Path.ChangeExtension(dbk, ".exe")).GetType("debug");
			// MAIN's attribute holds the 0x32 item for X and an entry for each 0x34 layout of
			// /BLK/. Each layout's own data bytes go on a separate field.
			Assert.Equal("58-00-01-00-00-00-03-00-00-00-00-00-00-00-00-00-00-00-42-4C-4B-00-18-00-00-00-00-00-00-00-02-00-00-00-00-00-00-00"
				+ "-42-4C-4B-00-18-00-00-00-01-00-00-00-02-00-00-00-00-00-00-00-00", debug_info(type.GetMethod("MAIN")));
			// The first layout's three data bytes go on /BLK/, and the second layout's one byte on
			// /BLK/1.
			Assert.Equal("01-02-03", debug_info(type.GetField("/BLK/")));
			Assert.Equal("04", debug_info(type.GetField("/BLK/1")));
			Assert.Equal("53-00-02-00-00-00-03-00-00-00-00-00-00-00-FF-FF-FF-FF", debug_info(type.GetField("S")));
		}

		[Fact]
		public void show_records_and_the_print_records()
		{
			string main = new dbk_writer().routine("MAIN", 1, 0).ldc(5).record(0x41, (byte) 3).op(0x26).record(8).end().save("print.dbk");
			string printed;
			Assert.Equal(0, dbk_writer.link(out printed, "/show_records", main));
			// /show_records prints every record twice, once under DBK(1) in pass 1 and once under
			// DBK(2) in pass 2, with its number and name.
			Assert.Equal("DBK(1) record 2  routine\nDBK(1) record 4  op int32\nDBK(1) record 65  print top of stack\nDBK(1) record 6  op\nDBK(1) record 8  test message\n"
				+ "DBK(1) record 6  op\nDBK(1) record 7  end of routine\nDBK(2) record 2  routine\nDBK(2) record 4  op int32\nDBK(2) record 65  print top of stack\n"
				+ "DBK(2) record 6  op\nDBK(2) record 8  test message\nDBK(2) record 6  op\nDBK(2) record 7  end of routine\n", printed.Replace("\r", ""));
			// Record 0x41 prints the 5 on the stack, and record 8 prints "Just testing".
			Assert.Equal("5\nJust testing\n", dbk_writer.run("print.exe"));
		}
	}
}
