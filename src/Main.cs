/*
 * Links DBK files into a saved .NET assembly. Main calls link, which reads options and file names,
 * builds the assembly, module and two types, and runs pass1_dbk over every source. It then gives
 * each COMMON block a global memory field, runs pass2_dbk over every source, and saves only when
 * no error was counted. start_file rebuilds the per-file id tables before each pass over each
 * file, so ids are local to a file while all_functions, known_types and the other link-wide tables
 * persist across files and passes. error counts and goes on; fatal_error throws a LinkerException,
 * which Main reports and turns into exit code 1.
 */
using System;
using System.Collections;
using System.Diagnostics.SymbolStore;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace Quabeto
{
	public sealed partial class Linker
	{
		// The command line.
		private static bool show_records;
		private static bool windows_application;
		private static bool noXPstyle;
		private static bool isMultiThreaded;
		/// <summary>
		/// Filled by each /NATIVE option in command-line order; stdcall_function tries the
		/// libraries in this order.
		/// </summary>
		private static ArrayList native_libraries;
		/// <summary>
		/// Raised by error; any non-zero count skips save and makes Main return 1.
		/// </summary>
		private static int error_count;

		// The assembly being built: global_type holds every routine and global datum, private_type the constants.
		private static AssemblyBuilder assembly_bldr;
		private static ModuleBuilder module_bldr;
		private static ISymbolWriter symWrite;
		private static ISymbolDocumentWriter symDoc;
		private static string CurrentSourceFileName;
		private static bool contains_line_number_info;
		private static TypeBuilder global_type;
		private static TypeBuilder private_type;
		private static string PrivateClassName;
		private static Type ftn95lib_type;
		private static readonly Guid quabeto_ftn95_id = new Guid("eb90051b-5f8d-4d41-8fc5-b0a937c79292");
		private static readonly Guid quabeto_vendor_id = new Guid("4e66a7a5-9baf-45e5-9688-252b41e8d2c5");
		private static readonly Guid empty_guid = Guid.Empty;
		private static readonly Type the_void_type = typeof(void);
		private static readonly Type[] one_int_argument = new Type[] { typeof(int) };
		private static readonly Type[] one_double_argument = new Type[] { typeof(double) };
		private static readonly Type[] two_double_arguments = new Type[] { typeof(double), typeof(double) };

		// The ids of the file being read: its things (variables, labels, routines, COMMON blocks, constants) and types.
		private static Hashtable all_things;
		private static Hashtable all_types;
		private static Hashtable type_size;
		/// <summary>
		/// Reset to "" for each file by start_file.
		/// </summary>
		private static string unique_prefix;

		// The routine being linked.
		private static int default_dbk_version;
		private static ILGenerator il_gen;
		private static salf_function current_function;
		private static salf_function this_function;
		private static string this_signature;
		private static string call_signature;
		private static bool processing_entry_point;
		private static int start_of_routine;
		private static Label entry_label;
		/// <summary>
		/// Holds 1-based IL argument numbers, with 0 for an argument that is not present;
		/// translate_argument_no subtracts one.
		/// </summary>
		private static int[] argument_map;
		private static Hashtable all_arguments;
		private static Hashtable called_functions;
		private static bool next_call_is_checked;
		private static ArrayList all_equivalence_blocks;
		private static ArrayList function_attributes;
		private static Stack all_try_blocks;
		private static string assembly_interface_name;
		private static string assembly_interface_arginfo;
		private static int assembly_interface_return_size;
		private static int assembly_interface_return_rank;

		// What the whole link shares.
		private static Hashtable all_functions;
		private static Hashtable all_derived_types;
		private static ArrayList derived_type_ids;
		private static Hashtable all_common_blocks;
		private static Hashtable all_global_things;
		private static Hashtable all_constants;
		private static int next_c_number;
		private static ArrayList all_special_c_variables;
		private static ArrayList global_address_fixups;
		private static ArrayList global_init;
		private static Hashtable static_vars;
		/// <summary>
		/// Lives for the whole link, so a type name found in one file gives the same Type object in
		/// every later file.
		/// </summary>
		private static Hashtable known_types;
		/// <summary>
		/// Keyed by the block's byte size, so all blocks of equal size share one value type.
		/// </summary>
		private static Hashtable block_types;
		private static ArrayList all_value_types;
		private static ArrayList all_global_memory;
		private static bool resources_loaded;
		private static string TempResourceFile;
		private static string resource_file;

		/// <summary>
		/// quabeto_link [options] [output.exe|output.dll] file1.dbk [file2.dbk ...]
		/// </summary>
		public static int Main(string[] args)
		{
			// Only LinkerException and IOException become exit code 1 with a message; any other
			// exception leaves Main.
			try
			{
				link(args);
			}
			catch (LinkerException e)
			{
				Console.WriteLine("*** " + e.Message);
				return 1;
			}
			catch (IOException e)
			{
				Console.WriteLine("*** " + e.Message);
				return 1;
			}
			// A link that finished can still fail here, because errors reported through error do
			// not stop it.
			return (error_count > 0) ? 1 : 0;
		}

		private static void error(string message)
		{
			Console.WriteLine("*** " + message);
			error_count++;
		}

		private static void fatal_error(string message)
		{
			throw new LinkerException(message);
		}

		private static void link(string[] args)
		{
			// All state is static, so every table is rebuilt before use.
			reset();
			string output = null;
			ArrayList sources = new ArrayList();
			for (int k = 0; k < args.Length; k++)
			{
				switch (args[k].ToUpperInvariant())
				{
					case "/SHOW_RECORDS":
						show_records = true;
						break;

					case "/WINDOWS":
						windows_application = true;
						break;

					case "/NO_XP_STYLE":
						noXPstyle = true;
						break;

					case "/MT":
						isMultiThreaded = true;
						break;

					case "/NATIVE":
						// Takes the following argument as the library name and skips over it.
						k++;
						native_libraries.Add(args[k]);
						break;

					default:
					{
						// An .exe or .dll argument names the output, and the last one given wins.
						// Any other argument is read whole as a DBK file, and the first such file
						// sets a default output, for example prog.dbk gives prog.exe.
						string extension = Path.GetExtension(args[k]).ToLowerInvariant();
						if ((extension == ".exe") || (extension == ".dll"))
						{
							output = args[k];
							break;
						}
						dbk_source source = new dbk_source();
						source.data = File.ReadAllBytes(args[k]);
						source.size = source.data.Length;
						sources.Add(source);
						if (output == null)
						{
							output = Path.ChangeExtension(args[k], ".exe");
						}
						break;
					}
				}
			}
			if (sources.Count == 0)
			{
				fatal_error("Usage: quabeto_link [options] [output.exe|output.dll] file1.dbk [file2.dbk ...]");
			}
			output = Path.GetFullPath(output);
			string name = Path.GetFileNameWithoutExtension(output);
			// Created with Save access in the output's directory; the module is defined with
			// symbol info, and symWrite takes its writer.
			assembly_bldr = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, Path.GetDirectoryName(output));
			module_bldr = assembly_bldr.DefineDynamicModule(name, Path.GetFileName(output), true);
			symWrite = module_bldr.GetSymWriter();
			// global_type carries the output's name, for example prog for prog.exe, and
			// private_type is the non-public prog_private.
			global_type = module_bldr.DefineType(name, TypeAttributes.Public | TypeAttributes.Class);
			PrivateClassName = name + "_private";
			private_type = module_bldr.DefineType(PrivateClassName, TypeAttributes.NotPublic | TypeAttributes.Class);
			ftn95lib_type = typeof(Quabeto.Fortran.Runtime);
			try
			{
				// Pass 1 runs over every file before any pass 2, so the COMMON blocks gathered
				// from all files are known when their memory fields are made below.
				foreach (dbk_source source in sources)
				{
					start_file();
					pass1_dbk(source);
				}
				foreach (common_block block in all_common_blocks.Values)
				{
					// v_mode 3 marks a field that holds an IntPtr to the memory, so emit_address
					// loads the field's value instead of its address.
					block.builder = global_memory(block.name, block.size);
					block.v_mode = 3;
				}
				foreach (dbk_source source in sources)
				{
					start_file();
					pass2_dbk(source);
				}
				// Pass 2 still runs over every file after an error, so every error is reported;
				// only the save is skipped.
				if (error_count == 0)
				{
					save(output);
				}
			}
			finally
			{
				// Runs on a fatal error too, so the temporary resource file never outlives the
				// link.
				if (TempResourceFile != null)
				{
					File.Delete(TempResourceFile);
				}
			}
		}

		/// <summary>Each file's ids start afresh, with only the predefined types bound.</summary>
		private static void start_file()
		{
			all_things = new Hashtable();
			all_types = new Hashtable();
			type_size = new Hashtable();
			unique_prefix = "";
			// Ids 0 to 15 bind to these types, but sizes exist only for ids 0 to 12, so string,
			// object and IntPtr have no type_size entry. Ids 0x17 and 0x18 are the two complex
			// types of 8 and 16 bytes.
			Type[] types = new Type[] { typeof(void), typeof(sbyte), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double), typeof(byte), typeof(ushort), typeof(uint), typeof(ulong), typeof(bool), typeof(char), typeof(string), typeof(object), typeof(IntPtr) };
			int[] sizes = new int[] { 0, 1, 2, 4, 8, 4, 8, 1, 2, 4, 8, 1, 2 };
			for (int k = 0; k < types.Length; k++)
			{
				all_types[k] = types[k];
				if (k < sizes.Length)
				{
					type_size[k] = sizes[k];
				}
			}
			all_types[0x17] = typeof(Quabeto.Fortran.Complex);
			type_size[0x17] = 8;
			all_types[0x18] = typeof(Quabeto.Fortran.DoubleComplex);
			type_size[0x18] = 16;
		}

		private static void reset()
		{
			show_records = false;
			windows_application = false;
			noXPstyle = false;
			isMultiThreaded = false;
			native_libraries = new ArrayList();
			error_count = 0;
			symDoc = null;
			CurrentSourceFileName = null;
			contains_line_number_info = false;
			default_dbk_version = 0;
			il_gen = null;
			current_function = null;
			this_function = null;
			processing_entry_point = false;
			all_arguments = new Hashtable();
			called_functions = new Hashtable();
			next_call_is_checked = false;
			all_try_blocks = new Stack();
			assembly_interface_name = null;
			all_functions = new Hashtable();
			all_derived_types = new Hashtable();
			derived_type_ids = new ArrayList();
			all_common_blocks = new Hashtable();
			all_global_things = new Hashtable();
			all_constants = new Hashtable();
			next_c_number = 0;
			all_special_c_variables = new ArrayList();
			global_address_fixups = new ArrayList();
			global_init = new ArrayList();
			static_vars = new Hashtable();
			known_types = new Hashtable();
			block_types = new Hashtable();
			all_value_types = new ArrayList();
			all_global_memory = new ArrayList();
			resources_loaded = false;
			TempResourceFile = null;
			resource_file = null;
		}

		/// <summary>Writes the start-up code, creates the types, sets the entry point and saves the assembly.</summary>
		private static void save(string output)
		{
			// Whether a library or a program is built depends on the output's extension alone.
			bool is_library = Path.GetExtension(output).ToLowerInvariant() == ".dll";
			salf_function main_program = null;
			foreach (salf_function function in all_functions.Values)
			{
				// When more than one routine is marked as the main program, the last one the
				// Hashtable yields is kept.
				if ((function != null) && function.main_program)
				{
					main_program = function;
				}
			}
			if (!is_library && (main_program == null))
			{
				fatal_error("No main program");
			}
			// The type initializer must be emitted before global_type.CreateType. The value types
			// are created before the two types whose fields and data may use them.
			emit_start_up_code();
			foreach (TypeBuilder type in all_value_types)
			{
				type.CreateType();
			}
			private_type.CreateType();
			global_type.CreateType();
			if (!is_library)
			{
				assembly_bldr.SetEntryPoint(main_program.function, windows_application ? PEFileKinds.WindowApplication : PEFileKinds.ConsoleApplication);
			}
			if (resource_file != null)
			{
				assembly_bldr.DefineUnmanagedResource(resource_file);
			}
			assembly_bldr.Save(Path.GetFileName(output));
			// The linked program calls into the runtime library, so it is copied beside the output
			// unless it already sits there.
			string runtime = typeof(Quabeto.Fortran.Runtime).Assembly.Location;
			string runtime_copy = Path.Combine(Path.GetDirectoryName(output), Path.GetFileName(runtime));
			if (Path.GetFullPath(runtime) != runtime_copy)
			{
				File.Copy(runtime, runtime_copy, true);
			}
		}

		/// <summary>
		/// global_type's type initializer: zeroed memory for each global_memory field, COMMON data,
		/// the initial values of globals, then the address fixups.
		/// </summary>
		private static void emit_start_up_code()
		{
			ILGenerator il = global_type.DefineTypeInitializer().GetILGenerator();
			foreach (variable memory in all_global_memory)
			{
				// Each memory field gets AllocHGlobal(size) stored in it, then initblk fills size
				// bytes with zero; a size of 40 gives 40 zero bytes.
				il.Emit(OpCodes.Ldc_I8, memory.size);
				il.Emit(OpCodes.Conv_I);
				il.Emit(OpCodes.Call, typeof(Marshal).GetMethod("AllocHGlobal", new Type[] { typeof(IntPtr) }));
				il.Emit(OpCodes.Dup);
				il.Emit(OpCodes.Stsfld, (FieldInfo) memory.builder);
				il.Emit(OpCodes.Ldc_I4_0);
				il.Emit(OpCodes.Ldc_I4, (int) memory.size);
				il.Emit(OpCodes.Initblk);
			}
			foreach (common_block block in all_common_blocks.Values)
			{
				if (block.data != null)
				{
					// Runs after the zeroing above, copying data_size bytes from an initialized
					// data field in private_type over the start of the block's memory.
					il.Emit(OpCodes.Ldsfld, block.builder);
					il.Emit(OpCodes.Ldsflda, private_type.DefineInitializedData(block.name + "data", block.data, FieldAttributes.Assembly | FieldAttributes.Static));
					il.Emit(OpCodes.Ldc_I4, block.data_size);
					il.Emit(OpCodes.Cpblk);
				}
			}
			foreach (variable global_var in global_init)
			{
				// Copies sizeof(type) bytes from the default value's address to the global's
				// address.
				emit_address(il, global_var, 0);
				emit_address(il, global_var.default_val, 0);
				il.Emit(OpCodes.Sizeof, global_var.type);
				il.Emit(OpCodes.Cpblk);
			}
			// Fixups come last, so no copy of initial data overwrites them. Each one stores the
			// address v2 + offset2 into the pointer-sized slot at v1 + offset1.
			foreach (address_fixup fixup in global_address_fixups)
			{
				emit_address(il, fixup.v1, fixup.offset1);
				emit_address(il, fixup.v2, fixup.offset2);
				il.Emit(OpCodes.Stind_I);
			}
			il.Emit(OpCodes.Ret);
		}

		/// <summary>The address of a static variable plus offset: ldsflda for v_mode 2, ldsfld for 3, or through its EQUIVALENCE container.</summary>
		private static void emit_address(ILGenerator il, variable target, long offset)
		{
			// The item is found by walking the block's list by name, so the variable's name must
			// be present in it.
			if (target.equivalence_block != null)
			{
				equivalence_item item = target.equivalence_block.first_item;
				while (item.name != target.name)
				{
					item = item.next;
				}
				il.Emit(OpCodes.Ldsflda, (FieldInfo) target.equivalence_block.container);
				il.Emit(OpCodes.Ldflda, (FieldInfo) item.field);
			}
			else
			{
				il.Emit((target.v_mode == 3) ? OpCodes.Ldsfld : OpCodes.Ldsflda, (FieldInfo) target.builder);
			}
			// The offset is added as a native int; a field at address A with offset 8 gives A + 8.
			il.Emit(OpCodes.Ldc_I8, offset);
			il.Emit(OpCodes.Conv_I);
			il.Emit(OpCodes.Add);
		}
	}
}
