using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lornevia.Common.Framework.ModuleInfo
{
	/// <summary>
	/// P/Invoke declarations for version.dll. The usual order is GetFileVersionInfoSize, then
	/// GetFileVersionInfo with a buffer of that size, then VerQueryValue on the filled buffer. Both
	/// overloads return a pointer into that buffer, which stays pinned while it is read: the IntPtr
	/// one to a text value, the short* one, which needs unsafe code, to a raw block such as a
	/// translation table.
	/// </summary>
	public class Win32Imports
	{
		/// <summary>
		/// Gets the file version info from file.
		/// </summary>
		/// <param name="sFileName">Name of the s file.</param>
		/// <param name="handle">The handle.</param>
		/// <param name="size">The size.</param>
		/// <param name="infoBuffer">The info buffer.</param>
		/// <returns>System.Boolean.</returns>
		[DllImport("version.dll")]
		public static extern bool GetFileVersionInfo(string sFileName, int handle, int size, byte[] infoBuffer);

		/// <summary>
		/// Gets the size of the file version info.
		/// </summary>
		/// <param name="sFileName">Name of the s file.</param>
		/// <param name="handle">The handle.</param>
		/// <returns>System.Int32.</returns>
		[DllImport("version.dll")]
		public static extern int GetFileVersionInfoSize(string sFileName, out int handle);

		/// <summary>
		/// Verifies the query value.
		/// </summary>
		/// <param name="pBlock">The p block.</param>
		/// <param name="pSubBlock">The p sub block.</param>
		/// <param name="pValue">The p value.</param>
		/// <param name="len">The len.</param>
		/// <returns>System.Boolean.</returns>
		[DllImport("version.dll")]
		public static extern bool VerQueryValue(byte[] pBlock, string pSubBlock, out IntPtr pValue, out uint len);

		/// <summary>
		/// Verifies the query value.
		/// </summary>
		/// <param name="pBlock">The p block.</param>
		/// <param name="pSubBlock">The p sub block.</param>
		/// <param name="pValue">The p value.</param>
		/// <param name="len">The len.</param>
		/// <returns>System.Boolean.</returns>
		[DllImport("version.dll")]
		public unsafe static extern bool VerQueryValue(byte[] pBlock, string pSubBlock, out short* pValue, out uint len);
	}
}
