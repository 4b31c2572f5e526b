/*
 * Turns one length-prefixed byte stream of object records into Reflection.Emit output. Most
 * records either fill the shared lookup tables (all_things, all_types, constants, equivalence and
 * COMMON blocks) or emit IL through il_gen. Record 2 starts a routine: it sets current_function
 * and il_gen and resets the per-routine tables, so the IL and parameter records that follow act on
 * that routine. A record that gives an id a meaning in all_things or all_types must come before
 * any record that uses that id. Entry-point copies are queued as separate streams and handled by
 * recursive calls after the routine that declared them.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Quabeto
{
	public sealed partial class Linker
	{
		/// <summary>
		/// Second pass over one object record stream. Each record is a length, then a type byte,
		/// then a body. Every case leaves the next record to the loop step, so a case may read less
		/// than its whole body. Entry-point copies made by record 0x37 are queued in entry_copies
		/// and run by a record 7 or at the end of the stream.
		/// </summary>
		private static unsafe void pass2_dbk(dbk_source dbk)
		{
			int declared_type;
			string name;
			// Recursive calls for entry copies get the outer stream's version through
			// default_dbk_version, and record 0x4f can change it. Above zero, the sizes, offsets
			// and counts in records 0x3e, 0x19, 0x11, 0x13 and 0x1e are read as 64-bit values
			// instead of 32-bit.
			int dbk_version = default_dbk_version;
			int size = dbk.size;
			byte[] data = dbk.data;
			// Both lists are replaced for each stream, so entries from an earlier stream are not
			// carried over. Record 2 resets all_equivalence_blocks again at the start of each
			// routine.
			all_equivalence_blocks = new ArrayList();
			function_attributes = new ArrayList();
			// This is a local, so each recursive call keeps its own queue.
			ArrayList entry_copies = new ArrayList();
			// Collects routine debug bytes from records 0x32 and 0x34. A 0x32 record with id -1
			// turns them into an attribute and starts a new stream.
			MemoryStream stream = new MemoryStream();
			int record_start;
			int record_length;
			int record_body;
			// The step uses record_body + record_length, so the length counts the type byte and
			// the body but not the length prefix. For example, bytes 5, 0x25, … give record_length
			// 5, and the next record starts five bytes after the type byte, however much of the
			// body the case read.
			for (int i = 0; i < size; i = record_body + record_length)
			{
				record_start = i;
				// A nonzero first byte is the whole length. A zero byte means a 32-bit length
				// follows, and the body then starts after that integer.
				record_length = data[i];
				i++;
				if (record_length == 0)
				{
					record_length = utils.bytes_to_int32(data, ref i);
				}
				// record_body is the offset of the type byte. record_body + record_length marks
				// the end of the record, which get_arguments, get_integers and get_argument_labels
				// take as their limit.
				record_body = i;
				int record_type = data[i];
				i++;
				if (show_records)
				{
					Console.Write(string.Concat("DBK(2) record ", record_type, "  ", record_names[record_type], '\n'));
				}
				// Every handled case ends with continue. Only a type with no case falls out of the
				// switch to the error below.
				switch (record_type)
				{
					// These record types are accepted and their bodies skipped without being read.
					case 0x12:
					case 0x14:
					case 0x2f:
					case 0x3c:
						continue;

					// The new version applies only to records later in this stream.
					case 0x4f:
						dbk_version = utils.bytes_to_int32(data, ref i);
						continue;

					// Record 0x4e attaches a custom attribute to type uid. After the count and the
					// assembly byte, each argument gives a type index and an array length. A
					// negative length means one scalar value. Zero or more means an array of that
					// many values, and the argument's type is widened to the array type, so int
					// with length 3 becomes int[] holding three integers.
					case 0x4e:
					{
						int uid = utils.bytes_to_int32(data, ref i);
						int attribute_count = utils.bytes_to_int32(data, ref i);
						int attribute_asm = data[i];
						i++;
						object[] attribute_data = new object[attribute_count];
						Type[] attribute_types = new Type[attribute_count];
						for (int k = 0; k < attribute_count; k++)
						{
							int type_index = utils.bytes_to_int32(data, ref i);
							attribute_types[k] = (Type) all_types[type_index];
							int array_length = utils.bytes_to_int32(data, ref i);
							// Strings, single or in an array, each carry their own 32-bit byte
							// length before their bytes.
							if (attribute_types[k] == typeof(string))
							{
								if (array_length >= 0)
								{
									attribute_types[k] = typeof(string[]);
									string[] strings = new string[array_length];
									attribute_data[k] = strings;
									for (int m = 0; m < array_length; m++)
									{
										int element_length = utils.bytes_to_int32(data, ref i);
										strings[m] = utils.bytes_to_string(data, ref i, element_length);
									}
									continue;
								}
								int value_length = utils.bytes_to_int32(data, ref i);
								attribute_data[k] = utils.bytes_to_string(data, ref i, value_length);
								continue;
							}
							if (attribute_types[k] == typeof(int))
							{
								if (array_length >= 0)
								{
									attribute_types[k] = typeof(int[]);
									int[] ints = new int[array_length];
									attribute_data[k] = ints;
									for (int m = 0; m < array_length; m++)
									{
										ints[m] = utils.bytes_to_int32(data, ref i);
									}
								}
								else
								{
									attribute_data[k] = utils.bytes_to_int32(data, ref i);
								}
								continue;
							}
							if (attribute_types[k] == typeof(float))
							{
								if (array_length >= 0)
								{
									attribute_types[k] = typeof(float[]);
									float[] floats = new float[array_length];
									attribute_data[k] = floats;
									for (int m = 0; m < array_length; m++)
									{
										floats[m] = utils.bytes_to_float(data, ref i);
									}
								}
								else
								{
									attribute_data[k] = utils.bytes_to_float(data, ref i);
								}
								continue;
							}
							if (attribute_types[k] == typeof(double))
							{
								if (array_length >= 0)
								{
									attribute_types[k] = typeof(double[]);
									double[] doubles = new double[array_length];
									attribute_data[k] = doubles;
									for (int m = 0; m < array_length; m++)
									{
										doubles[m] = utils.bytes_to_double(data, ref i);
									}
								}
								else
								{
									attribute_data[k] = utils.bytes_to_double(data, ref i);
								}
								continue;
							}
							// For any type other than string, int, float, double or bool, an error
							// is reported, the slot stays null and no value bytes are read for it.
							if (attribute_types[k] != typeof(bool))
							{
								error("Can't handle attribute type");
								continue;
							}
							if (array_length >= 0)
							{
								attribute_types[k] = typeof(bool[]);
								bool[] bools = new bool[array_length];
								attribute_data[k] = bools;
								for (int m = 0; m < array_length; m++)
								{
									bools[m] = utils.bytes_to_bool(data, ref i);
								}
							}
							else
							{
								attribute_data[k] = utils.bytes_to_bool(data, ref i);
							}
						}
						// The types and values are parallel arrays, one entry per argument, in
						// record order.
						attach_user_attribute((Type) all_types[uid], attribute_types, attribute_data, attribute_asm);
						continue;
					}
					// Record 0x48 holds the resource data as the whole body after the type byte,
					// which is why record_length - 1 bytes are copied. resources_loaded stays set
					// once one record is seen, so any later 0x48 record is fatal. The temporary
					// file name is created once and reused.
					case 0x48:
					{
						if (resources_loaded)
						{
							fatal_error("More than one set of resources supplied");
						}
						resources_loaded = true;
						byte[] buffer = new byte[record_length - 1];
						Array.Copy(data, i, buffer, 0, record_length - 1);
						if (TempResourceFile == null)
						{
							TempResourceFile = Path.GetTempFileName();
						}
						FileStream output = new FileStream(TempResourceFile, FileMode.Create);
						BinaryWriter writer = new BinaryWriter(output);
						writer.Write(buffer);
						writer.Close();
						output.Close();
						// append_xp_xml runs only for Windows applications without noXPstyle, and
						// only after the resource bytes are on disk.
						if (windows_application && !noXPstyle)
						{
							append_xp_xml();
						}
						resource_file = TempResourceFile;
						continue;
					}
					case 0x47:
					{
						int type_index = utils.bytes_to_int32(data, ref i);
						il_gen.Emit(System.Reflection.Emit.OpCodes.Castclass, (Type)all_types[type_index]);
						continue;
					}
					// The delegate constructor takes a target object and a method pointer, so both
					// must already be on the stack, for example from a record 0x1b Ldftn. The new
					// delegate is then passed to whichever Thread constructor GetConstructors
					// lists first.
					case 0x42:
					{
						System.Reflection.ConstructorInfo[] constructors = typeof(System.Threading.ThreadStart).GetConstructors();
						il_gen.Emit(System.Reflection.Emit.OpCodes.Newobj, constructors[0]);
						constructors = typeof(System.Threading.Thread).GetConstructors();
						il_gen.Emit(System.Reflection.Emit.OpCodes.Newobj, constructors[0]);
						continue;
					}
					case 0x41:
					{
						// The kind byte is passed through unchanged; print_il_top_of_stack decides
						// what to emit.
						int kind = data[i];
						i++;
						print_il_top_of_stack(il_gen, kind);
						continue;
					}
					case 0x3f:
						// The prefix is put in front of the field names created by records 0x13,
						// 0x1e and 0x10. It stays in force for the rest of the link until the next
						// 0x3f record.
						unique_prefix = utils.bytes_to_string(data, ref i);
						continue;

					// Record 0x3e covers EQUIVALENCE. A flags value of exactly 2 only runs
					// process_equivalence_blocks. Otherwise bit 1 opens a new block, and without
					// it the item joins the last block in the list, so one must exist since the
					// last reset. Bit 4 marks the block static. For example, flags 5 open a new
					// static block.
					case 0x3e:
					{
						int flags = data[i];
						i++;
						if (flags == 2)
						{
							process_equivalence_blocks();
							continue;
						}
						int type_index = utils.bytes_to_int32(data, ref i);
						long item_size;
						long item_offset;
						if (dbk_version > 0)
						{
							item_size = utils.bytes_to_int64(data, ref i);
							item_offset = utils.bytes_to_int64(data, ref i);
						}
						else
						{
							item_size = utils.bytes_to_int32(data, ref i);
							item_offset = utils.bytes_to_int32(data, ref i);
						}
						int thing_id = utils.bytes_to_int32(data, ref i);
						// The id must already map to a variable, normally one bound by an earlier
						// 0x4d record.
						variable equivalenced_variable = (variable) all_things[thing_id];
						name = equivalenced_variable.name;
						equivalence_block block = null;
						if ((flags & 1) != 0)
						{
							block = new equivalence_block();
							all_equivalence_blocks.Add(block);
						}
						else
						{
							block = (equivalence_block) all_equivalence_blocks[all_equivalence_blocks.Count - 1];
						}
						if ((flags & 4) != 0)
						{
							block.is_static = true;
						}
						// Items are pushed on the front, so the list holds them in reverse record
						// order. Record 5 finds an item by walking the list for its name, so the
						// order does not matter there.
						equivalence_item item = new equivalence_item();
						item.next = block.first_item;
						block.first_item = item;
						item.name = name;
						item.type = (Type) all_types[type_index];
						item.offset = item_offset;
						item.size = item_size;
						// Once this is set, records 1, 0x11, 0x13, 0x1e and 0x10 do not give the
						// variable storage of its own.
						equivalenced_variable.equivalence_block = block;
						continue;
					}
					case 0x30:
					{
						name = utils.bytes_to_string(data, ref i);
						int derived_type_id = utils.bytes_to_int32(data, ref i);
						int derived_type_size = utils.bytes_to_int32(data, ref i);
						// The derived type must already be in all_derived_types under this name.
						// Its name is added to derived_type_ids only once, however many 0x30
						// records name it.
						Type type = (Type) all_derived_types[name];
						init_type(type, derived_type_id, derived_type_size, name);
						if (derived_type_ids.IndexOf(name) < 0)
						{
							derived_type_ids.Add(name);
						}
						continue;
					}
					// Records 0x35 and 0x51 call a member of an external type. Record 0x51 skips
					// one integer and resolves an ordinary method by exact argument types. Record
					// 0x35, and any constructor, is matched instead against a text signature.
					case 0x35:
					case 0x51:
					{
						Type[] types = null;
						int is_constructor = data[i];
						i++;
						string type_name = utils.bytes_to_string(data, ref i);
						string signature = utils.bytes_to_string(data, ref i);
						if (record_type == 0x51)
						{
							utils.bytes_to_int32(data, ref i);
							types = get_arguments(record_body + record_length, i, data, false);
						}
						if (is_constructor != 0)
						{
							// Whatever the first four characters of the signature are, they are
							// replaced by ".ctor". For example, "init(System.Int32)" becomes
							// ".ctor(System.Int32)".
							signature = ".ctor" + signature.Substring(4);
						}
						// Spaces are removed because the candidate text built below joins its
						// parameter types with bare commas.
						signature = signature.Replace(" ", "");
						Type target_type = get_type(type_name);
						if (is_constructor != 0)
						{
							System.Reflection.ConstructorInfo[] constructors = target_type.GetConstructors();
							System.Reflection.ConstructorInfo info = null;
							foreach (System.Reflection.ConstructorInfo candidate in constructors)
							{
								// Each candidate is written as Name(T1,T2) using full type names.
								// The first candidate whose text contains the signature as a
								// substring wins, so list order decides between overloads whose
								// texts both contain it.
								string candidate_text = candidate.Name + "(";
								System.Reflection.ParameterInfo[] parameters = candidate.GetParameters();
								for (int p = 0; p < parameters.Length; p++)
								{
									candidate_text += parameters[p].ParameterType.ToString();
									if (p < (parameters.Length - 1))
									{
										candidate_text += ",";
									}
								}
								candidate_text += ")";
								if (candidate_text.IndexOf(signature) >= 0)
								{
									info = candidate;
									break;
								}
							}
							il_gen.Emit(System.Reflection.Emit.OpCodes.Newobj, info);
						}
						else if (record_type == 0x51)
						{
							System.Reflection.MethodInfo mi = target_type.GetMethod(signature, types);
							il_gen.Emit(System.Reflection.Emit.OpCodes.Call, mi);
						}
						else
						{
							System.Reflection.MethodInfo[] methods = target_type.GetMethods();
							System.Reflection.MethodInfo method = null;
							foreach (System.Reflection.MethodInfo candidate in methods)
							{
								// The same text matching as for constructors, run over GetMethods,
								// picks the first method whose Name(T1,T2) text contains the
								// signature.
								string candidate_text = candidate.Name + "(";
								System.Reflection.ParameterInfo[] parameters = candidate.GetParameters();
								for (int p = 0; p < parameters.Length; p++)
								{
									candidate_text += parameters[p].ParameterType.ToString();
									if (p < (parameters.Length - 1))
									{
										candidate_text += ",";
									}
								}
								candidate_text += ")";
								if (candidate_text.IndexOf(signature) >= 0)
								{
									method = candidate;
									break;
								}
							}
							il_gen.Emit(System.Reflection.Emit.OpCodes.Call, method);
						}
						continue;
					}
					case 0x52:
						// Record 0x52 has no operands; it calls PtrFromIntPtr on ftn95lib_type.
						il_gen.Emit(System.Reflection.Emit.OpCodes.Call, ftn95lib_type.GetMethod("PtrFromIntPtr"));
						continue;

					// Record 0x31 picks mtAlternateReturn when isMultiThreaded is set and
					// AlternateReturn otherwise. A first body byte of 1 stores the top of the
					// stack into that field, and any other value loads it.
					case 0x31:
					{
						FieldInfo alt_return_field;
						if (isMultiThreaded)
						{
							alt_return_field = ftn95lib_type.GetField("mtAlternateReturn");
						}
						else
						{
							alt_return_field = ftn95lib_type.GetField("AlternateReturn");
						}
						if (data[i] == 1)
						{
							il_gen.Emit(System.Reflection.Emit.OpCodes.Stsfld, alt_return_field);
						}
						else
						{
							il_gen.Emit(System.Reflection.Emit.OpCodes.Ldsfld, alt_return_field);
						}
						continue;
					}
					case 0x29:
						// Record 0x29 creates an object array, taking its length from the stack.
						il_gen.Emit(System.Reflection.Emit.OpCodes.Newarr, typeof(object));
						continue;

					// Record 0x2a reads flag bits. Bit 1 picks all_types[0x18] over
					// all_types[0x17], bit 2 picks the Imaginary field over Real, and bit 4 stores
					// instead of loading. For example, flags 6 emit Stfld to Imaginary on
					// all_types[0x17]. Both types must have these fields.
					case 0x2a:
					{
						int flags = data[i];
						i++;
						string field_name = "Real";
						if ((flags & 2) != 0)
						{
							field_name = "Imaginary";
						}
						Type complex_type = ((flags & 1) == 0) ? ((Type) all_types[0x17]) : ((Type) all_types[0x18]);
						FieldInfo part_field = complex_type.GetField(field_name);
						if ((flags & 4) == 0)
						{
							il_gen.Emit(System.Reflection.Emit.OpCodes.Ldfld, part_field);
						}
						else
						{
							il_gen.Emit(System.Reflection.Emit.OpCodes.Stfld, part_field);
						}
						continue;
					}
					case 0x25:
						// Record 0x25 only assigns the shared name. Every case that later uses
						// name sets it first.
						name = utils.bytes_to_string(data, ref i);
						continue;

					// Record 0x1f defines a symbol document only when the named file exists on
					// disk. Otherwise symDoc keeps its earlier value.
					case 0x1f:
						CurrentSourceFileName = utils.bytes_to_string(data, ref i);
						if (File.Exists(CurrentSourceFileName))
						{
							symDoc = symWrite.DefineDocument(CurrentSourceFileName, quabeto_ftn95_id, quabeto_vendor_id, empty_guid);
						}
						continue;

					// Record 0x20 marks a sequence point that spans the row from column 0 to
					// line_end_column. It does so only when a document exists, the file name
					// matches the current source file and il_gen is set. The first line record of
					// the whole link also adds DebuggableAttribute(true, true) to the assembly,
					// and only once.
					case 0x20:
					{
						int row = utils.bytes_to_int32(data, ref i);
						string file_name = utils.bytes_to_string(data, ref i);
						if (((symDoc != null) && (file_name == CurrentSourceFileName)) && (il_gen != null))
						{
							il_gen.MarkSequencePoint(symDoc, row, 0, row, line_end_column);
						}
						if (!contains_line_number_info)
						{
							contains_line_number_info = true;
							assembly_bldr.SetCustomAttribute(GetCustomAttributeBuilder(typeof(System.Diagnostics.DebuggableAttribute), new object[] { true, true }));
						}
						continue;
					}
					// Record 0x21 describes one argument. Its index is translated through
					// translate_argument_no, and a negative result means the rest of the body is
					// skipped. In flags, a low-bit value of 1 gives In, 2 gives Out, and 0 or 3
					// gives None.
					case 0x21:
					{
						ParameterAttributes attributes = ParameterAttributes.None;
						int index = utils.bytes_to_int32(data, ref i);
						index = translate_argument_no(index);
						if (index >= 0)
						{
							int flags = utils.bytes_to_int32(data, ref i);
							string paramName = utils.bytes_to_string(data, ref i).ToLower();
							int rank = data[i];
							i++;
							bool hasExtents = data[i] != 0;
							i++;
							int char_length = utils.bytes_to_int32(data, ref i);
							switch ((flags & 3))
							{
								case 1:
									attributes = ParameterAttributes.In;
									break;

								case 2:
									attributes = ParameterAttributes.Out;
									break;
							}
							// Entry-point copies and names starting with '(' get no
							// DefineParameter call. Position index + 1 is used because
							// Reflection.Emit reserves position 0 for the return value.
							if (!processing_entry_point && (paramName[0] != '('))
							{
								current_function.function_builder.DefineParameter(index + 1, attributes, paramName);
							}
							argument_description description = new argument_description();
							description.name = paramName;
							description.rank = (byte) rank;
							description.character_length = char_length;
							description.uses_extents = hasExtents;
							// The description is stored in either case. Record 0x38 passes
							// all_arguments to stub_builder.
							all_arguments[index] = description;
						}
						continue;
					}
					case 0x23:
					{
						int type_index = utils.bytes_to_int32(data, ref i);
						Type boxed_type = all_types[type_index] as Type;
						if (boxed_type == null)
						{
							throw new LinkerException("Attempt to box unknown type, id=" + type_index);
						}
						il_gen.Emit(System.Reflection.Emit.OpCodes.Box, boxed_type);
						continue;
					}
					case 0x53:
					{
						int type_index = utils.bytes_to_int32(data, ref i);
						Type unboxed_type = all_types[type_index] as Type;
						if (unboxed_type == null)
						{
							throw new LinkerException("Attempt to unbox unknown type, id=" + type_index);
						}
						il_gen.Emit(System.Reflection.Emit.OpCodes.Unbox, unboxed_type);
						continue;
					}
					case 0x3b:
						// Record 0x3b replaces the default map that record 2 set up with the
						// integers in the rest of the body.
						argument_map = get_integers(record_body + record_length, i, data);
						continue;

					// Record 0x3a packs a mode into the top two bits of a 16-bit value, with the
					// argument number in the low 14. Mode 0 loads, 1 loads the address and 2
					// stores. For example, 0x8003 is mode 2 on argument 3, which becomes Starg
					// after translation. Mode 3 emits nothing for a valid argument.
					case 0x3a:
					{
						int arg_no = utils.bytes_to_int16(data, ref i);
						int mode = (arg_no >> 14) & 3;
						arg_no = translate_argument_no(arg_no & 0x3fff);
						// For a main program this always throws unless is_CPP is set.
						if (current_function.main_program && !current_function.is_CPP)
						{
							throw new LinkerException("Illegal main program structure");
						}
						if (arg_no < 0)
						{
							// When the argument cannot be translated, a RuntimeError call is
							// emitted. The stack is then kept balanced: a store pops the value it
							// would have written, and a load or address pushes null instead.
							il_gen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, 15);
							il_gen.Emit(System.Reflection.Emit.OpCodes.Call, ftn95lib_type.GetMethod("RuntimeError", one_int_argument));
							if (mode == 2)
							{
								il_gen.Emit(System.Reflection.Emit.OpCodes.Pop);
							}
							else
							{
								il_gen.Emit(System.Reflection.Emit.OpCodes.Ldnull);
							}
						}
						else if (mode == 0)
						{
							// Arguments 0 to 3 use the short Ldarg_n opcodes, and higher numbers
							// use Ldarg with a 16-bit index.
							switch (arg_no)
							{
								case 0:
									il_gen.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
									break;

								case 1:
									il_gen.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
									break;

								case 2:
									il_gen.Emit(System.Reflection.Emit.OpCodes.Ldarg_2);
									break;

								case 3:
									il_gen.Emit(System.Reflection.Emit.OpCodes.Ldarg_3);
									break;

								default:
									il_gen.Emit(System.Reflection.Emit.OpCodes.Ldarg, (short) arg_no);
									break;
							}
						}
						else if (mode == 1)
						{
							il_gen.Emit(System.Reflection.Emit.OpCodes.Ldarga, (short) arg_no);
						}
						else if (mode == 2)
						{
							il_gen.Emit(System.Reflection.Emit.OpCodes.Starg, (short) arg_no);
						}
						continue;
					}
					case 0x1c:
					{
						int id = utils.bytes_to_int32(data, ref i);
						Type returnType = (Type) all_types[id];
						// The argument types run to the end of the record. The function pointer
						// must be on the stack after the arguments for Calli.
						Type[] parameterTypes = get_arguments(record_body + record_length, i, data, false);
						il_gen.EmitCalli(System.Reflection.Emit.OpCodes.Calli, CallingConventions.Standard, returnType, parameterTypes, null);
						continue;
					}
					// Record 0x1b pushes a function pointer. It tries a user routine first, then
					// system_function, and is fatal if neither finds the name.
					case 0x1b:
					{
						name = utils.bytes_to_string(data, ref i);
						fixLocalName(ref name, true);
						salf_function target = seek_function(name);
						if (target == null)
						{
							target = system_function(name, null, null, false, true);
						}
						if (target == null)
						{
							fatal_error("Missing Method for " + name);
						}
						else
						{
							il_gen.Emit(System.Reflection.Emit.OpCodes.Ldftn, target.function);
						}
						continue;
					}
					// Record 0x19 binds an id to a COMMON block. When the top bit of the id is
					// set, the name is used as given; otherwise it is wrapped in slashes, the key
					// form all_common_blocks uses. For example, 0x80000005 is read as a negative
					// int, sign-extended, tested, and masked to id 5.
					case 0x19:
					{
						long thing_id = utils.bytes_to_int32(data, ref i);
						bool plain_name = (thing_id & 0x80000000L) != 0;
						thing_id &= 0x7fffffff;
						if (plain_name)
						{
							name = utils.bytes_to_string(data, ref i);
						}
						else
						{
							name = "/" + utils.bytes_to_string(data, ref i) + "/";
						}
						// A size field follows whose width depends on the version. It is read and
						// discarded.
						if (dbk_version > 0)
						{
							utils.bytes_to_int64(data, ref i);
						}
						else
						{
							utils.bytes_to_int32(data, ref i);
						}
						all_things[(int) thing_id] = all_common_blocks[name];
						continue;
					}
					case 0x54:
					{
						int thing_id = utils.bytes_to_int32(data, ref i);
						variable special = (variable) all_things[thing_id];
						all_special_c_variables.Add(special);
						continue;
					}
					// Record 0x4b sets a flag that only the next 0x0d call record reads and then
					// clears.
					case 0x4b:
						next_call_is_checked = true;
						continue;

					// Record 0x0e declares a callee. In flags, bit 1 skips argument validation,
					// bit 2 marks stdcall and bit 8 validates the call as returning void. A
					// stdcall name loses everything from '@' on, so "Foo@8" becomes "Foo"; other
					// names go through fixLocalName. seek_function sets this_function, and
					// stdcall_function or system_function is tried when it finds nothing.
					case 0x0e:
					{
						int thing_id = utils.bytes_to_int32(data, ref i);
						name = utils.bytes_to_string(data, ref i);
						int flags = data[i];
						i++;
						bool skip_validation = (flags & 1) != 0;
						bool is_stdcall = (flags & 2) != 0;
						if (is_stdcall)
						{
							int index = name.IndexOf('@');
							if (index > -1)
							{
								name = name.Substring(0, index);
							}
						}
						else
						{
							fixLocalName(ref name, true);
						}
						seek_function(name);
						int return_type_id = utils.bytes_to_int32(data, ref i);
						Type[] argument_types = get_arguments(record_body + record_length, i, data, true);
						// The signature is captured here, before the fallback lookups, and passed
						// to validation below.
						call_signature = this_signature;
						if (this_function == null)
						{
							if (is_stdcall)
							{
								stdcall_function(name, (Type) all_types[return_type_id], argument_types);
								if (this_function == null)
								{
									fatal_error("STDCALL function " + name + " not found");
								}
								all_things[thing_id] = this_function.function;
							}
							else
							{
								system_function(name, (Type) all_types[return_type_id], argument_types, skip_validation, true);
								if (skip_validation)
								{
									// With validation skipped, the name's entry in all_functions
									// is cleared to null after system_function runs.
									all_functions[name] = null;
								}
							}
						}
						all_things[thing_id] = this_function.function;
						// called_functions lets record 0x0d decide whether the callee runs in
						// checked mode.
						called_functions[thing_id] = this_function;
						Type result_type = (Type) all_types[return_type_id];
						if ((flags & 8) != 0)
						{
							result_type = the_void_type;
						}
						if ((this_function != null) && !skip_validation)
						{
							validate_function_arguments(result_type, argument_types, call_signature, this_function);
						}
						continue;
					}
					// Record 0x4d binds a name to an id. While an entry-point copy is processed,
					// it is ignored and all_things keeps whatever the id already maps to. The top
					// bit of the id selects a global looked up by name. Otherwise a new local
					// variable is created with only its name, and later records fill in its type
					// and storage.
					case 0x4d:
					{
						if (processing_entry_point)
						{
							continue;
						}
						int thing_id = utils.bytes_to_int32(data, ref i);
						name = utils.bytes_to_string(data, ref i);
						fixLocalName(ref name, false);
						bool is_global = (thing_id & 0x80000000L) != 0;
						thing_id &= 0x7fffffff;
						if (is_global)
						{
							all_things[thing_id] = all_global_things[name];
						}
						else
						{
							variable local_var = new variable();
							local_var.name = name;
							all_things[thing_id] = local_var;
						}
						continue;
					}
					// Record 1 declares a scalar local. v_mode 1 makes record 5 emit through the
					// LocalBuilder. An equivalenced variable gets no local of its own and is
					// reached through its block.
					case 1:
					{
						int thing_id = utils.bytes_to_int32(data, ref i);
						declared_type = utils.bytes_to_int32(data, ref i);
						variable variable = (variable) all_things[thing_id];
						variable.type = (Type) all_types[declared_type];
						if (variable.equivalence_block == null)
						{
							variable.builder = il_gen.DeclareLocal(variable.type);
							((LocalBuilder)variable.builder).SetLocalSymInfo(variable.name);
						}
						variable.v_mode = 1;
						continue;
					}
					// Record 0x11 declares a local block whose type comes from find_block_type
					// with the element type and count.
					case 0x11:
					{
						int thing_id = utils.bytes_to_int32(data, ref i);
						int type_index = utils.bytes_to_int32(data, ref i);
						long count = (dbk_version > 0) ? utils.bytes_to_int64(data, ref i) : utils.bytes_to_int32(data, ref i);
						variable block_var = (variable) all_things[thing_id];
						block_var.type = find_block_type(type_index, count);
						if (block_var.equivalence_block == null)
						{
							block_var.builder = il_gen.DeclareLocal(block_var.type);
							((LocalBuilder)block_var.builder).SetLocalSymInfo(block_var.name, 0, 0x270f);
						}
						block_var.v_mode = 1;
						continue;
					}
					// Record 0x13 declares a block in global memory. Its size is count times the
					// element size, so 10 elements of size 4 give 40. A variable without a builder
					// gets one from global_memory, and every non-equivalenced variable ends with
					// v_mode 3.
					case 0x13:
					{
						int thing_id = utils.bytes_to_int32(data, ref i);
						int type_index = utils.bytes_to_int32(data, ref i);
						long count = (dbk_version > 0) ? utils.bytes_to_int64(data, ref i) : utils.bytes_to_int32(data, ref i);
						variable block_var = (variable) all_things[thing_id];
						block_var.type = find_block_type(type_index, count);
						block_var.size = count * (int) type_size[type_index];
						if (block_var.equivalence_block == null)
						{
							if (block_var.builder == null)
							{
								block_var.builder = global_memory(unique_prefix + block_var.name, block_var.size);
								block_var.v_mode = 3;
							}
							else
							{
								block_var.v_mode = 3;
							}
						}
						// Only equivalenced variables can still be outside modes 2 and 3 here;
						// they are set to 2.
						if ((block_var.v_mode != 3) && (block_var.v_mode != 2))
						{
							block_var.v_mode = 2;
						}
						continue;
					}
					// Record 0x18 defines a constant and is skipped for entry-point copies. A name
					// already in all_constants reuses the existing field, so equal names share one
					// constant.
					case 0x18:
					{
						if (processing_entry_point)
						{
							continue;
						}
						name = utils.bytes_to_string(data, ref i);
						int thing_id = utils.bytes_to_int32(data, ref i);
						int length = utils.bytes_to_int32(data, ref i);
						if (name == "")
						{
							// An empty name gets the next generated name in hex, so next_c_number
							// 26 gives "c1a".
							name = "c" + Convert.ToString(next_c_number, 0x10);
							next_c_number++;
						}
						variable constant = all_constants[name] as variable;
						if (constant == null)
						{
							// Rounds up to a multiple of 4 so the bytes after the data are zero.
							// For example, 5 becomes 8, 8 stays 8 and 0 stays 0.
							int padded_length = (length + 3) & -4;
							byte[] initValue = new byte[padded_length];
							Array.Copy(data, i, initValue, 0, length);
							constant = new variable();
							constant.type = typeof(byte[]);
							for (int p = length; p < padded_length; p++)
							{
								initValue[p] = 0;
							}
							constant.name = name;
							// A zero-length constant gets a plain static int field instead of
							// initialized data.
							if (length == 0)
							{
								constant.builder = private_type.DefineField(constant.name, typeof(int), FieldAttributes.Assembly | FieldAttributes.Static);
							}
							else
							{
								constant.builder = private_type.DefineInitializedData(constant.name, initValue, FieldAttributes.Assembly | FieldAttributes.Static);
							}
							constant.v_mode = 2;
						}
						if (constant != null)
						{
							all_constants[name] = constant;
							all_things[thing_id] = constant;
						}
						continue;
					}
					// Record 0x40 gives a COMMON block its initial data, which is everything left
					// in the record. For example, a record ending at 120 with i at 105 copies 15
					// bytes. The id must map to a block, and a block can be given data only once.
					case 0x40:
					{
						int index = utils.bytes_to_int32(data, ref i);
						common_block block = (common_block) all_things[index];
						if (block == null)
						{
							fatal_error("Bad DBK - reference to COMMON block id " + index);
						}
						if (block.data != null)
						{
							fatal_error("COMMON block " + block.name + " has been initialised more than once");
						}
						int length = (record_body + record_length) - i;
						byte[] initial_data = new byte[length];
						Array.Copy(data, i, initial_data, 0, length);
						block.data = initial_data;
						block.data_size = length;
						continue;
					}
					// Record 0x50 queues a fixup that pairs (v1, offset1) with (v2, offset2) in
					// global_address_fixups, to be applied elsewhere.
					case 0x50:
					{
						address_fixup item = new address_fixup();
						int thing_id = utils.bytes_to_int32(data, ref i);
						item.v1 = (variable) all_things[thing_id];
						item.offset1 = utils.bytes_to_int64(data, ref i);
						thing_id = utils.bytes_to_int32(data, ref i);
						item.v2 = (variable) all_things[thing_id];
						item.offset2 = utils.bytes_to_int64(data, ref i);
						global_address_fixups.Add(item);
						continue;
					}
					// Record 0x1e declares an initialised global and is skipped for entry-point
					// copies. Kind 1 means a block type with a length that depends on the version.
					// The value id must map to a variable, such as a constant from record 0x18,
					// and the global is queued in global_init with that default.
					case 0x1e:
					{
						if (processing_entry_point)
						{
							continue;
						}
						int thing_id = utils.bytes_to_int32(data, ref i);
						int kind = utils.bytes_to_int32(data, ref i);
						long block_length = -1L;
						declared_type = utils.bytes_to_int32(data, ref i);
						if (kind == 1)
						{
							if (dbk_version > 0)
							{
								block_length = utils.bytes_to_int64(data, ref i);
							}
							else
							{
								block_length = utils.bytes_to_int32(data, ref i);
							}
						}
						variable global_var = (variable) all_things[thing_id];
						int value_id = utils.bytes_to_int32(data, ref i);
						if (kind == 1)
						{
							global_var.type = find_block_type(declared_type, block_length);
						}
						else
						{
							global_var.type = (Type) all_types[declared_type];
						}
						if (global_var.type == null)
						{
							throw new LinkerException("Null type for " + global_var.name + ", id=" + declared_type);
						}
						// A field is defined only when the variable has no storage yet. Any mode
						// other than 2 or 3 is then forced to 2.
						if ((global_var.equivalence_block == null) && (global_var.builder == null))
						{
							global_var.builder = global_type.DefineField(unique_prefix + global_var.name, global_var.type, FieldAttributes.Static | FieldAttributes.Public);
							global_var.v_mode = 2;
						}
						if ((global_var.v_mode != 2) && (global_var.v_mode != 3))
						{
							global_var.v_mode = 2;
						}
						variable initial_value = all_things[value_id] as variable;
						if (initial_value == null)
						{
							throw new LinkerException("NULL constant value for " + global_var.name + ", id " + value_id);
						}
						global_var.default_val = initial_value;
						global_init.Add(global_var);
						continue;
					}
					// Record 0x10 declares a static variable and is skipped for entry-point
					// copies. Its field name carries unique_prefix, and static_vars records it
					// under that full name.
					case 0x10:
					{
						if (processing_entry_point)
						{
							continue;
						}
						int thing_id = utils.bytes_to_int32(data, ref i);
						declared_type = utils.bytes_to_int32(data, ref i);
						variable static_var = (variable) all_things[thing_id];
						static_var.type = (Type) all_types[declared_type];
						if (static_var.equivalence_block == null)
						{
							static_var.builder = global_type.DefineField(unique_prefix + static_var.name, static_var.type, FieldAttributes.Static | FieldAttributes.Public);
							static_vars[unique_prefix + static_var.name] = static_var;
						}
						static_var.v_mode = 2;
						continue;
					}
					// Record 0x0a stores a new label under its id. Records 0x0b, 0x0c and 0x2b
					// later look it up by the same id, so this record must come first.
					case 0x0a:
					{
						int label_id = utils.bytes_to_int32(data, ref i);
						all_things[label_id] = il_gen.DefineLabel();
						continue;
					}
					// Record 0x0d emits a call to a method bound by an earlier 0x0e record. After
					// the id it skips a 32-bit value and one byte. A null entry emits no call.
					case 0x0d:
					{
						int index = utils.bytes_to_int32(data, ref i);
						System.Reflection.MethodInfo method = (System.Reflection.MethodInfo) all_things[index];
						utils.bytes_to_int32(data, ref i);
						i++;
						// After a 0x4b record, CancelCheckModeInfo is called first unless the
						// callee is known and is_checked. The flag is cleared either way.
						if (next_call_is_checked)
						{
							salf_function callee = called_functions[index] as salf_function;
							if ((callee == null) || !callee.is_checked)
							{
								il_gen.Emit(System.Reflection.Emit.OpCodes.Call, get_library_function("CancelCheckModeInfo"));
							}
						}
						next_call_is_checked = false;
						if (method != null)
						{
							il_gen.Emit(System.Reflection.Emit.OpCodes.Call, method);
						}
						continue;
					}
					// Record 0x0f calls a routine by name, building it with system_function when
					// seek_function finds nothing. It is fatal if no routine results.
					case 0x0f:
					{
						name = utils.bytes_to_string(data, ref i);
						fixLocalName(ref name, false);
						int return_type_id = utils.bytes_to_int32(data, ref i);
						Type returnType = (Type) all_types[return_type_id];
						Type[] argument_types = get_arguments(record_body + record_length, i, data, false);
						seek_function(name);
						if (this_function == null)
						{
							system_function(name, returnType, argument_types, false, false);
							if (this_function == null)
							{
								fatal_error("System routine " + name + " not found");
							}
						}
						if (this_function != null)
						{
							il_gen.Emit(System.Reflection.Emit.OpCodes.Call, this_function.function);
						}
						continue;
					}
					// Record 0x0b gives a 16-bit index into op_info for the branch opcode, then a
					// label id.
					case 0x0b:
					{
						int index = utils.bytes_to_int16(data, ref i);
						int label_id = utils.bytes_to_int32(data, ref i);
						il_gen.Emit(op_info[index].op, (Label) all_things[label_id]);
						continue;
					}
					case 0x2b:
					{
						// The labels run to the end of the record, in the order the switch table
						// uses them.
						Label[] labels = get_argument_labels(record_body + record_length, i, data);
						il_gen.Emit(System.Reflection.Emit.OpCodes.Switch, labels);
						continue;
					}
					case 0x0c:
					{
						int label_id = utils.bytes_to_int32(data, ref i);
						Label label = (Label) all_things[label_id];
						il_gen.MarkLabel(label);
						continue;
					}
					// Record 0x37 declares an entry point. After the name it skips one byte, then
					// reads the entry info, a counted list of integers, the return type and the
					// argument types. duplicate_entry_code builds a separate stream from it, which
					// is queued and handled on the next record 7 or at the end of this stream.
					case 0x37:
					{
						name = utils.bytes_to_string(data, ref i);
						i++;
						int entry_info = utils.bytes_to_int32(data, ref i);
						int value_count = utils.bytes_to_int32(data, ref i);
						int[] values = new int[value_count];
						for (int p = 0; p < value_count; p++)
						{
							values[p] = utils.bytes_to_int32(data, ref i);
						}
						int return_type_id = utils.bytes_to_int32(data, ref i);
						Type[] argument_types = get_arguments(record_body + record_length, i, data, false);
						if (argument_types == null)
						{
							throw new LinkerException("NULL argument types");
						}
						fixLocalName(ref name, true);
						seek_function(name);
						entry_copies.Add(duplicate_entry_code(dbk, record_body, name, (Type) all_types[return_type_id], argument_types, values, entry_info));
						continue;
					}
					case 0x39:
						// Record 0x39 is the target of the branch that record 2 emits for
						// entry-point copies, so any code before it is skipped at run time.
						il_gen.MarkLabel(entry_label);
						continue;

					// Record 2 starts a routine. Bit 4 of its first byte marks an entry-point
					// copy, and start_of_routine keeps the offset of this record's length byte.
					// The routine found by name becomes current_function, and IL from later
					// records goes to its generator.
					case 2:
					{
						processing_entry_point = (data[i] & 4) != 0;
						start_of_routine = record_start;
						i++;
						name = utils.bytes_to_string(data, ref i);
						fixLocalName(ref name, true);
						seek_function(name);
						current_function = this_function;
						if (current_function != null)
						{
							il_gen = current_function.function_builder.GetILGenerator();
							try
							{
								il_gen.UsingNamespace("Quabeto.Fortran");
								il_gen.UsingNamespace(PrivateClassName);
							}
							catch (NotImplementedException)
							{
								// Mono's ILGenerator has no UsingNamespace.
							}
						}
						// An entry-point copy starts with a jump to entry_label, which record 0x39
						// places later.
						if (processing_entry_point)
						{
							entry_label = il_gen.DefineLabel();
							il_gen.Emit(System.Reflection.Emit.OpCodes.Br, entry_label);
						}
						// Per-routine tables are reset. The default argument map is the identity
						// plus one, so three arguments give [1, 2, 3], until a 0x3b record
						// replaces it.
						all_equivalence_blocks = new ArrayList();
						called_functions = new Hashtable();
						int length = current_function.argument_types.Length;
						argument_map = new int[length];
						for (int p = 0; p < length; p++)
						{
							argument_map[p] = p + 1;
						}
						continue;
					}
					case 0x36:
						// These values stay in place until the next 0x38 record uses them.
						assembly_interface_name = utils.bytes_to_string(data, ref i);
						assembly_interface_arginfo = utils.bytes_to_string(data, ref i);
						assembly_interface_return_size = utils.bytes_to_int32(data, ref i);
						assembly_interface_return_rank = utils.bytes_to_int32(data, ref i);
						continue;

					// Record 0x38 applies every collected function attribute to the routine's
					// method. If a 0x36 record came first, the attributes go instead to the stub
					// that stub_builder builds. Clearing the interface name means a later 0x38
					// builds no stub unless another 0x36 comes first.
					case 0x38:
					{
						MethodBuilder mb = (MethodBuilder) current_function.function;
						if (assembly_interface_name != null)
						{
							mb = stub_builder.build(current_function, assembly_interface_name, all_arguments, assembly_interface_arginfo);
						}
						foreach (CustomAttributeBuilder builder in function_attributes)
						{
							mb.SetCustomAttribute(builder);
						}
						assembly_interface_name = null;
						continue;
					}
					case 0x4a:
					{
						// Record 0x4a gives a 16-bit op_info index, then a type index for the
						// opcode's operand.
						int index = utils.bytes_to_int16(data, ref i);
						int type_index = utils.bytes_to_int32(data, ref i);
						il_gen.Emit(op_info[index].op, (Type) all_types[type_index]);
						continue;
					}
					case 6:
					{
						// Record 6 gives a 16-bit op_info index for an opcode with no operand.
						int index = utils.bytes_to_int16(data, ref i);
						il_gen.Emit(op_info[index].op);
						continue;
					}
					case 3:
					{
						int index = utils.bytes_to_int16(data, ref i);
						// The operand byte is sign-extended. For example, 0xFF gives -1. A short-form
						// opcode takes it as its one-byte operand.
						int operand = (sbyte) data[i];
						if ((op_info[index].op.OperandType == OperandType.ShortInlineI) || (op_info[index].op.OperandType == OperandType.ShortInlineVar))
						{
							il_gen.Emit(op_info[index].op, (sbyte) operand);
						}
						else
						{
							// Any other opcode gets the value through the int overload, so -1
							// becomes a four-byte operand.
							il_gen.Emit(op_info[index].op, operand);
						}
						continue;
					}
					case 4:
					{
						// Records 4, 0x22, 9 and 0x2d all give a 16-bit op_info index, then an
						// int, long, double or float operand.
						int index = utils.bytes_to_int16(data, ref i);
						int value = utils.bytes_to_int32(data, ref i);
						il_gen.Emit(op_info[index].op, value);
						continue;
					}
					case 0x22:
					{
						int index = utils.bytes_to_int16(data, ref i);
						long value = utils.bytes_to_int64(data, ref i);
						il_gen.Emit(op_info[index].op, value);
						continue;
					}
					case 9:
					{
						int index = utils.bytes_to_int16(data, ref i);
						double value = utils.bytes_to_double(data, ref i);
						il_gen.Emit(op_info[index].op, value);
						continue;
					}
					case 0x2d:
					{
						int index = utils.bytes_to_int16(data, ref i);
						float value = utils.bytes_to_float(data, ref i);
						il_gen.Emit(op_info[index].op, value);
						continue;
					}
					case 0x46:
					{
						// Record 0x46 reaches a static member by dotted name. The last dot splits
						// the type from the member, so "A.B.C" gives type "A.B" and member "C".
						int op_index = utils.bytes_to_int16(data, ref i);
						name = utils.bytes_to_string(data, ref i);
						int length = name.LastIndexOf(".");
						string fullname = name.Substring(0, length);
						string member_name = name.Substring(length + 1);
						FieldInfo field = get_type(fullname).GetField(member_name);
						// Without a field, the member is treated as a property. A load calls the
						// getter, op index 0x80 calls the setter, and taking the address is fatal.
						// Call is used for static accessors and Callvirt otherwise.
						if (field == null)
						{
							if (op_index == ms_op_ldsfld)
							{
								System.Reflection.MethodInfo getter = get_type(fullname).GetMethod("get_" + member_name);
								if (getter.IsStatic)
								{
									il_gen.Emit(System.Reflection.Emit.OpCodes.Call, getter);
								}
								else
								{
									il_gen.Emit(System.Reflection.Emit.OpCodes.Callvirt, getter);
								}
								continue;
							}
							if (op_index == 0x80)
							{
								System.Reflection.MethodInfo setter = get_type(fullname).GetMethod("set_" + member_name);
								il_gen.Emit(setter.IsStatic ? System.Reflection.Emit.OpCodes.Call : System.Reflection.Emit.OpCodes.Callvirt, setter);
							}
							else
							{
								fatal_error("Illegal attempt to load address of property");
							}
							continue;
						}
						il_gen.Emit(op_info[op_index].op, field);
						continue;
					}
					// Record 5 accesses a variable by id. An op index of -1 loads the container of
					// the variable's equivalence block: its address for mode 2, the field value
					// for mode 3 and the local's address for mode 1.
					case 5:
					{
						int op_index = utils.bytes_to_int16(data, ref i);
						int index = utils.bytes_to_int32(data, ref i);
						if (all_things[index] == null)
						{
							fatal_error("Bad DBK - msil_handle " + index + " is not defined");
						}
						variable target = (variable) all_things[index];
						if (op_index == -1)
						{
							if (target.equivalence_block == null)
							{
								fatal_error("Missing EQUIVALENCE block for " + target.name);
							}
							if (target.v_mode == 2)
							{
								il_gen.Emit(System.Reflection.Emit.OpCodes.Ldsflda, (FieldInfo) target.equivalence_block.container);
							}
							else if (target.v_mode == 3)
							{
								il_gen.Emit(System.Reflection.Emit.OpCodes.Ldsfld, (FieldInfo) target.equivalence_block.container);
							}
							else if (target.v_mode == 1)
							{
								il_gen.Emit(System.Reflection.Emit.OpCodes.Ldloca, (LocalBuilder) target.equivalence_block.container);
							}
							continue;
						}
						if (target.equivalence_block != null)
						{
							// An equivalenced variable is reached through its item's field. The
							// walk stops only on a name match, so the name must be in the block's
							// list.
							equivalence_item item = target.equivalence_block.first_item;
							while (item.name != target.name)
							{
								item = item.next;
							}
							il_gen.Emit(op_info[op_index].op, (FieldInfo) item.field);
							continue;
						}
						if (target.v_mode == 1)
						{
							il_gen.Emit(op_info[op_index].op, (LocalBuilder) target.builder);
							continue;
						}
						if (target.v_mode == 2)
						{
							il_gen.Emit(op_info[op_index].op, (FieldInfo) target.builder);
							continue;
						}
						if (target.v_mode == 3)
						{
							// A mode 3 field is loaded as a value in place of its address, so
							// Ldsflda becomes Ldsfld. A variable still in mode 0 emits nothing.
							if (op_index == ms_op_ldsflda)
							{
								op_index = ms_op_ldsfld;
							}
							il_gen.Emit(op_info[op_index].op, (FieldInfo) target.builder);
						}
						continue;
					}
					case 0x1a:
					{
						// Record 0x1a loads a COMMON block: its address for mode 2 and its value
						// for mode 3. Other modes emit nothing.
						int index = utils.bytes_to_int32(data, ref i);
						common_block block = (common_block) all_things[index];
						if (block.v_mode == 2)
						{
							System.Console.WriteLine("Ldsflda for " + block.name);
							il_gen.Emit(System.Reflection.Emit.OpCodes.Ldsflda, block.builder);
						}
						else if (block.v_mode == 3)
						{
							il_gen.Emit(System.Reflection.Emit.OpCodes.Ldsfld, block.builder);
						}
						continue;
					}
					case 0x43:
					{
						// The pushed labels let try blocks nest. Record 0x44 peeks at the top
						// label, and record 0x45 pops it.
						Label try_label = il_gen.BeginExceptionBlock();
						all_try_blocks.Push(try_label);
						continue;
					}
					case 0x44:
					{
						int type_index = utils.bytes_to_int32(data, ref i);
						Label try_label = (Label) all_try_blocks.Pop();
						all_try_blocks.Push(try_label);
						// A type index of zero or more opens a catch for that type, and a negative
						// one opens a finally.
						if (type_index >= 0)
						{
							Type exceptionType = (Type) all_types[type_index];
							il_gen.BeginCatchBlock(exceptionType);
						}
						else
						{
							il_gen.BeginFinallyBlock();
						}
						continue;
					}
					case 0x45:
					{
						all_try_blocks.Pop();
						il_gen.EndExceptionBlock();
						continue;
					}
					case 8:
					{
						// Record 8 has no operands; it emits a Console.WriteLine of a fixed
						// string.
						il_gen.Emit(System.Reflection.Emit.OpCodes.Ldstr, "Just testing");
						il_gen.Emit(System.Reflection.Emit.OpCodes.Call, typeof(System.Console).GetMethod("WriteLine", new Type[] { typeof(string) }));
						continue;
					}
					case 0x49:
					{
						// Record 0x49 accesses an instance member: kind 0 loads, 1 stores and 2
						// takes the address. Without a field, a load or store falls back to the
						// get_ or set_ accessor through Callvirt. Other kinds emit nothing.
						int access_kind = data[i];
						i++;
						int type_index = utils.bytes_to_int32(data, ref i);
						Type owner_type = (Type) all_types[type_index];
						name = utils.bytes_to_string(data, ref i);
						FieldInfo field = owner_type.GetField(name);
						switch (access_kind)
						{
							case 0:
								if (field != null)
								{
									il_gen.Emit(System.Reflection.Emit.OpCodes.Ldfld, field);
								}
								else
								{
									il_gen.Emit(System.Reflection.Emit.OpCodes.Callvirt, owner_type.GetMethod("get_" + name));
								}
								break;

							case 1:
								if (field != null)
								{
									il_gen.Emit(System.Reflection.Emit.OpCodes.Stfld, field);
								}
								else
								{
									il_gen.Emit(System.Reflection.Emit.OpCodes.Callvirt, owner_type.GetMethod("set_" + name));
								}
								break;

							case 2:
								if (field == null)
								{
									fatal_error("Illegal attempt to load address of property");
								}
								il_gen.Emit(System.Reflection.Emit.OpCodes.Ldflda, field);
								break;
						}
						continue;
					}
					case 0x24:
					{
						// Records 0x24 and 0x15 both bind the derived id to the pointer type of
						// the base, so System.Int32 becomes "System.Int32*". Record 0x16 binds it
						// to the by-reference type, "System.Int32&".
						int base_id = utils.bytes_to_int32(data, ref i);
						int derived_id = utils.bytes_to_int32(data, ref i);
						all_types[derived_id] = get_type(((Type) all_types[base_id]).FullName + "*");
						continue;
					}
					case 0x15:
					{
						int base_id = utils.bytes_to_int32(data, ref i);
						int derived_id = utils.bytes_to_int32(data, ref i);
						all_types[derived_id] = get_type(((Type) all_types[base_id]).FullName + "*");
						continue;
					}
					case 0x16:
					{
						int base_id = utils.bytes_to_int32(data, ref i);
						int derived_id = utils.bytes_to_int32(data, ref i);
						all_types[derived_id] = get_type(((Type) all_types[base_id]).FullName + "&");
						continue;
					}
					case 0x3d:
					{
						// Record 0x3d binds a type index to the class that find_class returns for
						// the name.
						int type_index = utils.bytes_to_int32(data, ref i);
						name = utils.bytes_to_string(data, ref i);
						Type found_class = find_class(name);
						all_types[type_index] = found_class;
						continue;
					}
					// Record 0x17 calls a System.Math method by name. A nonzero flag byte asks for
					// the two-double overload, so "Pow" resolves to Math.Pow(double, double). A
					// missing method is reported through error.
					case 0x17:
					{
						name = utils.bytes_to_string(data, ref i);
						int two_args = data[i];
						i++;
						System.Reflection.MethodInfo math_method;
						Type math_type = typeof(System.Math);
						if (two_args != 0)
						{
							math_method = math_type.GetMethod(name, two_double_arguments);
						}
						else
						{
							math_method = math_type.GetMethod(name, one_double_argument);
						}
						if (math_method == null)
						{
							error("Math function " + name + " does not exist");
						}
						il_gen.Emit(System.Reflection.Emit.OpCodes.Call, math_method);
						continue;
					}
					// Record 0x1d calls a method on a type found by Type.GetType, so for a type
					// outside the core library and this assembly the name needs its assembly
					// qualification. The argument types come from the rest of the record.
					case 0x1d:
					{
						System.Reflection.MethodInfo method = null;
						name = utils.bytes_to_string(data, ref i);
						string typeName = utils.bytes_to_string(data, ref i);
						Type[] types = get_arguments(record_body + record_length, i, data, false);
						Type classType = Type.GetType(typeName);
						if (classType == null)
						{
							fatal_error("Could not open class " + typeName);
						}
						method = classType.GetMethod(name, types);
						if (method == null)
						{
							fatal_error("System function " + typeName + "::" + name + " does not exist");
						}
						il_gen.Emit(System.Reflection.Emit.OpCodes.Call, method);
						continue;
					}
					// Record 0x26 loads a string literal. The sbyte* string constructor decodes
					// the bytes with the system's default ANSI code page, and a zero length gives
					// the empty string.
					case 0x26:
					{
						int length = utils.bytes_to_int32(data, ref i);
						byte[] string_bytes = new byte[length];
						if (length > 0)
						{
							Array.Copy(data, i, string_bytes, 0, length);
						}
						if (length == 0)
						{
							name = "";
						}
						else
						{
							fixed (byte* bytes_ptr = string_bytes)
							{
								name = new string((sbyte*) bytes_ptr, 0, length);
							}
						}
						il_gen.Emit(System.Reflection.Emit.OpCodes.Ldstr, name);
						continue;
					}
					case 0x27:
						il_gen.BeginScope();
						continue;

					case 0x28:
						il_gen.EndScope();
						continue;

					case 7:
					{
						// Record 7 runs every queued entry copy now, with this stream's version as
						// their default, and then sets the default back to zero. The queue is then
						// replaced so that none of them runs again at the end of the stream.
						foreach (dbk_source pending in entry_copies)
						{
							default_dbk_version = dbk_version;
							pass2_dbk(pending);
							default_dbk_version = 0;
						}
						entry_copies = new ArrayList();
						continue;
					}
					// Record 0x32 adds routine debug info. Id -1 ends the routine's data: a zero
					// byte is appended and, when more than four bytes result, a DebugInfoAttribute
					// holding them goes on the current function. A fresh stream then starts.
					case 0x32:
					{
						int item_id = utils.bytes_to_int32(data, ref i);
						if (item_id == -1)
						{
							stream.WriteByte(0);
							byte[] debug_data = stream.ToArray();
							if (debug_data.Length > 4)
							{
								Type attrType = typeof(Quabeto.Fortran.DebugInfoAttribute);
								Type[] constructor_types = new Type[] { typeof(byte[]) };
								object[] constructor_args = new object[] { debug_data };
								System.Reflection.ConstructorInfo con = attrType.GetConstructor(constructor_types);
								CustomAttributeBuilder attr = new CustomAttributeBuilder(con, constructor_args);
								current_function.function_builder.SetCustomAttribute(attr);
							}
							stream = new MemoryStream();
						}
						else
						{
							debuginfo_to_stream(item_id, ref stream, ref i, data);
						}
						continue;
					}
					// Record 0x33 gives one variable its own debug stream. Id -1 does nothing. The
					// variable's builder must be a FieldBuilder to take the attribute.
					case 0x33:
					{
						MemoryStream debug_stream = new MemoryStream();
						int thing_id = utils.bytes_to_int32(data, ref i);
						if (thing_id != -1)
						{
							name = debuginfo_to_stream(thing_id, ref debug_stream, ref i, data);
							variable described = (variable) all_things[thing_id];
							if (described != null)
							{
								attach_dbg_attribute((FieldBuilder) described.builder, debug_stream);
							}
						}
						continue;
					}
					// Record 0x34 describes a COMMON block's layout for debugging; kind 3 is
					// skipped after the variable count. Layouts of one block are matched by crc
					// and variable count, so repeated layouts share one representation.
					case 0x34:
					{
						int kind = utils.bytes_to_int32(data, ref i);
						name = utils.bytes_to_string(data, ref i);
						int var_count = utils.bytes_to_int32(data, ref i);
						if (kind != 3)
						{
							int crc = utils.bytes_to_int32(data, ref i);
							common_block block = (common_block) all_common_blocks["/" + name + "/"];
							if (block == null)
							{
								error("Unexpected debug common name - " + name);
								continue;
							}
							common_block_representation crepn = null;
							if (block.debug_representations == null)
							{
								block.debug_representations = new ArrayList();
							}
							else
							{
								foreach (common_block_representation representation in block.debug_representations)
								{
									if ((representation.crc == crc) && (representation.num_vars == var_count))
									{
										crepn = representation;
										break;
									}
								}
							}
							if (crepn == null)
							{
								// The data length is read only for a new layout. When one matches,
								// its bytes are left unread and the loop step skips them.
								int data_length = utils.bytes_to_int32(data, ref i);
								crepn = new common_block_representation();
								crepn.crc = crc;
								crepn.num_vars = var_count;
								crepn.index = block.debug_representations.Count;
								byte[] debug_data = new byte[data_length];
								Array.Copy(data, i, debug_data, 0, data_length);
								block.debug_representations.Add(crepn);
								// The first layout, index 0, goes on the block's own field. Later
								// ones get a new int field named like "/DATA/1".
								if (crepn.index > 0)
								{
									variable debug_var = new variable();
									debug_var.type = typeof(int);
									debug_var.name = "/" + name + "/" + crepn.index;
									debug_var.v_mode = 2;
									debug_var.builder = global_type.DefineField(debug_var.name, debug_var.type, FieldAttributes.Static | FieldAttributes.Public);
									attach_dbg_attribute((FieldBuilder) debug_var.builder, debug_data);
									global_type.DefineInitializedData(debug_var.name + "debug", debug_data, FieldAttributes.Assembly | FieldAttributes.Static);
								}
								else
								{
									attach_dbg_attribute((FieldBuilder) block.builder, debug_data);
									global_type.DefineInitializedData(block.name + "debug", debug_data, FieldAttributes.Assembly | FieldAttributes.Static);
								}
							}
							// Every non-kind-3 record also adds a reference entry to the routine's
							// debug stream: the name, then 0x18, the layout index, the variable
							// count and 0.
							string_to_stream(name, stream);
							int_to_stream(0x18, stream);
							int_to_stream(crepn.index, stream);
							int_to_stream(crepn.num_vars, stream);
							int_to_stream(0, stream);
						}
						continue;
					}
				}
				// Reached only for a record type with no case. The error is reported and the loop
				// continues with the next record.
				error("Invalid DBK record type - " + record_type);
			}
			// Copies still queued when the stream ends run here, after every record of this
			// stream, with the same version handling as record 7.
			foreach (dbk_source source in entry_copies)
			{
				default_dbk_version = dbk_version;
				pass2_dbk(source);
				default_dbk_version = 0;
			}
		}
	}
}
