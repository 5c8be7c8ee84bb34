/*
 * Builds the Lua table installed as the global data, which lets scripts register and preload
 * resource packs, tune the background loader, and save or load Lua values as files. SetDataMethods
 * is the only entry point: it checks its arguments and constructs the binding, whose constructor
 * registers each script function as a UserCallback under the names declared below. Preload handles
 * share one metatable whose index table supplies their methods, so scripts call them as methods on
 * the handle. Saved values pass through LuaValueSerializer and the FileSystem.
 */
using System;
using System.IO;
using Cobalt.Base;
using Henchmen.Lua;

namespace Cobalt.Data
{
	public class LuaBinding : Henchmen.Lua.Table
	{
		#region Members

		public static readonly LString Name_Data = "data";
		
		public static readonly LString Name_RegisterPack = "registerPack";
		public static readonly LString Name_BackgroundLoaderPriority = "backgroundLoaderPriority";
		public static readonly LString Name_Preload = "preload";
		public static readonly LString Name_PreloadPack = "preloadPack";

			public static readonly LString Name_Close = "close";
			public static readonly LString Name_IsValid = "isValid";
			public static readonly LString Name_IsLoaded = "isLoaded";
			public static readonly LString Name_WaitUntilLoaded = "waitUntilLoaded";

		public static readonly LString Name_LoadData = "loadData";
		public static readonly LString Name_SaveData = "saveData";

		private ResourceManager resMgr;
		private FileSystem fs;
		/// <summary>
		/// Shared by every handle returned from preload and preloadPack; its index entry resolves
		/// the handle's methods.
		/// </summary>
		private Table mtPreload;
		#endregion


		#region constructors
		private LuaBinding(ResourceManager resManager, FileSystem fs)
		{
			if (resManager != null)
			{
				resMgr = resManager;
				Add(Name_RegisterPack, new UserCallback(Script_RegisterPack));
				Add(Name_BackgroundLoaderPriority, new UserCallback(Script_BackgroundLoaderPriority));
				Add(Name_Preload, new UserCallback(Script_Preload));
				Add(Name_PreloadPack, new UserCallback(Script_PreloadPack));

				mtPreload = new Table
				{
					{
						Literals.TagMethod_Index,
						new Table
						{
							{Name_Close, new UserCallback(Script_Preload_Close)},
							{Name_IsValid, new UserCallback(Script_Preload_IsValid)},
							{Name_IsLoaded, new UserCallback(Script_Preload_IsLoaded)},
							{Name_WaitUntilLoaded, new UserCallback(Script_Preload_WaitUntilLoaded)}
						}
					}
				};
			}

			if (fs != null)
			{
				this.fs = fs;
				Add(Name_SaveData, new UserCallback(Script_SaveData));
				Add(Name_LoadData, new UserCallback(Script_LoadData));
			}
		}
		#endregion


		#region script functions
		/// <summary>
		/// Returns true once the pack is registered and false only when registering throws
		/// FileNotFoundException; any other exception propagates to the script.
		/// </summary>
		private int Script_RegisterPack(Thread l)
		{
			var path = (LString)l[1];
			var prefix = (LString)l[2];
			if (path.IsNil || prefix.IsNil)
				throw new ArgumentNullException("path and prefix must not be nil.");
			bool success;
			try
			{
				resMgr.RegisterPack(path.ToString(), prefix);
				success = true;
			}
			catch (FileNotFoundException)
			{
				success = false;
			}
			return l.SetReturnValues(success);
		}

		/// <summary>
		/// Acts as getter and setter: with an argument it stores it as TickComplexity and echoes it
		/// back, e.g. priority 3 returns 3; with none it returns the current value.
		/// </summary>
		int Script_BackgroundLoaderPriority(Thread l)
		{
			int priority;
			if (l.StackTop >= 1)
			{
				priority = (int)l[1];
				resMgr.TickComplexity = priority;
			}
			else
			{
				priority = resMgr.TickComplexity;
			}
			return l.SetReturnValues(priority);
		}

