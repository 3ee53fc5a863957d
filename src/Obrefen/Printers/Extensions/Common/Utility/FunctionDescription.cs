/*
 * Describes one function call as a name plus named arguments and named return values, and moves
 * that description through a flat ValueSet. ToValueSet writes counts followed by zero-based
 * indexed Name, Value and Type entries, and CreateFromValueSet reads the same keys back to rebuild
 * the dictionaries. Parameter holds each entry and records the runtime type name of its value when
 * it is constructed. Values are read back by name through the two getters, which return null for
 * unknown names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation.Collections;

namespace Obrefen.Printers.Extensions.Common.Utility
{
	public class FunctionDescription
	{
		public FunctionDescription()
		{
		}
		public FunctionDescription(string functionName)
		{
			FunctionName = functionName;
		}
		public string FunctionName { get; set; }

		protected Dictionary<string, Parameter> Returns { get; set; } = new Dictionary<string, Parameter>();

		protected Dictionary<string, Parameter> Args { get; set; } = new Dictionary<string, Parameter>();

		//Utilitiy Function 
		public dynamic GetArgumentValueByName(string name)
		{
			if (Args.ContainsKey(name))
			{
				return Args[name].Value;
			}
			return null;
		}

		public object GetReturnVariableValueByName(string name)
		{
			if (Returns.ContainsKey(name))
			{
				return Returns[name].Value;
			}
			return null;
		}

		public void AddReturnValueByNameIfNotNull(string name, dynamic value)
		{
			// Null values are skipped because Parameter reads value.GetType(), and a null has no
			// runtime type to read. Adding a name that is already present makes Dictionary.Add
			// throw.
			if (value != null)
			{
				Parameter retobj = new Parameter(name, value);
				Returns.Add(name, retobj);
			}
		}

		public void AddArgByNameIfNotNull(string name, dynamic value)
		{
			if (value != null)
			{
				Parameter retobj = new Parameter(name, value);
				Args.Add(name, retobj);
			}
		}

		public ValueSet ToValueSet()
		{
			ValueSet valueSet = new ValueSet();
			valueSet.Add("FunctionName", FunctionName);

			// Example: a single return "Count"=3 becomes NumReturns=1, Return0_Name="Count",
			// Return0_Value=3, Return0_Type="System.Int32". Indices follow the dictionary's
			// enumeration order and are contiguous, so the reader can loop from 0 to the count
			// minus one.
			valueSet.Add("NumReturns", Returns.Count); //add the number of returns.					
			int i = 0;
			foreach (var retv in Returns)
			{
				string namestr = string.Format("Return{0}_Name", i);
				valueSet.Add(namestr, retv.Value.Name); //name
				namestr = string.Format("Return{0}_Value", i);
				valueSet.Add(namestr, retv.Value.Value); //value 
				namestr = string.Format("Return{0}_Type", i);
				valueSet.Add(namestr, retv.Value.TypeName); //type 
				i++;
			}

			valueSet.Add("NumArgs", Args.Count); //add the number of args.
			// The index restarts at zero because the Arg prefix keeps these keys apart from the
			// Return keys.
			i = 0;
			foreach (var retv in Args)
			{
				string namestr = string.Format("Arg{0}_Name", i);
				valueSet.Add(namestr, retv.Value.Name); //name
				namestr = string.Format("Arg{0}_Value", i);
				valueSet.Add(namestr, retv.Value.Value); //value 
				namestr = string.Format("Arg{0}_Type", i);
				valueSet.Add(namestr, retv.Value.TypeName); //type 
				i++;
			}
			return valueSet;
		}

		public static FunctionDescription CreateFromValueSet(ValueSet values)
		{
			if (values == null)
			{
				throw new ApplicationException("CreateFromValueSet() was called with a null. If this was called by the UWP, this means the PrintHelper method failed and returned a null ValueSet.");
			}

			FunctionDescription fd = new FunctionDescription();
			fd.FunctionName = values["FunctionName"].ToString();
			// The count is parsed from its string form, so any boxed integer value works here. A
			// missing key makes the ValueSet indexer throw.
			var nret = int.Parse(values["NumReturns"].ToString());
			{
				int i = 0;
				while (i < nret)
				{
					string namestr = string.Format("Return{0}_Name", i);
					string retname = values[namestr].ToString();
					namestr = string.Format("Return{0}_Value", i);
					object retval = values[namestr];
					namestr = string.Format("Return{0}_Type", i);
					string typestring = values[namestr].ToString();
					Parameter fdret = new Parameter(retname, retval);
					// If the set holds the same name at two indices, this Add throws.
					fd.Returns.Add(retname, fdret);
					i++;
				}
			}

			var narg = int.Parse(values["NumArgs"].ToString());
			{
				int i = 0;
				while (i < narg)
				{
					string namestr = string.Format("Arg{0}_Name", i);
					string argname = values[namestr].ToString();
					namestr = string.Format("Arg{0}_Value", i);
					object argval = values[namestr];
					namestr = string.Format("Arg{0}_Type", i);
					string typestring = values[namestr].ToString();
					Parameter fdarg = new Parameter(argname, argval);
					fd.Args.Add(argname, fdarg);
					i++;
				}
			}
			return fd;
		}
	}

	public class Parameter
	{
		public Parameter()
		{
		}
		public Parameter(string name, dynamic value)
		{
			this.Name = name;
			// The type name comes from Type.ToString, which gives the full name, for example
			// "System.String".
			this.TypeName = (string)value.GetType().ToString();
			this.Value = value;
		}

		/// <summary>
		/// This is the dictionary key in FunctionDescription, which is why it must be unique within
		/// one Returns or Args collection.
		/// </summary>
		public string Name { get; protected set; }//name of the return value, used as a identifier..so it must be unique..at the top coding level..within this returns List
		public string TypeName { get; protected set; }//The type of the Return Value.. does not need to be unique. 
		public dynamic Value { get; protected set; }
	}

}
