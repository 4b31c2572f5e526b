using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;

namespace Quabeto
{
	public sealed partial class Linker
	{
		private const int ms_op_ldsfld = 0x7e;
		private const int ms_op_ldsflda = 0x7f;
		/// <summary>The end column of a line's sequence point (record 0x20): a source line has at most 132 columns.</summary>
		private const int line_end_column = 132;

		/// <summary>
		/// The opcodes by op index: a one-byte opcode at its value, a two-byte opcode 0xFE nn at
		/// 0x100 + nn.
		/// </summary>
		private static readonly msil_op[] op_info = build_op_info();

		private static readonly string[] record_names = new string[]
		{
			"unused", "local variable", "routine", "op int8", "op int32", "variable", "op", "end of routine",
			"test message", "op float64", "define label", "branch", "mark label", "call", "routine reference", "system routine call",
			"static variable", "local block", "ignored", "static block", "ignored", "pointer type", "by-ref type", "Math function",
			"constant", "COMMON block", "COMMON address", "function pointer", "indirect call", ".NET static method", "global variable", "source file",
			"line number", "argument description", "op int64", "box", "address type", "name", "string", "begin scope",
			"end scope", "object array", "complex part", "switch", "unused", "op float32", "unused", "ignored",
			"derived type", "alternate return", "routine debug info", "variable debug info", "COMMON debug info", ".NET method", "assembly interface", "ENTRY",
			"routine attributes", "entry label", "argument", "argument map", "ignored", ".NET class", "EQUIVALENCE", "unique prefix",
			"COMMON data", "print top of stack", "new thread", "try", "catch or finally", "end try", ".NET static member", "cast",
			"resources", ".NET instance member", "op type", "checked call", "unused", "name", "user attribute", "version",
			"address fixup", ".NET method by types", "pointer from IntPtr", "unbox", "special C variable"
		};

		private static msil_op[] build_op_info()
		{
			msil_op[] table = new msil_op[0x200];
			foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				OpCode op = (OpCode) field.GetValue(null);
				int index = op.Value & 0xff;
				if (op.Size == 2)
				{
					index += 0x100;
				}
				table[index].op = op;
			}
			return table;
		}

		/// <summary>A name that begins with $ is local to its file: the $ is dropped, and unique_prefix put in its place when asked.</summary>
		private static void fixLocalName(ref string name, bool add_prefix)
		{
			if (name.StartsWith("$"))
			{
				name = (add_prefix ? unique_prefix : "") + name.Substring(1);
			}
		}

		/// <summary>The types of the int32 type ids from i to end; with signature set, this_signature becomes "(type,type,...)".</summary>
		private static Type[] get_arguments(int end, int i, byte[] data, bool signature)
		{
			Type[] types = new Type[(end - i) / 4];
			string[] names = new string[types.Length];
			for (int k = 0; k < types.Length; k++)
			{
				types[k] = (Type) all_types[utils.bytes_to_int32(data, ref i)];
				names[k] = "" + types[k];
			}
			if (signature)
			{
				this_signature = "(" + string.Join(",", names) + ")";
			}
			return types;
		}

		/// <summary>The int32 values from i to end.</summary>
		private static int[] get_integers(int end, int i, byte[] data)
		{
			int[] values = new int[(end - i) / 4];
			for (int k = 0; k < values.Length; k++)
			{
				values[k] = utils.bytes_to_int32(data, ref i);
			}
			return values;
		}

		/// <summary>The labels under the int32 ids from i to end.</summary>
		private static Label[] get_argument_labels(int end, int i, byte[] data)
		{
			int[] ids = get_integers(end, i, data);
			Label[] labels = new Label[ids.Length];
			for (int k = 0; k < ids.Length; k++)
			{
				labels[k] = (Label) all_things[ids[k]];
			}
			return labels;
		}

		private static salf_function seek_function(string name)
		{
			this_function = (salf_function) all_functions[name];
			return this_function;
		}

