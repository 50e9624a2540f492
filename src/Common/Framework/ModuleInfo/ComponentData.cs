namespace Lornevia.Common.Framework.ModuleInfo
{
	/// <summary>
	/// One row per file found. Interop is "" when there is nothing to report, "r" for COM
	/// registration, "i" for a COM interop assembly, or "?" when its types could not be loaded.
	/// Path holds the folder, not the file.
	/// </summary>
	public class ComponentData
	{
		/// <summary>
		/// Gets or sets a value indicating whether this instance is managed.
		/// </summary>
		/// <value><c>true</c> if this instance is managed; otherwise, <c>false</c>.</value>
		public bool IsManaged{ get; set; }
		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name{ get; set; }
		/// <summary>
		/// Gets or sets the last modified.
		/// </summary>
		/// <value>The last modified.</value>
		public string LastModified{ get; set; }
		/// <summary>
		/// Gets or sets the version.
		/// </summary>
		/// <value>The version.</value>
		public string Version{ get; set; }
		/// <summary>
		/// Gets or sets the interop.
		/// </summary>
		/// <value>The interop.</value>
		public string Interop{ get; set; }
		/// <summary>
		/// Gets or sets the path.
		/// </summary>
		/// <value>The path.</value>
		public string Path{ get; set; }
	}
}
