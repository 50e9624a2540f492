/*
 * Tests ProductRegistry against keys written as files under a random temp folder that Mono uses as
 * its registry. The static constructor lays out two products, only one with a components key,
 * before any test reads the registry.
 */
using System;
using System.IO;
using Lornevia.ComponentManagement.ModuleInfo;
using Xunit;

namespace Lornevia.Tests
{
	/// <summary>
	/// ProductRegistry against keys laid out in a temporary Mono registry, never the machine's own.
	/// </summary>
	public class ProductRegistryTests
	{
		/// <summary>
		/// Field initializers run before the static constructor body, so Key can build under this
		/// path.
		/// </summary>
		private static readonly string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		static ProductRegistryTests()
		{
			// Mono reads MONO_REGISTRY_PATH once, at the first registry use of the process.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
			// Only widget has a components key, so draft stays out of the product list.
			Key("software/lornevia/acme/widget/components", "Installation root catalog", "/opt/widget");
			Key("software/lornevia/acme/widget/systeminfo", "Name", "Widget", "Version", "2.1", "VersionInfo", "Beta");
			Key("software/lornevia/acme/draft/systeminfo", "Name", "Draft", "Version", "0.1", "VersionInfo", "");
		}

		/// <summary>
		/// Lays out a LocalMachine key as Mono keeps it: a lowercased folder with values.xml.
		/// </summary>
		private static void Key(string path, params string[] namesAndValues)
		{
			string values = "";
			// Names and values come in pairs, so an odd count fails on the last name; Key(p,
			// "Name", "Widget") writes one value element named Name with text Widget.
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				values += string.Format("<value name=\"{0}\" type=\"string\">{1}</value>", namesAndValues[i], namesAndValues[i + 1]);
			}
			string key = Directory.CreateDirectory(Path.Combine(registry, "LocalMachine", path)).FullName;
			File.WriteAllText(Path.Combine(key, "values.xml"), "<values>" + values + "</values>");
		}

		[Fact]
		public void ListsProductsWithComponentsAndReadsTheirInfo()
		{
			ProductRegistry productRegistry = new ProductRegistry();

			Assert.Equal(new[] { "Software/Lornevia/acme/widget" }, productRegistry.FindRegisteredProducts());
			productRegistry.ProductRegistryPath = "Software/Lornevia/acme/widget";
			// BinPath joins the installation root and bin with a backslash.
			Assert.Equal(new[] { "Widget", "2.1", "Beta", "/opt/widget\\bin" }, new[] { productRegistry.ProductName, productRegistry.ProductVersion, productRegistry.ProductVersionInfo, productRegistry.BinPath });
		}

		[Fact]
		public void MissingRootThrowsApplicationExceptionNamingIt()
		{
			ProductRegistry productRegistry = new ProductRegistry { RootRegistryPath = "Software/Missing" };

			ApplicationException exception = Assert.Throws<ApplicationException>(() => productRegistry.FindRegisteredProducts());
			// The exception carries the missing path under rootRegistryPath in its Data.
			Assert.Equal("Software/Missing", exception.Data["rootRegistryPath"]);
		}

		[Fact]
		public void ReadingBeforeThePathIsSetThrows()
		{
			// Without ProductRegistryPath set, reading a value throws instead of returning an
			// empty string.
			Assert.Throws<NullReferenceException>(() => new ProductRegistry().ProductName);
		}
	}
}
