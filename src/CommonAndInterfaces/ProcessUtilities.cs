using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Lornevia.CommonAndInterfaces.Utility
{
	/// <summary>
	/// Class ProcessUtilities: COM checks on loaded assemblies.
	/// </summary>
	public static class ProcessUtilities
	{
		/// <summary>
		/// Tells whether the assembly holds a public, non-abstract class, not imported from COM, that
		/// ComVisible(true) on the class or on the assembly makes visible to COM.
		/// </summary>
		/// <param name="assembly">The assembly.</param>
		/// <returns><c>true</c> if the assembly needs COM registration; otherwise, <c>false</c>.</returns>
		/// <exception cref="ReflectionTypeLoadException">The assembly's types could not be loaded.</exception>
		public static bool NeedsComRegistration(Assembly assembly)
		{
			bool assemblyComVisible = IsComVisible(assembly, false);
			return assembly.GetTypes().Any(type => type.IsClass && type.IsPublic && !type.IsAbstract && !type.IsImport && IsComVisible(type, assemblyComVisible));
		}

		/// <summary>
		/// Tells whether the assembly was imported from a COM type library.
		/// </summary>
		/// <param name="assembly">The assembly.</param>
		/// <returns><c>true</c> if the assembly is a COM interop assembly; otherwise, <c>false</c>.</returns>
		public static bool IsComInterop(Assembly assembly)
		{
			return assembly.IsDefined(typeof(ImportedFromTypeLibAttribute), false) || assembly.IsDefined(typeof(PrimaryInteropAssemblyAttribute), false);
		}

		/// <summary>
		/// Reads the ComVisible attribute; Mono does not implement Marshal.IsTypeVisibleFromCom.
		/// </summary>
		/// <param name="provider">The assembly or type.</param>
		/// <param name="unmarked">The value when it has no ComVisible attribute.</param>
		/// <returns>The attribute's value, or <paramref name="unmarked"/>.</returns>
		private static bool IsComVisible(ICustomAttributeProvider provider, bool unmarked)
		{
			ComVisibleAttribute comVisible = (ComVisibleAttribute)provider.GetCustomAttributes(typeof(ComVisibleAttribute), false).FirstOrDefault();
			return comVisible == null ? unmarked : comVisible.Value;
		}
	}
}
