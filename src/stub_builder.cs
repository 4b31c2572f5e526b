using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace Quabeto
{
	/// <summary>Builds the routine's assembly interface (record 0x36): a method that other .NET languages can call.</summary>
	public static class stub_builder
	{
		/// <summary>
		/// A public static method name beside the routine. arginfo has a letter per argument: I
		/// INTENT(IN), O OUT, B IN OUT. Each routine argument is passed by address: an array
		/// (rank > 0) by its element 0, a string (character_length > 0) by its blank-padded ASCII
		/// bytes, an I scalar by value through a local, and an O or B scalar by reference.
		/// </summary>
		public static MethodBuilder build(salf_function function, string name, Hashtable all_arguments, string arginfo)
		{
			Type[] routine_types = function.argument_types;
			Type[] stub_types = new Type[routine_types.Length];
			for (int k = 0; k < routine_types.Length; k++)
			{
				Type element = routine_types[k].GetElementType();
				argument_description description = (argument_description) all_arguments[k];
				if ((description != null) && (description.rank > 0))
				{
					stub_types[k] = element.MakeArrayType();
				}
				else if ((description != null) && (description.character_length > 0))
				{
					stub_types[k] = typeof(string);
				}
				else
				{
					stub_types[k] = (arginfo[k] == 'I') ? element : element.MakeByRefType();
				}
			}
			MethodBuilder stub = ((TypeBuilder) function.function_builder.DeclaringType).DefineMethod(name, MethodAttributes.Public | MethodAttributes.Static, function.function.ReturnType, stub_types);
			ILGenerator il = stub.GetILGenerator();
			for (int k = 0; k < routine_types.Length; k++)
			{
				Type element = routine_types[k].GetElementType();
				argument_description description = (argument_description) all_arguments[k];
				if (description != null)
				{
					stub.DefineParameter(k + 1, ParameterAttributes.None, description.name);
				}
				// A string's bytes are pinned as a byte array, anything else as its element type.
				Type pinned_type = element;
				if (stub_types[k] == typeof(string))
				{
					pinned_type = typeof(byte);
					il.Emit(OpCodes.Call, typeof(Encoding).GetProperty("ASCII").GetGetMethod());
				}
				il.Emit(OpCodes.Ldarg, (short) k);
				if (stub_types[k] == typeof(string))
				{
					il.Emit(OpCodes.Ldc_I4, description.character_length);
					il.Emit(OpCodes.Call, typeof(string).GetMethod("PadRight", new Type[] { typeof(int) }));
					il.Emit(OpCodes.Callvirt, typeof(Encoding).GetMethod("GetBytes", new Type[] { typeof(string) }));
				}
				if (stub_types[k].IsArray || (stub_types[k] == typeof(string)))
				{
					il.Emit(OpCodes.Ldc_I4_0);
					il.Emit(OpCodes.Ldelema, pinned_type);
				}
				if (stub_types[k] == element)
				{
					LocalBuilder value = il.DeclareLocal(element);
					il.Emit(OpCodes.Stloc, value);
					il.Emit(OpCodes.Ldloca, value);
				}
				else
				{
					LocalBuilder pinned = il.DeclareLocal(pinned_type.MakeByRefType(), true);
					il.Emit(OpCodes.Stloc, pinned);
					il.Emit(OpCodes.Ldloc, pinned);
				}
				if (routine_types[k].IsPointer)
				{
					il.Emit(OpCodes.Conv_U);
				}
			}
			il.Emit(OpCodes.Call, function.function);
			il.Emit(OpCodes.Ret);
			return stub;
		}
	}
}
