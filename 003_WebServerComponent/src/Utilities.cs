namespace NORRIZO.WebServer
{
	using System;
	using System.Security.Permissions;
	using System.Reflection;
	using System.IO;

	/// <summary>
	///		Summary description for Utilities.
	/// </summary>
	public abstract class Utilities {

		[SecurityPermission(SecurityAction.Demand, Unrestricted=true)] 
		public static Assembly LoadAndUnlockAssembly(string assemblyPath) 
		{
			// The file is read into memory and the assembly is loaded from the byte array. The
			// file is closed before Load and is not held open by the loaded assembly.
			FileStream fs = new FileStream(assemblyPath, FileMode.Open);
			byte [] buffer = new byte[fs.Length];
			fs.Read(buffer, 0, buffer.Length);
			fs.Close();
			return Assembly.Load(buffer);
		}

		public static string[] enumGetNames(Type enumType)
		{
			return Enum.GetNames(enumType);
		}

		/// <summary>
		/// Determines if the specified type implements the interface
		/// </summary>
		/// <param name="type">Type to inspect</param>
		/// <param name="interfaceName">Name of the interface</param>
		/// <returns><code>true</code> if implemented otherwise <code>false</code></returns>
		public static bool ImplementsInterface(Type type, string interfaceName)
		{
			return (type.GetInterface(interfaceName) != null);
		}

		/// <summary>
		/// Determines if the type is a build in CLR type
		/// </summary>
		/// <param name="type">The type to determine if is a build in type</param>
		/// <returns>true if buildin otherwise false</returns>
		public static bool IsBuildInType(Type type)
		{
			// IsPrimitive covers the numeric types, bool and char. DateTime and decimal are not
			// CLR primitives, so they are checked explicitly.
			return (type.IsPrimitive || type.Equals(typeof(DateTime)) || type.Equals(typeof(decimal)));
		}
	}
}
