using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using Lornevia.CommonAndInterfaces.Utility;
namespace Lornevia.Common.Framework.ModuleInfo
{
	/// <summary>
	/// Delegate OnFoundComponentEventHandler
	/// </summary>
	/// <param name="componentData">The component data.</param>
	public delegate void OnFoundComponentEventHandler(ComponentData componentData);
	/// <summary>
	/// Interface IComponentsInfo
	/// </summary>
	public interface IComponentsInfo
	{
		/// <summary>
		/// Makes the modules info.
		/// </summary>
		/// <param name="binPath">The bin path.</param>
		/// <returns>System.String.</returns>
		string MakeModulesInfo(string binPath);
		
		/// <summary>
		/// Occurs when [on found component].
		/// </summary>
		event OnFoundComponentEventHandler OnFoundComponent;
	}

	/// <summary>
	/// Class ComponentsInfo
	/// </summary>
	public partial class ComponentsInfo : IComponentsInfo
	{
		/// <summary>
		/// Makes the modules info.
		/// </summary>
		/// <param name="binPath">The bin path.</param>
		/// <returns>System.String.</returns>
		public string MakeModulesInfo(string binPath)
		{
			return MakeModulesInfo(binPath, true);
		}

		/// <summary>
		/// Makes the modules info.
		/// </summary>
		/// <param name="binPath">The bin path.</param>
		/// <param name="recursive">if set to <c>true</c> [recursive].</param>
		/// <returns>System.String.</returns>
		public string MakeModulesInfo( string binPath, bool recursive)
		{
			StringBuilder sb = new StringBuilder(2000);
			AddInfo(binPath, ref sb, recursive);
			return sb.ToString();
		}

		/// <summary>
		/// Numbers the of modules.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="recursive">if set to <c>true</c> [recursive].</param>
		/// <returns>System.Int32.</returns>
		public int NumberOfModules( string path, bool recursive )
		{
			// Each pattern is searched on its own, so a file matching both patterns would count
			// twice. Unlike AddInfo, this is not wrapped in any exception handling.
			int sum = "*.exe;*.dll".Split( ';' ).Select( extension => Directory.GetFiles( path, extension ) ).Select( files => files.Length ).Sum();
			if( recursive )
			{
				string[] subDirs = Directory.GetDirectories(path);
				sum += subDirs.Sum(directory => NumberOfModules(directory, true));
			}
			return sum;
		}

		private OnFoundComponentEventHandler onFoundComponentHandler;
		/// <summary>
		/// Occurs when [on found component].
		/// </summary>
		public event OnFoundComponentEventHandler OnFoundComponent
		{
			add
			{
				// Lock-free add: the combined delegate is stored only if the field still holds the
				// snapshot it was built from; otherwise the loop retries with the newer value, so
				// concurrent subscriptions are not lost.
				OnFoundComponentEventHandler handler = onFoundComponentHandler;
				OnFoundComponentEventHandler comparand;
				do
				{
					comparand = handler;
					OnFoundComponentEventHandler newHandler = (OnFoundComponentEventHandler)Delegate.Combine(comparand, value);
					handler = System.Threading.Interlocked.CompareExchange(ref onFoundComponentHandler, newHandler, comparand);

				} while (handler != comparand);
			}
			remove
			{
				// Same retry loop as add, with Delegate.Remove; removing a handler that was never
				// added leaves the list unchanged.
				OnFoundComponentEventHandler handler = onFoundComponentHandler;
				OnFoundComponentEventHandler comparand;
				do
				{
					comparand = handler;
					OnFoundComponentEventHandler newHandler = (OnFoundComponentEventHandler)Delegate.Remove(comparand, value);
					handler = System.Threading.Interlocked.CompareExchange(ref onFoundComponentHandler, newHandler, comparand);

				} while (handler != comparand);
			}
		}

		#region PrivateFunctions

