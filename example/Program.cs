using System;
using Lornevia.Common.Framework.ModuleInfo;
using Lornevia.ComponentManagement.ModuleInfo;

namespace Lornevia.Example
{
	/// <summary>
	/// Class Program: prints the module report of a folder, or the registered products with the
	/// module report of each one's bin folder.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Defines the entry point of the application.
		/// </summary>
		/// <param name="args">A folder to report on, or nothing for the registered products.</param>
		public static void Main(string[] args)
		{
			ComponentsInfo componentsInfo = new ComponentsInfo();
			if (args.Length > 0)
			{
				Console.WriteLine(componentsInfo.MakeModulesInfo(args[0]));
				Console.WriteLine("\r\nModules: " + componentsInfo.NumberOfModules(args[0], true));
				return;
			}
			ProductRegistry productRegistry = new ProductRegistry();
			foreach (string productPath in productRegistry.FindRegisteredProducts())
			{
				productRegistry.ProductRegistryPath = productPath;
				Console.WriteLine("\r\n{0}\r\nName: {1}\r\nVersion: {2}\r\nVersion info: {3}\r\nBin path: {4}", productPath, productRegistry.ProductName, productRegistry.ProductVersion, productRegistry.ProductVersionInfo, productRegistry.BinPath);
				Console.WriteLine(componentsInfo.MakeModulesInfo(productRegistry.BinPath));
			}
		}
	}
}
