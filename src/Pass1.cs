using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Quabeto
{
	public sealed partial class Linker
	{
		/// <summary>
		/// First pass over one record stream: binds the file's types and declares its routines,
		/// ENTRY points, COMMON blocks and global names, so that pass 2 can refer to any of them.
		/// Every other record is skipped.
		/// </summary>
		private static void pass1_dbk(dbk_source dbk)
		{
			int dbk_version = 0;
			byte[] data = dbk.data;
			int record_length;
			int record_end;
			for (int i = 0; i < dbk.size; i = record_end)
			{
				i = read_record_length(data, i, out record_length);
				record_end = i + record_length;
				int record_type = data[i];
				i++;
				if (show_records)
				{
					Console.Write(string.Concat("DBK(1) record ", record_type, "  ", record_names[record_type], '\n'));
				}
				switch (record_type)
				{
					case 0x4f:
						dbk_version = utils.bytes_to_int32(data, ref i);
						break;

					case 0x3f:
						unique_prefix = utils.bytes_to_string(data, ref i);
						break;

					case 0x15:
					case 0x16:
					case 0x24:
					{
						int base_id = utils.bytes_to_int32(data, ref i);
						int derived_id = utils.bytes_to_int32(data, ref i);
						all_types[derived_id] = get_type(((Type) all_types[base_id]).FullName + ((record_type == 0x16) ? "&" : "*"));
						break;
					}
					case 0x3d:
					{
						int type_index = utils.bytes_to_int32(data, ref i);
						all_types[type_index] = find_class(utils.bytes_to_string(data, ref i));
						break;
					}
					case 0x30:
					{
						// Name, type id, size.
						string name = utils.bytes_to_string(data, ref i);
						int type_id = utils.bytes_to_int32(data, ref i);
						int size = utils.bytes_to_int32(data, ref i);
						init_type((Type) all_derived_types[name], type_id, size, name);
						break;
					}
					case 2:
					{
						// Flag byte, name, return type id, argument type ids.
						int flags = data[i];
						i++;
						string name = utils.bytes_to_string(data, ref i);
						fixLocalName(ref name, true);
						int return_type_id = utils.bytes_to_int32(data, ref i);
						declare_function(name, flags, (Type) all_types[return_type_id], get_arguments(record_end, i, data, false));
						break;
					}
					case 0x37:
					{
						// Name, a byte, entry flags, the argument map, return type id, argument type ids.
						string name = utils.bytes_to_string(data, ref i);
						i++;
						int entry_info = utils.bytes_to_int32(data, ref i);
						int value_count = utils.bytes_to_int32(data, ref i);
						i += 4 * value_count;
						int return_type_id = utils.bytes_to_int32(data, ref i);
						fixLocalName(ref name, true);
						declare_function(name, entry_info, (Type) all_types[return_type_id], get_arguments(record_end, i, data, false));
						break;
					}
					case 0x19:
					{
						// Id (high bit: the name is the key as given), name, size.
						long thing_id = utils.bytes_to_int32(data, ref i);
						string name = utils.bytes_to_string(data, ref i);
						if ((thing_id & 0x80000000L) == 0)
						{
							name = "/" + name + "/";
						}
						long size = (dbk_version > 0) ? utils.bytes_to_int64(data, ref i) : utils.bytes_to_int32(data, ref i);
						common_block block = (common_block) all_common_blocks[name];
						if (block == null)
						{
							block = new common_block();
							block.name = name;
							all_common_blocks[name] = block;
						}
						block.size = Math.Max(block.size, size);
						break;
					}
					case 0x4d:
					{
						// Id (high bit: a global name), name.
						long thing_id = utils.bytes_to_int32(data, ref i);
						string name = utils.bytes_to_string(data, ref i);
						fixLocalName(ref name, false);
						if (((thing_id & 0x80000000L) != 0) && (all_global_things[name] == null))
						{
							variable global_var = new variable();
							global_var.name = name;
							all_global_things[name] = global_var;
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Reads the length of the record at i: a length byte, or a zero byte and a 32-bit length.
		/// Returns the offset of the type byte, where the record_length bytes of the body start.
		/// </summary>
		private static int read_record_length(byte[] data, int i, out int record_length)
		{
			record_length = data[i];
			i++;
			if (record_length == 0)
			{
				record_length = utils.bytes_to_int32(data, ref i);
			}
			return i;
		}

		/// <summary>
		/// Declares a routine of global_type. Flag bits: 0 main program, 1 C/C++ routine, 2
		/// entry-point copy, 3 compiled with checking.
		/// </summary>
		private static void declare_function(string name, int flags, Type return_type, Type[] argument_types)
		{
			salf_function function = new salf_function();
			function.name = name;
			function.function_builder = global_type.DefineMethod(name, MethodAttributes.Public | MethodAttributes.Static, return_type, argument_types);
			function.function = function.function_builder;
			function.argument_types = argument_types;
			function.main_program = (flags & 1) != 0;
			function.is_CPP = (flags & 2) != 0;
			function.is_checked = (flags & 8) != 0;
			all_functions[name] = function;
		}
	}
}
