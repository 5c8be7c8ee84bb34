/*
 * Turns a loaded menu resource into a script-driven group. Loading binds the resource's sprite
 * set, runs the resource's script with the menu as its argument, and keeps the handle that owns
 * the data. Context events are forwarded to script callbacks for show, hide, per-tick update and
 * screen resize. The show and hide methods let Lua add the menu to, or remove it from, the
 * context's visible list. DirectLoadedMenu instead loads from a stream into its own pack and can
 * unload that pack when released.
 */
using System;
using Cobalt.Data;
using Cobalt.Render;
using Henchmen.Lua;

namespace Cobalt.UI {
	public class Menu : Group {
		internal IDataHandle spritesResHandle;
		internal SpriteSet sprites;

		public Menu(Context context)
		: base(context) {
			Metatable = context.mtMenu;
		}

		protected internal virtual void OnAddedToContext() {
			// The resize handler runs before OnShow so the script knows the screen size when it
			// shows.
			CallScreenResizeHandler(Context.RotatedScreenSize);
			RunCallback(ScriptHelpers.Name_OnShow, 0, 0);
		}

		protected internal virtual void OnRemovedFromContext() {
			RunCallback(ScriptHelpers.Name_OnHide, 0, 0);
		}

		protected internal virtual void OnScreenResized(Size screenSize) {
			CallScreenResizeHandler(screenSize);
		}

		protected internal virtual void OnTick() {
			RunCallback(ScriptHelpers.Name_OnUpdate, 0, 0);
		}

		private void CallScreenResizeHandler(Size screenSize) {
			var thread = ScriptThread;
			// Width and height are passed as the two callback arguments.
			thread.SetStack(screenSize.Width, screenSize.Height);
			RunCallback(ScriptHelpers.Name_OnScreenResized, 2, 0, thread);
		}

		/// <summary>
		/// Returns the item itself if it is a menu, otherwise the nearest menu among its parents,
		/// or null if there is none.
		/// </summary>
		public static Menu FromChildItem(Item item) {
			while (item != null) {
				var result = item as Menu;
				if (result != null) return result;

				item = item.Parent;
			}

			return null;
		}

		protected override void OnFinalRelease() {
			base.OnFinalRelease();
			BindSpriteSet(null, null);
		}

		protected void BindSpriteSet(SpriteSet sprites, IDataHandle spritesResHandle = null) {
			// The old handle is closed only when a different one replaces it, so the default null
			// handle closes any handle still held.
			if (this.spritesResHandle != null && !ReferenceEquals(spritesResHandle, this.spritesResHandle)) {
				this.spritesResHandle.Close();
			}

			this.sprites = sprites;
			this.spritesResHandle = spritesResHandle;
		}

		internal static Menu Load(Context context, ResourceHandle menuRes) {
			var menuObj = (PropertySets)menuRes.GetResource();

			var menu = new Menu(context);
			menu.LoadCore(menuObj);
			// The handle is stored after LoadCore, because BindSpriteSet there passes no handle
			// and would otherwise close this one.
			menu.spritesResHandle = menuRes;

			return menu;
		}

		protected void LoadCore(PropertySets menuObj) {
			if (menuObj == null) throw new ArgumentNullException("menuObj");
			var context = Context;

			// Only the first property set is read. It must hold a sprite set under sprites and a
			// script blob under script.
			var prop = menuObj[0];

			var sprites = (SpriteSet)prop["sprites"];
			BindSpriteSet(sprites);

			var scriptBlob = (Blob)prop["script"];
			var scriptOnLoad = Function.Load(scriptBlob.GetStream(), context.scriptGlobals);
			Function.Optimize(scriptOnLoad);

			var thread = ScriptThread;
			// The menu is placed on the thread stack as the argument of the script's load
			// function.
			thread.SetStack(this);
			thread.Call(scriptOnLoad, 1);
		}

		internal static Table ConstructMethodTable() {
			var result = new Table();
			result.Add(ScriptHelpers.Name_Show, new UserCallback(Script_Show));
			result.Add(ScriptHelpers.Name_Hide, new UserCallback(Script_Hide));
			return result;
		}

		private static int Script_Show(Thread l) {
			var self = (Menu)(Table)l[1];
			self.Context.AddVisibleMenu(self);
			return 0;
		}

		private static int Script_Hide(Thread l) {
			var self = (Menu)(Table)l[1];
			self.Context.RemoveVisibleMenu(self);
			return 0;
		}
	}

	public class DirectLoadedMenu : Menu {
		Pack pack = new Pack();

		public DirectLoadedMenu(Context context)
		: base(context) {
			AutoUnload = true;
		}

		protected override void OnFinalRelease() {
			// The set is captured before release because base.OnFinalRelease unbinds it. When the
			// pack is kept, the set is bound again afterward.
			var sprites = this.sprites;

			if (AutoUnload) {
				Unload();
			}

			base.OnFinalRelease();

			if (!AutoUnload) {
				BindSpriteSet(sprites);
			}
		}

		public bool AutoUnload { get; set; }

		/// <summary>
		/// Follows the same steps as LoadCore, but takes the resource from the pack's default
		/// resource and binds no handle.
		/// </summary>
		internal void Load(System.IO.Stream uiFile) {
			var context = Context;

			context.loader.Load(uiFile, pack);

			var menuObj = (PropertySets)pack.GetDefaultResource();
			var prop = menuObj[0];

			var sprites = (SpriteSet)prop["sprites"];
			BindSpriteSet(sprites);

			var scriptBlob = (Blob)prop["script"];
			var scriptOnLoad = Function.Load(scriptBlob.GetStream(), context.scriptGlobals);
			Function.Optimize(scriptOnLoad);

			var thread = ScriptThread;
			thread.SetStack(this);
			thread.Call(scriptOnLoad, 1);
		}

		public void Unload() {
			pack.Unload();
		}
	}
}