		/// <summary>
		/// Adds the info.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="componentString">The component string.</param>
		/// <param name="recursive">if set to <c>true</c> [recursive].</param>
		private void AddInfo(string path, ref StringBuilder componentString, bool recursive)
		{
			// A full path is needed so the folder header is absolute and subfolders recurse from
			// it.
			path = Path.GetFullPath(path);
			componentString.Append("\r\n\r\n" + path + ":\r\n=============================\r\n");
			IEnumerable<ComponentData> values = GetComponentData(path, "*.exe;*.dll");
			foreach (ComponentData componentData in values)
			{
				componentString.AppendFormat
					( "\r\n{0}\t{1,8}\t{2,17}\t{3}"
					, componentData.LastModified
					, componentData.IsManaged ? (componentData.Interop.Length > 0 ? ("assembly, " + componentData.Interop) : "assembly") : "COM"
					, componentData.Version
					, componentData.Name
					);
			}
			if( recursive )
			{
				//
				//	Go through sub directories
				string[] subDirs = Directory.GetDirectories(path);
				foreach (string subDir in subDirs)
				{
					// Depth-first: each subfolder's section follows its parent's files, so every
					// folder becomes its own block.
					AddInfo(subDir, ref componentString, recursive);
				}
			}
		}

		/// <summary>
		/// Gets the component data.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="extensions">The extensions.</param>
		/// <returns>IEnumerable&lt;ComponentData&gt;.</returns>
		private IEnumerable<ComponentData> GetComponentData(string path, string extensions)
		{
			List<ComponentData> componentDatas = new List<ComponentData>(200);
			foreach (string extension in extensions.Split(';'))
			{
				string[] files = Directory.GetFiles(path, extension);
				foreach (string fileName in files)
				{
					ComponentData componentData = new ComponentData();
					componentData.IsManaged = true;
					componentData.Interop = "";
					componentData.Path = path;
					Assembly reflectedAssembly = null;
					//
					//	Check the assembly version
					//
					try
					{
						// The assembly is loaded into the current AppDomain and stays loaded, so
						// the file may stay locked while the process runs.
						reflectedAssembly = Assembly.LoadFrom(fileName);
					}
					catch (BadImageFormatException) // Not managed
					{
						componentData.IsManaged = false;
					}
					catch (FileNotFoundException fileNotFoundException)
					{
						componentData.IsManaged = false;
						MsgLog.LogExMessage("FileNotFoundException in ModuleInfo.GetComponentData", fileNotFoundException, MessageType.Error, true);
						// Files that cannot be found or loaded are logged and skipped, never
						// listed and never reported to listeners.
						continue;
					}
					catch (FileLoadException fileLoadException)
					{
						componentData.IsManaged = false;
						MsgLog.LogExMessage("FileLoadException in ModuleInfo.GetComponentData", fileLoadException, MessageType.Error, true);
						continue;
					}
					componentData.Name = Path.GetFileName(fileName);
					componentData.LastModified = File.GetLastWriteTime( fileName ).ToString();
					if ( componentData.IsManaged )
					{
						try
						{
							if (ProcessUtilities.NeedsComRegistration(reflectedAssembly))
							{
								componentData.Interop = "r";
							}
							else if (ProcessUtilities.IsComInterop(reflectedAssembly))
							{
								componentData.Interop = "i";
							}
						}
						catch (ReflectionTypeLoadException)
						{
							// Marked "?" so the row is still listed when the type checks fail.
							componentData.Interop = "?";
						}
						// Guards against a null assembly even though IsManaged is true only when
						// LoadFrom returned.
						if (reflectedAssembly != null)
						{
							componentData.Version = reflectedAssembly.GetName().Version.ToString();
						}
					}
					else // If unmanaged (the version_info-stuff does not isolate process. Ie we can't use Assembly.LoadFrom!
					{
						componentData.Version = GetUnmanagedVersion(fileName);
					}
					//
					//	A possibility to tell the world!
					//
					if (onFoundComponentHandler != null)
					{
						onFoundComponentHandler(componentData);
					}
					componentDatas.Add(componentData);
				}
			}
			return componentDatas;
		}
		#endregion


	}
}
