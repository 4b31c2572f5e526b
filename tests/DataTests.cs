/*
 * Links DBK files that share globals and COMMON blocks, and checks the values the executables
 * print. file_a builds a version-1 file whose globals G, G2 and H take values from constant
 * records, with an 8-byte COMMON /BLK/ that has initial data. Other tests add routines to it or
 * pair it with a second file. Further tests cover EQUIVALENCE storage, zeroed static blocks, an
 * address fixup, and a link that stops when one COMMON block is initialised twice.
 */
using Xunit;

namespace Quabeto.Tests
{
	public class DataTests
	{
		/// <summary>
		/// In a 0x4d id, the high bit makes pass 1 enter the name once as a global. A 0x19 id
		/// without it is keyed as /NAME/.
		/// </summary>
		private const int global_name = unchecked((int) 0x80000000);

		/// <summary>File A (record version 1): globals G = 1234 and G2 = 5678 from unnamed constants, H from constant K, COMMON /BLK/ of 8 bytes holding 11.</summary>
		private static dbk_writer file_a()
		{
			// Version 1 makes pass 1 read 0x19 sizes as 64-bit, hence 8L here, while version-0
			// files pass an int.
			return new dbk_writer().record(0x4f, 1).record(0x3f, "A_")
				.record(0x4d, global_name | 1, "G").record(0x18, "", 2, 4, 1234).record(0x1e, 1, 0, 3, 2)
				.record(0x4d, global_name | 7, "G2").record(0x18, "", 8, 4, 5678).record(0x1e, 7, 0, 3, 8)
				.record(0x4d, global_name | 9, "H").record(0x18, "K", 12, 4, 111).record(0x1e, 9, 0, 3, 12)
				.record(0x19, 3, "BLK", 8L).record(0x40, 3, 11, 0);
		}

		[Fact]
		public void globals_and_COMMON_are_shared_across_files()
		{
			// File B (version 0): G by name, COMMON /BLK/ of 16 bytes, H2 from its own K = 222, and its own $HELPER.
			string b = new dbk_writer().record(0x3f, "B_").record(0x4d, global_name | 5, "G").record(0x19, 6, "BLK", 16)
				.record(0x4d, global_name | 9, "H2").record(0x18, "K", 12, 4, 222).record(0x1e, 9, 0, 3, 12)
				.routine("SUB", 0, 0).ldc(99).variable(dbk_writer.stsfld, 5)
				.record(0x1a, 6).ldc(12).op(dbk_writer.add).ldc(77).op(dbk_writer.stind_i4)
				.record(0x1a, 6).op(dbk_writer.ldind_i4).write_line(3).variable(dbk_writer.ldsfld, 9).write_line(3)
				.record(0x0e, 51, "$HELPER", (byte) 0, 0).record(0x0d, 51, 0, (byte) 0).end()
				.routine("$HELPER", 0, 0).text("B").write_line(13).end().save("data_b.dbk");
			string a = file_a().routine("MAIN", 1, 0)
				.variable(dbk_writer.ldsfld, 1).write_line(3).variable(dbk_writer.ldsfld, 7).write_line(3).variable(dbk_writer.ldsfld, 9).write_line(3)
				.record(0x0e, 50, "SUB", (byte) 0, 0).record(0x0d, 50, 0, (byte) 0).variable(dbk_writer.ldsfld, 1).write_line(3)
				.record(0x1a, 3).ldc(12).op(dbk_writer.add).op(dbk_writer.ldind_i4).write_line(3)
				.record(0x0e, 51, "$HELPER", (byte) 0, 0).record(0x0d, 51, 0, (byte) 0).end()
				.routine("$HELPER", 0, 0).text("A").write_line(13).end().save("data_a.dbk");
			string printed;
			// File order sets the executable's name, data_a.exe.
			Assert.Equal(0, dbk_writer.link(out printed, a, b));
			// MAIN prints G, G2 and H (1234, 5678, 111). SUB then prints 11, the word A's data put
			// at offset 0 of /BLK/, followed by 111 and its own $HELPER's "B". Back in MAIN, G
			// reads 99 after SUB's store. Offset 12, past A's 8 bytes, holds 77 because the block
			// takes B's larger size of 16. A's own $HELPER prints "A".
			Assert.Equal("1234\n5678\n111\n11\n111\nB\n99\n77\nA\n", dbk_writer.run("data_a.exe"));
		}

