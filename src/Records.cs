using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;

namespace Quabeto
{
	/// <summary>A whole DBK file, or an entry-point copy made by duplicate_entry_code.</summary>
	public class dbk_source
	{
		public byte[] data;
		public int size;
	}

	/// <summary>Stops the link: the message is printed after "*** ".</summary>
	public class LinkerException : Exception
	{
		public LinkerException(string message) : base(message)
		{
		}
	}

	/// <summary>One IL opcode of the op table, found by its op index.</summary>
	public struct msil_op
	{
		public OpCode op;
	}

	/// <summary>A routine: declared by pass 1, or found in the run-time library or a native library.</summary>
	public class salf_function
	{
		public string name;
		public MethodInfo function;
		public MethodBuilder function_builder;
		public Type[] argument_types;
		public bool main_program;
		public bool is_CPP;
		public bool is_checked;
	}

	/// <summary>
	/// A variable, constant or block. v_mode tells how it is reached: 1 a local, 2 a static field
	/// used in place, 3 a static field that holds its address.
	/// </summary>
	public class variable
	{
		public string name;
		public Type type;
		public object builder;
		public int v_mode;
		public long size;
		public variable default_val;
		public equivalence_block equivalence_block;
	}

	/// <summary>A group of EQUIVALENCE items that share storage in one container.</summary>
	public class equivalence_block
	{
		public equivalence_item first_item;
		public bool is_static;
		public object container;
	}

	/// <summary>One variable of an EQUIVALENCE block, at its offset in the container.</summary>
	public class equivalence_item
	{
		public equivalence_item next;
		public string name;
		public Type type;
		public long offset;
		public long size;
		public object field;
	}

	/// <summary>A COMMON block, under its key /NAME/ and with the largest size of any file.</summary>
	public class common_block
	{
		public string name;
		public long size;
		public FieldBuilder builder;
		public int v_mode;
		public byte[] data;
		public int data_size;
		public ArrayList debug_representations;
	}

	/// <summary>One debug layout of a COMMON block (record 0x34).</summary>
	public class common_block_representation
	{
		public int crc;
		public int num_vars;
		public int index;
	}

	/// <summary>Record 0x50: the address of v2 + offset2 is stored at the address of v1 + offset1.</summary>
	public class address_fixup
	{
		public variable v1;
		public long offset1;
		public variable v2;
		public long offset2;
	}

	/// <summary>Record 0x21: how a routine argument is described.</summary>
	public class argument_description
	{
		public string name;
		public byte rank;
		public int character_length;
		public bool uses_extents;
	}
}
