using System;
using System.Runtime.InteropServices;

namespace Lornevia.Common.Framework.ModuleInfo
{
	public partial class ComponentsInfo
	{
		/// <summary>
		/// Gets the FileVersion of a file that is not an assembly, from its version resource in the
		/// first language and code page of its translation table.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <returns>The FileVersion, or "" when the file has none.</returns>
		private unsafe string GetUnmanagedVersion(string fileName)
		{
			int handle;
			int size = Win32Imports.GetFileVersionInfoSize(fileName, out handle);
			if (size == 0)
			{
				return "";
			}
			byte[] infoBuffer = new byte[size];
			short* translation;
			IntPtr version;
			uint len;
			// The values point into infoBuffer, so it is pinned until they are read.
			fixed (byte* pinned = infoBuffer)
			{
				if (!Win32Imports.GetFileVersionInfo(fileName, handle, size, infoBuffer)
					|| !Win32Imports.VerQueryValue(infoBuffer, @"\VarFileInfo\Translation", out translation, out len)
					|| !Win32Imports.VerQueryValue(infoBuffer, string.Format(@"\StringFileInfo\{0:X4}{1:X4}\FileVersion", translation[0], translation[1]), out version, out len))
				{
					return "";
				}
				return Marshal.PtrToStringAnsi(version);
			}
		}
	}
}