		/// <summary>
		/// A routine that no DBK file defines, from the run-time library: by name and argument
		/// types when they are given, else by name alone.
		/// </summary>
		private static salf_function system_function(string name, Type return_type, Type[] argument_types, bool skip_validation, bool report_missing)
		{
			MethodInfo method = null;
			if ((argument_types != null) && !skip_validation)
			{
				method = ftn95lib_type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, argument_types, null);
			}
			else
			{
				foreach (MethodInfo candidate in ftn95lib_type.GetMethods(BindingFlags.Public | BindingFlags.Static))
				{
					if (candidate.Name == name)
					{
						method = candidate;
						break;
					}
				}
			}
			this_function = null;
			if (method == null)
			{
				if (report_missing)
				{
					fatal_error("Missing routine " + name);
				}
				return null;
			}
			this_function = new salf_function();
			this_function.name = name;
			this_function.function = method;
			ParameterInfo[] parameters = method.GetParameters();
			this_function.argument_types = new Type[parameters.Length];
			for (int k = 0; k < parameters.Length; k++)
			{
				this_function.argument_types[k] = parameters[k].ParameterType;
			}
			all_functions[name] = this_function;
			return this_function;
		}

		private static MethodInfo get_library_function(string name)
		{
			MethodInfo method = ftn95lib_type.GetMethod(name);
			if (method == null)
			{
				fatal_error("Missing library routine " + name);
			}
			return method;
		}

		/// <summary>
		/// A STDCALL routine from the first /NATIVE library that has it; each library is tried
		/// through a throw-away P/Invoke method. None: this_function stays null.
		/// </summary>
		private static void stdcall_function(string name, Type return_type, Type[] argument_types)
		{
			foreach (string library in native_libraries)
			{
				try
				{
					AssemblyBuilder probe = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("stdcall_probe"), AssemblyBuilderAccess.Run);
					TypeBuilder probe_type = probe.DefineDynamicModule("stdcall_probe").DefineType("stdcall_probe");
					define_pinvoke(probe_type, name, library, return_type, argument_types);
					Marshal.Prelink(probe_type.CreateType().GetMethod(name));
				}
				catch (Exception)
				{
					continue;
				}
				this_function = new salf_function();
				this_function.name = name;
				this_function.function = define_pinvoke(global_type, name, library, return_type, argument_types);
				this_function.argument_types = argument_types;
				all_functions[name] = this_function;
				return;
			}
		}

		private static MethodBuilder define_pinvoke(TypeBuilder type, string name, string library, Type return_type, Type[] argument_types)
		{
			MethodBuilder method = type.DefinePInvokeMethod(name, library, MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.PinvokeImpl, CallingConventions.Standard, return_type, argument_types, CallingConvention.Winapi, CharSet.Ansi);
			method.SetImplementationFlags(MethodImplAttributes.PreserveSig);
			return method;
		}

		/// <summary>Reports a call whose argument count or types, or whose used result type, differ from the routine's.</summary>
		private static void validate_function_arguments(Type result_type, Type[] argument_types, string signature, salf_function function)
		{
			bool same = argument_types.Length == function.argument_types.Length;
			for (int k = 0; same && (k < argument_types.Length); k++)
			{
				same = argument_types[k] == function.argument_types[k];
			}
			if ((result_type != the_void_type) && (result_type != function.function.ReturnType))
			{
				same = false;
			}
			if (!same)
			{
				error("Inconsistent call to " + function.name + signature);
			}
		}

		/// <summary>The IL argument of argument n through argument_map (1-based, 0 = not present), or -1.</summary>
		private static int translate_argument_no(int n)
		{
			if ((n < 0) || (n >= argument_map.Length))
			{
				return -1;
			}
			return argument_map[n] - 1;
		}

		/// <summary>
		/// A type by name: the module's own, then Type.GetType, then every loaded assembly. A
		/// trailing *, &amp; or [] makes the pointer, by-ref or array type. Found types are kept, so a
		/// name always gives the same Type object.
		/// </summary>
		private static Type get_type(string name)
		{
			Type type = (Type) known_types[name];
			if (type != null)
			{
				return type;
			}
			if (name.EndsWith("*") || name.EndsWith("&") || name.EndsWith("[]"))
			{
				Type element = get_type(name.Substring(0, name.Length - (name.EndsWith("]") ? 2 : 1)));
				if (element != null)
				{
					type = name.EndsWith("*") ? element.MakePointerType() : (name.EndsWith("&") ? element.MakeByRefType() : element.MakeArrayType());
				}
			}
			else
			{
				type = module_bldr.GetType(name);
				if (type == null)
				{
					type = Type.GetType(name);
				}
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					if ((type == null) && !(assembly is AssemblyBuilder))
					{
						type = assembly.GetType(name);
					}
				}
			}
			if (type != null)
			{
				known_types[name] = type;
			}
			return type;
		}

		private static Type find_class(string name)
		{
			Type type = get_type(name);
			if (type == null)
			{
				fatal_error("Class " + name + " not found");
			}
			return type;
		}

		/// <summary>Binds a type id; a derived type not yet defined becomes a value type of that size.</summary>
		private static void init_type(Type type, int type_id, int size, string name)
		{
			if (type == null)
			{
				type = define_value_type(name, size);
				all_derived_types[name] = type;
			}
			all_types[type_id] = type;
			type_size[type_id] = size;
		}

		private static TypeBuilder define_value_type(string name, long size)
		{
			TypeBuilder type = module_bldr.DefineType(name, TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.ExplicitLayout, typeof(ValueType), (int) size);
			all_value_types.Add(type);
			return type;
		}

		/// <summary>A value type of count elements of the type, one per size in bytes.</summary>
		private static Type find_block_type(int type_index, long count)
		{
			long size = count * (int) type_size[type_index];
			Type type = (Type) block_types[size];
			if (type == null)
			{
				type = define_value_type("$block" + size, size);
				block_types[size] = type;
			}
			return type;
		}

		/// <summary>A static IntPtr field that the start-up code points at size bytes of zeroed memory.</summary>
		private static FieldBuilder global_memory(string name, long size)
		{
			variable memory = new variable();
			memory.name = name;
			memory.size = size;
			memory.v_mode = 3;
			memory.builder = global_type.DefineField(name, typeof(IntPtr), FieldAttributes.Public | FieldAttributes.Static);
			all_global_memory.Add(memory);
			return (FieldBuilder) memory.builder;
		}

		/// <summary>
		/// Lays out each EQUIVALENCE block: a value type with one field per item at its offset,
		/// held in a static field or a local of the routine.
		/// </summary>
		private static void process_equivalence_blocks()
		{
			foreach (equivalence_block block in all_equivalence_blocks)
			{
				long size = 0;
				for (equivalence_item item = block.first_item; item != null; item = item.next)
				{
					size = Math.Max(size, item.offset + item.size);
				}
				TypeBuilder type = define_value_type("$equivalence" + all_value_types.Count, size);
				for (equivalence_item item = block.first_item; item != null; item = item.next)
				{
					FieldBuilder field = type.DefineField(item.name, item.type, FieldAttributes.Public);
					field.SetOffset((int) item.offset);
					item.field = field;
				}
				if (block.is_static)
				{
					block.container = global_type.DefineField(type.Name, type, FieldAttributes.Public | FieldAttributes.Static);
				}
				else
				{
					block.container = il_gen.DeclareLocal(type);
				}
			}
		}

		/// <summary>
		/// The records that link one ENTRY point: a record 2 for the entry, a record 0x3b with its
		/// argument map, then the routine's records up to its record 7, with this entry's 0x37
		/// (at record_body) turned into a 0x39 and every other 0x37 left out.
		/// </summary>
		private static dbk_source duplicate_entry_code(dbk_source dbk, int record_body, string name, Type return_type, Type[] argument_types, int[] values, int entry_info)
		{
			MemoryStream copy = new MemoryStream();
			MemoryStream body = new MemoryStream();
			body.WriteByte(2);
			body.WriteByte((byte) (entry_info | 4));
			string_to_stream(name, body);
			record_to_stream(body.ToArray(), copy);
			body = new MemoryStream();
			body.WriteByte(0x3b);
			foreach (int value in values)
			{
				int_to_stream(value, body);
			}
			record_to_stream(body.ToArray(), copy);
			int record_length;
			int i = read_record_length(dbk.data, start_of_routine, out record_length) + record_length;
			while (i < dbk.size)
			{
				int body_start = read_record_length(dbk.data, i, out record_length);
				i = body_start + record_length;
				int record_type = dbk.data[body_start];
				if (record_type == 7)
				{
					break;
				}
				if ((record_type == 0x37) && (body_start != record_body))
				{
					continue;
				}
				byte[] record = new byte[record_length];
				Array.Copy(dbk.data, body_start, record, 0, record_length);
				if (record_type == 0x37)
				{
					record[0] = 0x39;
				}
				record_to_stream(record, copy);
			}
			dbk_source source = new dbk_source();
			source.data = copy.ToArray();
			source.size = source.data.Length;
			return source;
		}

		/// <summary>Writes a record: its length (a byte, or a zero byte and an int32), then its body from the type byte on.</summary>
		private static void record_to_stream(byte[] record, MemoryStream stream)
		{
			if (record.Length < 0x100)
			{
				stream.WriteByte((byte) record.Length);
			}
			else
			{
				stream.WriteByte(0);
				int_to_stream(record.Length, stream);
			}
			stream.Write(record, 0, record.Length);
		}

		private static CustomAttributeBuilder GetCustomAttributeBuilder(Type type, object[] args)
		{
			return new CustomAttributeBuilder(type.GetConstructor(Type.GetTypeArray(args)), args);
		}

		/// <summary>Record 0x4e: the attribute goes on the assembly when asm is non-zero, else on the routine by record 0x38.</summary>
		private static void attach_user_attribute(Type type, Type[] types, object[] data, int asm)
		{
			CustomAttributeBuilder attribute = new CustomAttributeBuilder(type.GetConstructor(types), data);
			if (asm != 0)
			{
				assembly_bldr.SetCustomAttribute(attribute);
			}
			else
			{
				function_attributes.Add(attribute);
			}
		}

		private static void int_to_stream(int value, MemoryStream stream)
		{
			stream.Write(BitConverter.GetBytes(value), 0, 4);
		}

		private static void string_to_stream(string text, MemoryStream stream)
		{
			byte[] bytes = Encoding.Default.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
			stream.WriteByte(0);
		}

		/// <summary>
		/// An item's debug data: name, kind, type id and extra from the record, then the item's
		/// local slot (-1 when it is not a local). Returns the name.
		/// </summary>
		private static string debuginfo_to_stream(int id, ref MemoryStream stream, ref int i, byte[] data)
		{
			string name = utils.bytes_to_string(data, ref i);
			string_to_stream(name, stream);
			for (int k = 0; k < 3; k++)
			{
				int_to_stream(utils.bytes_to_int32(data, ref i), stream);
			}
			variable item = all_things[id] as variable;
			LocalBuilder local = (item == null) ? null : (item.builder as LocalBuilder);
			int_to_stream((local == null) ? -1 : local.LocalIndex, stream);
			return name;
		}

		private static void attach_dbg_attribute(FieldBuilder field, MemoryStream stream)
		{
			attach_dbg_attribute(field, stream.ToArray());
		}

		private static void attach_dbg_attribute(FieldBuilder field, byte[] data)
		{
			field.SetCustomAttribute(GetCustomAttributeBuilder(typeof(Quabeto.Fortran.DebugInfoAttribute), new object[] { data }));
		}

		/// <summary>Prints the value on top of the stack, of predefined type kind, and leaves it there.</summary>
		private static void print_il_top_of_stack(ILGenerator il, int kind)
		{
			Type type = (Type) all_types[kind];
			MethodInfo write_line = typeof(Console).GetMethod("WriteLine", new Type[] { type });
			il.Emit(OpCodes.Dup);
			if (write_line == null)
			{
				il.Emit(OpCodes.Box, type);
				write_line = typeof(Console).GetMethod("WriteLine", new Type[] { typeof(object) });
			}
			il.Emit(OpCodes.Call, write_line);
		}

		/// <summary>
		/// Appends to TempResourceFile a .res entry (type 24 RT_MANIFEST, id 1, language 0x0409)
		/// holding a manifest that asks for version 6 of the common controls (visual styles).
		/// </summary>
		private static void append_xp_xml()
		{
			byte[] manifest = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n"
				+ "<assembly xmlns=\"urn:schemas-microsoft-com:asm.v1\" manifestVersion=\"1.0\"><dependency><dependentAssembly>"
				+ "<assemblyIdentity type=\"win32\" name=\"Microsoft.Windows.Common-Controls\" version=\"6.0.0.0\" processorArchitecture=\"*\" publicKeyToken=\"6595b64144ccf1df\" language=\"*\"/>"
				+ "</dependentAssembly></dependency></assembly>\r\n");
			BinaryWriter writer = new BinaryWriter(new FileStream(TempResourceFile, FileMode.Append));
			// Data size, header size, type 0xFFFF 24, name 0xFFFF 1, data version, memory flags,
			// language, version and characteristics; then the data, padded to 4 bytes.
			writer.Write(manifest.Length);
			writer.Write(32);
			writer.Write(0x0018ffff);
			writer.Write(0x0001ffff);
			writer.Write(0);
			writer.Write((short) 0x1030);
			writer.Write((short) 0x0409);
			writer.Write(0);
			writer.Write(0);
			writer.Write(manifest);
			writer.Write(new byte[(4 - (manifest.Length % 4)) % 4]);
			writer.Close();
		}
	}
}
