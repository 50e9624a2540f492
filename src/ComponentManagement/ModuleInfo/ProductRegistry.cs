using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Xml.Serialization;

namespace Lornevia.ComponentManagement.ModuleInfo
{
	/// <summary>
	/// Class ProductRegistry
	/// </summary>
	public class ProductRegistry
	{
		/// <summary>
		/// Gets the bin path.
		/// </summary>
		/// <value>The bin path.</value>
		public string BinPath{ get{return binPath;} }

		/// <summary>
		/// Setting ProductRegistryPath reads the registry at once; a non-empty path that does not
		/// resolve fails inside the setter.
		/// </summary>
		private string productRegistryPath;
		/// <summary>
		/// Gets or sets the product registry path.
		/// </summary>
		/// <value>The product registry path.</value>
		public string ProductRegistryPath
		{
			get
			{
				return productRegistryPath;
			}
			set
			{
				productRegistryPath = value; 
				GetProductInfo();
			}
		}

		/// <summary>
		/// Gets the product version info.
		/// </summary>
		/// <value>The product version info.</value>
		public string ProductVersionInfo
		{
			get
			{
				CheckIfInitialized();
				return productVersionInfo;
			}
		}

		private void CheckIfInitialized()
		{
			if (productRegistryPath == null)
			{
				// Thrown when ProductRegistryPath has never been assigned; an empty path passes
				// this check but leaves the values as "".
				throw new NullReferenceException("ProductRegistryPath should be set first");
			}
		}

		/// <summary>
		/// Gets the product version.
		/// </summary>
		/// <value>The product version.</value>
		public string ProductVersion
		{
			get
			{
				CheckIfInitialized();
				return productVersion;
			}
		}

		/// <summary>
		/// Gets the name of the product.
		/// </summary>
		/// <value>The name of the product.</value>
		public string ProductName
		{
			get
			{
				CheckIfInitialized();
				return productName;
			}
		}

      /// <summary>
      /// Gets or sets the root registry path.
      /// </summary>
      /// <value>The root registry path.</value>
	  public string RootRegistryPath
	  {
		  get { return rootRegistryPath; }
		  set { rootRegistryPath = value; }
	  }

		/// <summary>
		/// Uses '/' as the separator, which OpenRegistryKey splits on; a backslash path would be
		/// treated as one key name.
		/// </summary>
		private string rootRegistryPath = "Software/Lornevia";
		private string productName = "";
		private string productVersion = "";
		private string productVersionInfo = "";
		private string binPath = "";
		/// <summary>
		/// Finds the registered products.
		/// </summary>
		/// <returns>List&lt;System.String&gt;.</returns>
		/// <exception cref="System.ApplicationException">Could not find registered Products</exception>
		public List<string> FindRegisteredProducts()
		{
			List<string> productPaths = new List<string>();
			try
			{
				using (RegistryKey root = OpenRegistryKey(Registry.LocalMachine, rootRegistryPath))
				{
					foreach (string companyName in root.GetSubKeyNames())
					{
						using (RegistryKey company = root.OpenSubKey(companyName))
						{
							foreach (string productName in company.GetSubKeyNames())
							{
								using (RegistryKey product = company.OpenSubKey(productName))
								using (RegistryKey components = product.OpenSubKey("Components"))
								{
									// Only products with a Components subkey are listed.
									if (components != null)
									{
										productPaths.Add(rootRegistryPath + "/" + companyName + "/" + productName);
									}
								}
							}
						}
					}
				}
			}
			catch (NullReferenceException e)
			{
				// A missing root, company or product key makes OpenSubKey return null, which
				// surfaces here as a NullReferenceException and is wrapped with the root path
				// attached.
				ApplicationException ae = new ApplicationException("Could not find registered Products", e);
				ae.Data.Add("rootRegistryPath", rootRegistryPath);
				throw ae;
			}
			return productPaths;
		}

		/// <summary>
		/// Gets the bin path.
		/// </summary>
		private void GetBinPath()
		{
			using (RegistryKey productKey = OpenRegistryKey(Registry.LocalMachine, productRegistryPath))
			using (RegistryKey components = productKey.OpenSubKey("Components"))
			{
				// A missing "Installation root catalog" value gives "" and so a bin path of just "\bin".
				binPath = components.GetValue("Installation root catalog", "").ToString() + "\\bin";
			}

		}


		/// <summary>
		/// Opens the registry key.
		/// </summary>
		/// <param name="rootKey">The root key.</param>
		/// <param name="registryPath">The registry path.</param>
		/// <returns>RegistryKey.</returns>
		private RegistryKey OpenRegistryKey(RegistryKey rootKey, string registryPath)
		{
			RegistryKey key = rootKey;
			foreach (string keyName in registryPath.Split('/'))
			{
				// Any missing segment makes key null, and the next OpenSubKey then throws
				// NullReferenceException. Each key on the way is closed once its subkey is open.
				RegistryKey parent = key;
				key = key.OpenSubKey(keyName);
				if (parent != rootKey)
				{
					parent.Close();
				}
			}
			return key;
		}

		/// <summary>
		/// Gets the product info.
		/// </summary>
		private void GetProductInfo()
		{
			// An empty path skips loading and keeps the previous values, while null throws here.
			if (productRegistryPath.Length > 0)
			{
				GetSystemInfo();
				GetBinPath();
			}
		}


		/// <summary>
		/// Gets the system info.
		/// </summary>
		private void GetSystemInfo()
		{
			using (RegistryKey productKey = OpenRegistryKey(Registry.LocalMachine, productRegistryPath))
			using (RegistryKey systemInfo = productKey.OpenSubKey("SystemInfo"))
			{
				// A missing value returns null, so ToString throws NullReferenceException.
				productName = systemInfo.GetValue("Name").ToString();
				productVersion = systemInfo.GetValue("Version").ToString();
				productVersionInfo = systemInfo.GetValue("VersionInfo").ToString();
			}
		}
	}
}
