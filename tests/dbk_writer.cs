using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Quabeto.Tests
{
	/// <summary>Writes DBK records as the compiler would, links them and runs the output.</summary>
	public class dbk_writer
	{
		public const int ldloc = 0x10c, ldloca = 0x10d, stloc = 0x10e, ldsfld = 0x7e, ldsflda = 0x7f, stsfld = 0x80;
		public const int ldc_i4 = 0x20, add = 0x58, mul = 0x5a, ret = 0x2a, br = 0x38, ldind_i4 = 0x4a, stind_i4 = 0x54;

		private readonly MemoryStream stream = new MemoryStream();

		/// <summary>A record: int is an int32, short an int16, long an int64, byte a byte, string a zero-ended name, byte[] as it is.</summary>
		public dbk_writer record(int type, params object[] parts)
		{
			MemoryStream body = new MemoryStream();
			body.WriteByte((byte) type);
			foreach (object part in parts)
			{
				byte[] bytes;
				if (part is int) bytes = BitConverter.GetBytes((int) part);
				else if (part is short) bytes = BitConverter.GetBytes((short) part);
				else if (part is long) bytes = BitConverter.GetBytes((long) part);
				else if (part is double) bytes = BitConverter.GetBytes((double) part);
				else if (part is float) bytes = BitConverter.GetBytes((float) part);
				else if (part is byte) bytes = new byte[] { (byte) part };
				else if (part is string) bytes = Encoding.ASCII.GetBytes((string) part + "\0");
				else bytes = (byte[]) part;
				body.Write(bytes, 0, bytes.Length);
			}
			if (body.Length < 256)
			{
				stream.WriteByte((byte) body.Length);
			}
			else
			{
				stream.WriteByte(0);
				stream.Write(BitConverter.GetBytes((int) body.Length), 0, 4);
			}
			body.WriteTo(stream);
			return this;
		}

		/// <summary>Record 2: flags (1 = main program), name, return type id, argument type ids.</summary>
		public dbk_writer routine(string name, int flags, int return_type, params int[] argument_types)
		{
			List<object> parts = new List<object> { (byte) flags, name, return_type };
			foreach (int type in argument_types) parts.Add(type);
			return record(2, parts.ToArray());
		}

		public dbk_writer op(int index) { return record(6, (short) index); }
		public dbk_writer ldc(int value) { return record(4, (short) ldc_i4, value); }
		public dbk_writer variable(int op_index, int id) { return record(5, (short) op_index, id); }
		public dbk_writer text(string value) { return record(0x26, value.Length, Encoding.ASCII.GetBytes(value)); }

		/// <summary>Record 0x1d: Console.WriteLine of the type id.</summary>
		public dbk_writer write_line(int type) { return record(0x1d, "WriteLine", "System.Console", type); }

		/// <summary>ret and record 7.</summary>
		public dbk_writer end() { return op(ret).record(7); }

		public string save(string name)
		{
			Directory.CreateDirectory(directory);
			string path = Path.Combine(directory, name);
			File.WriteAllBytes(path, stream.ToArray());
			return path;
		}

		public static readonly string directory = Path.Combine(Path.GetTempPath(), "quabeto_tests");

		/// <summary>Links in this process, as Main does, and returns the exit code and what it printed.</summary>
		public static int link(out string printed, params string[] args)
		{
			TextWriter console = Console.Out;
			StringWriter writer = new StringWriter();
			Console.SetOut(writer);
			try
			{
				return Linker.Main(args);
			}
			finally
			{
				Console.SetOut(console);
				printed = writer.ToString();
			}
		}

		/// <summary>Runs a linked program with mono and returns what it printed.</summary>
		public static string run(string exe, string options = "")
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", options + " \"" + Path.Combine(directory, exe) + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using (Process process = Process.Start(start))
			{
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				return output.Replace("\r", "");
			}
		}
	}
}
