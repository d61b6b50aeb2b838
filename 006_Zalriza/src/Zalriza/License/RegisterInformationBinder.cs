/*
 * Limits which types BinaryFormatter may create while reading registration data. Type names
 * containing "UserInfo" resolve in UserInfo's assembly, and all others in RegisterInformationV2's
 * assembly. Names not found there fall back to a fixed list of framework types. Anything still
 * unresolved throws a SerializationException. Lookup exceptions are shown in a message box and
 * then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace Zalriza.License
{
	internal class RegisterInformationBinder : SerializationBinder
	{
		/// <summary>
		/// The generic dictionary types a serialized product map needs, including its default
		/// string comparer.
		/// </summary>
		private static readonly Type[] FrameworkTypes =
		{
			typeof(Dictionary<string, string>),
			typeof(KeyValuePair<string, string>),
			typeof(KeyValuePair<string, string>[]),
			EqualityComparer<string>.Default.GetType()
		};

		public override Type BindToType(string assemblyName, string typeName)
		{
			Type result;
			try
			{
				if (typeName.Contains("UserInfo"))
				{
					result = typeof(UserInfo).Assembly.GetType(typeName);
				}
				else
				{
					result = typeof(RegisterInformationV2).Assembly.GetType(typeName);
				}
				if (result == null)
				{
					result = ResolveFrameworkType(assemblyName, typeName);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
				throw;
			}
			if (result == null)
			{
				throw new SerializationException(string.Format("不支持的注册信息类型[{0}]", typeName));
			}
			return result;
		}

		private static Type ResolveFrameworkType(string assemblyName, string typeName)
		{
			// Adds the assembly name when one is given, so the type resolves from the named
			// assembly.
			Type type = Type.GetType(string.IsNullOrEmpty(assemblyName) ? typeName : typeName + ", " + assemblyName, false);
			// Returns the type only if it exactly matches an entry in FrameworkTypes.
			return type != null && Array.IndexOf(FrameworkTypes, type) >= 0 ? type : null;
		}
	}
}