		/// <summary>
		/// Looks up the pack holding the named resource; returns nil when none does, else a new
		/// Preload handle wrapping that pack.
		/// </summary>
		private int Script_Preload(Thread l)
		{
			var name = (LString)l[1];
			var pack = resMgr.FindPackByResource(name);
			if (pack == null) return l.SetNilReturnValue();
			var handle = new Preload
			{
				PackHandle = pack,
				Metatable = mtPreload
			};
			return l.SetReturnValues(handle);
		}

		/// <summary>
		/// Same as preload, but finds the pack by its registered path instead of by a resource
		/// name.
		/// </summary>
		int Script_PreloadPack(Thread l)
		{
			var name = (LString)l[1];
			var pack = resMgr.FindPackByPath(name.ToString());
			if (pack == null) return l.SetNilReturnValue();
			var handle = new Preload
			{
				PackHandle = pack,
				Metatable = mtPreload
			};
			return l.SetReturnValues(handle);
		}

		/// <summary>
		/// Called as handle:close(); clearing PackHandle makes later calls see an invalid handle,
		/// and a second close does nothing.
		/// </summary>
		static int Script_Preload_Close(Thread l)
		{
			var table = (Preload)(Table)l[1];
			if (table.PackHandle != null)
			{
				table.PackHandle.Close();
				table.PackHandle = null;
			}
			return 0;
		}

		static int Script_Preload_IsValid(Thread l)
		{
			var table = (Preload)(Table)l[1];
			return l.SetReturnValues(table.PackHandle != null);
		}

		static int Script_Preload_IsLoaded(Thread l)
		{
			var table = (Preload)(Table)l[1];
			return l.SetReturnValues(table.PackHandle != null && table.PackHandle.IsLoaded);
		}

		/// <summary>
		/// Returns nothing for a closed handle; otherwise blocks in WaitUntilLoaded and reports
		/// IsLoaded afterwards.
		/// </summary>
		static int Script_Preload_WaitUntilLoaded(Thread l)
		{
			var table = (Preload)(Table)l[1];
			if (table.PackHandle == null) return 0;
			table.PackHandle.WaitUntilLoaded();
			return l.SetReturnValues(table.PackHandle.IsLoaded);
		}

		/// <summary>
		/// Returns true on success and nil on any failure, including values holding types other
		/// than nil, boolean, number, string or plain table; FileMode.Create replaces an existing
		/// file.
		/// </summary>
		private int Script_SaveData(Thread l)
		{
			var fileName = (LString)l[1];
			var val = l[2];

			try
			{
				// Serialized first, so a value that can't be saved leaves the old file as it was.
				var data = new MemoryStream();
				LuaValueSerializer.WriteValue(val, data);
				using (var f = fs.Open(fileName.ToString(), System.IO.FileAccess.Write, System.IO.FileMode.Create, FileFlags.None))
				{
					data.WriteTo(f);
				}
			}
			catch
			{
				return l.SetNilReturnValue();
			}
			return l.SetReturnValues(true);
		}

		/// <summary>
		/// Returns the stored value, or nil when the file is missing, unreadable or corrupt, so a
		/// saved nil and a failure look the same to the script.
		/// </summary>
		private int Script_LoadData(Thread l)
		{
			var fileName = (LString)l[1];
			Value val;

			try
			{
				using (var f = fs.Open(fileName.ToString(), System.IO.FileAccess.Read, System.IO.FileMode.Open, FileFlags.None))
				{
					val = LuaValueSerializer.ReadValue(f);
				}
			}
			catch
			{
				return l.SetNilReturnValue();
			}
			return l.SetReturnValues(val);
		}
		#endregion

		#region static methods
		public static void SetDataMethods(Table globals, ResourceManager resManager, FileSystem fileSystem)
		{
			if (globals == null) throw new ArgumentNullException("globals");
			if (resManager == null) throw new ArgumentNullException("resManager");
			if (fileSystem == null) throw new ArgumentNullException("fileSystem");

			globals[Name_Data] = new LuaBinding(resManager, fileSystem);
		}
		#endregion

		/// <summary>
		/// Script-visible handle: a plain table carrying the pack handle, dispatched through
		/// mtPreload.
		/// </summary>
		class Preload : Table
		{
			public PackHandle PackHandle;
		}
	}
}