		[Fact]
		public void equivalenced_variables_share_storage()
		{
			// Static E1 (int) and E2 (byte) at offset 0; local L1 (int) at 0 and L2 (short) at 2.
			string main = new dbk_writer().record(0x4f, 1).routine("MAIN", 1, 0)
				.record(0x4d, 10, "E1").record(0x4d, 11, "E2").record(0x4d, 14, "L1").record(0x4d, 15, "L2")
				.record(0x3e, (byte) 5, 3, 4L, 0L, 10).record(0x3e, (byte) 4, 7, 1L, 0L, 11).record(0x3e, (byte) 2)
				.record(0x10, 10, 3).record(0x10, 11, 7)
				.record(0x3e, (byte) 1, 3, 4L, 0L, 14).record(0x3e, (byte) 0, 2, 2L, 2L, 15).record(0x3e, (byte) 2)
				.record(1, 14, 3).record(1, 15, 2)
				.variable(-1, 10).ldc(258).variable(0x7d, 10).variable(-1, 11).variable(0x7b, 11).write_line(3)
				.variable(-1, 14).ldc(0x50001).variable(0x7d, 14).variable(-1, 15).variable(0x7b, 15).write_line(3)
				.end().save("equivalence.dbk");
			string printed;
			Assert.Equal(0, dbk_writer.link(out printed, main));
			// E1 = 258 (0x0102) and the byte E2 at offset 0 reads the low byte, 2. L1 = 0x50001
			// and the short L2 at offset 2 reads 5.
			Assert.Equal("2\n5\n", dbk_writer.run("equivalence.exe"));
		}

		[Fact]
		public void static_blocks_are_zeroed_and_fixups_hold_addresses()
		{
			// P (IntPtr) holds the address of G; ARR is a static block of 4 ints, LB a local block of 2.
			string main = file_a().routine("MAIN", 1, 0)
				.record(0x4d, 13, "P").record(0x10, 13, 15).record(0x50, 13, 0L, 1, 0L)
				.record(0x4d, 20, "ARR").record(0x13, 20, 3, 4L).record(0x4d, 21, "LB").record(0x11, 21, 3, 2L).record(0x54, 21)
				.variable(dbk_writer.ldsfld, 13).op(dbk_writer.ldind_i4).write_line(3)
				.variable(dbk_writer.ldsflda, 20).ldc(4).op(dbk_writer.add).ldc(5).op(dbk_writer.stind_i4)
				.variable(dbk_writer.ldsflda, 20).ldc(4).op(dbk_writer.add).op(dbk_writer.ldind_i4).write_line(3)
				.variable(dbk_writer.ldsflda, 20).ldc(8).op(dbk_writer.add).op(dbk_writer.ldind_i4).write_line(3)
				.variable(dbk_writer.ldloca, 21).ldc(7).op(dbk_writer.stind_i4).variable(dbk_writer.ldloca, 21).op(dbk_writer.ldind_i4).write_line(3)
				.end().save("fixups.dbk");
			string printed;
			Assert.Equal(0, dbk_writer.link(out printed, main));
			// P was given G's address by the 0x50 fixup, so it reads 1234. ARR's word at offset 4
			// reads back the stored 5, and offset 8 reads 0 from the zeroed block. The local block
			// LB reads back 7.
			Assert.Equal("1234\n5\n0\n7\n", dbk_writer.run("fixups.exe"));
		}

		[Fact]
		public void COMMON_data_twice_stops_the_link()
		{
			string a = file_a().routine("MAIN", 1, 0).end().save("common_a.dbk");
			// B's 0x40 record gives /BLK/ data again after file A's own.
			string b = new dbk_writer().record(0x19, 6, "BLK", 16).record(0x40, 6, 1).save("common_b.dbk");
			string printed;
			Assert.Equal(1, dbk_writer.link(out printed, a, b));
			Assert.StartsWith("*** COMMON block /BLK/ has been initialised more than once", printed);
		}
	}
}
