/*
 * Runs ComponentsInfo on throwaway temp folders: each test fills its folder with compiled, patched
 * or empty files, a symbolic link or a subfolder, then builds the report or the module count and
 * checks rows picked out by Row. Each folder heading in the report is two line breaks, the path, a
 * colon and a line of equals signs.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lornevia.Common.Framework.ModuleInfo;
using Microsoft.CSharp;
using Xunit;

namespace Lornevia.Tests
{
	/// <summary>
	/// The module report, count and event, through ComponentsInfo on folders that each test lays out.
	/// </summary>
	public class ComponentsInfoTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own empty folder.
		/// </summary>
		private readonly string folder = NewFolder();

		private static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		}

		/// <summary>
		/// Compiles source into a library at path against the given reference files, and fails the
		/// test on any entry in the compiler's error list.
		/// </summary>
		private static void Compile(string path, string source, params string[] references)
		{
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(references, path), source);
			Assert.Empty(results.Errors);
		}

		/// <summary>
		/// The kind, version and name of the report's row for a file.
		/// </summary>
		private static string[] Row(string report, string name)
		{
			// Single fails the test unless exactly one line ends in a tab and the name, so each
			// name must be unique within a report.
			string row = report.Split(new[] { "\r\n" }, StringSplitOptions.None).Single(line => line.EndsWith("\t" + name));
			return row.Split('\t').Skip(1).Select(field => field.Trim()).ToArray();
		}

		[Fact]
		public void MarksEachManagedRowByItsComUse()
		{
			// Missing.dll lives in another folder so it is not reported; Broken.dll derives from
			// its class, so Broken's types cannot load, and the report marks it with a question
			// mark.
			string missing = Path.Combine(NewFolder(), "Missing.dll");
			Compile(missing, "public class Missing {}");
			Compile(Path.Combine(folder, "Registered.dll"), "[assembly: System.Runtime.InteropServices.ComVisible(true)] public class Registered {}");
			// The class's own ComVisible(false) outranks the assembly's ComVisible(true), so
			// Hidden gets no r mark.
			Compile(Path.Combine(folder, "Hidden.dll"), "[assembly: System.Runtime.InteropServices.ComVisible(true)] [System.Runtime.InteropServices.ComVisible(false)] public class Hidden {}");
			Compile(Path.Combine(folder, "Interop.dll"), "[assembly: System.Runtime.InteropServices.ImportedFromTypeLib(\"Lib\")] public class Interop {}");
			Compile(Path.Combine(folder, "Broken.dll"), "public class Broken : Missing {}", missing);
			// Registered sets no AssemblyVersion and shows 0.0.0.0.
			Compile(Path.Combine(folder, "Plain.dll"), "[assembly: System.Reflection.AssemblyVersion(\"1.2.3.4\")] public class Plain {}");

			string report = new ComponentsInfo().MakeModulesInfo(folder);

			Assert.StartsWith("\r\n\r\n" + folder + ":\r\n=============================\r\n", report);
			Assert.Equal(new[] { "assembly, r", "0.0.0.0", "Registered.dll" }, Row(report, "Registered.dll"));
			Assert.Equal("assembly", Row(report, "Hidden.dll")[0]);
			Assert.Equal("assembly, i", Row(report, "Interop.dll")[0]);
			Assert.Equal("assembly, ?", Row(report, "Broken.dll")[0]);
			Assert.Equal(new[] { "assembly", "1.2.3.4", "Plain.dll" }, Row(report, "Plain.dll"));
		}

		[Fact]
		public void ReadsTheFileVersionOfUnmanagedFiles()
		{
			// A copy of the library with its CLI header entry (PE32 data directory 14) zeroed is a
			// plain PE file that keeps its version resource.
			byte[] image = File.ReadAllBytes(typeof(ComponentsInfo).Assembly.Location);
			// 0x3c holds the PE header's offset; 24 covers its 4-byte signature and 20-byte file
			// header, 96 the PE32 optional header fields before the data directories, and each
			// directory entry is 8 bytes.
			Array.Clear(image, BitConverter.ToInt32(image, 0x3c) + 24 + 96 + 14 * 8, 8);
			File.WriteAllBytes(Path.Combine(folder, "Native.dll"), image);
			File.WriteAllText(Path.Combine(folder, "Text.dll"), "not a PE file");

			string report = new ComponentsInfo().MakeModulesInfo(folder);

			Assert.Equal(new[] { "COM", "1.0.0.0", "Native.dll" }, Row(report, "Native.dll"));
			// A file with no version resource still gets a COM row, with an empty version.
			Assert.Equal(new[] { "COM", "", "Text.dll" }, Row(report, "Text.dll"));
		}

		[Fact]
		public void HandsRowsToAddedHandlersAndSkipsFilesThatCannotBeFound()
		{
			Compile(Path.Combine(folder, "Found.dll"), "public class Found {}");
			// The link points at a file that does not exist, so Dangling.dll is listed in the
			// folder but cannot be read.
			Process.Start(new ProcessStartInfo("ln", "-s Nowhere.dll " + Path.Combine(folder, "Dangling.dll")) { UseShellExecute = false }).WaitForExit();
			IComponentsInfo componentsInfo = new ComponentsInfo();
			List<ComponentData> found = new List<ComponentData>();
			List<ComponentData> removed = new List<ComponentData>();
			// Adding and then removing this handler checks that removal stops it from receiving
			// rows.
			OnFoundComponentEventHandler removedHandler = removed.Add;
			componentsInfo.OnFoundComponent += found.Add;
			componentsInfo.OnFoundComponent += removedHandler;
			componentsInfo.OnFoundComponent -= removedHandler;
			TextWriter error = Console.Error;
			StringWriter log = new StringWriter();
			// The skipped file's error goes to standard error, so the stream is captured, and
			// finally puts it back even if the call throws.
			Console.SetError(log);
			string report;
			try
			{
				report = componentsInfo.MakeModulesInfo(folder);
			}
			finally
			{
				Console.SetError(error);
			}

			Assert.Equal(new[] { "Found.dll" }, found.Select(componentData => componentData.Name));
			// Path holds the folder the file was found in, not the file's full path.
			Assert.Equal(folder, found[0].Path);
			Assert.Empty(removed);
			Assert.DoesNotContain("Dangling.dll", report);
			Assert.Contains("Error: FileNotFoundException in ModuleInfo.GetComponentData", log.ToString());
		}

		[Fact]
		public void GoesIntoSubfoldersOnlyWhenRecursive()
		{
			string sub = Directory.CreateDirectory(Path.Combine(folder, "Sub")).FullName;
			File.WriteAllText(Path.Combine(folder, "Top.exe"), "");
			File.WriteAllText(Path.Combine(folder, "Notes.txt"), "");
			File.WriteAllText(Path.Combine(sub, "Inner.dll"), "");
			ComponentsInfo componentsInfo = new ComponentsInfo();

			// Inner.dll in Sub counts only when recursing, and only one of the two top-level files
			// counts at all.
			Assert.Equal(1, componentsInfo.NumberOfModules(folder, false));
			Assert.Equal(2, componentsInfo.NumberOfModules(folder, true));
			Assert.DoesNotContain("Inner.dll", componentsInfo.MakeModulesInfo(folder, false));
			// The one-argument overload goes into subfolders and gives each its own heading.
			string report = componentsInfo.MakeModulesInfo(folder);
			Assert.Contains("\r\n\r\n" + sub + ":\r\n", report);
			Assert.Equal(new[] { "COM", "", "Inner.dll" }, Row(report, "Inner.dll"));
		}
	}
}
