/*
 * Runs a scripted UI. It keeps a bottom-to-top stack of visible menus, publishes a Lua table of
 * constructors, constants and linked metatables into the script globals, and drives per-frame
 * work. Tick applies any pending screen size or rotation change, advances time, ticks input
 * providers, calls the script's tick handler and then each menu. Input is delivered through
 * HitTest, Raise and Route, which walk the item tree and give each item the combined transform of
 * its ancestors; focus and the shared route are cleared when items leave the tree. Render walks
 * the same stack into a TriBatch, and does nothing until one is assigned, while the audio members
 * play sounds found through the ResourceManager.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Cobalt.Base;
using Cobalt.Render;
using Sce.PlayStation.Core;
using Henchmen;
using Henchmen.Lua;

namespace Cobalt.UI
{
	public class Context : IDisposable
	{
		#region Keys
		/// <summary>A key in the lua table referring to this context.</summary>
		public static readonly Value Key_Context = Value.CreateSentinel("context");
		/// <summary>A key that provides proper inheritance for prototype-based programming.</summary>
		public static readonly Value Key_BaseMt = Value.CreateSentinel("base");

		#endregion
		#region __index callback helper definitions
		/// <summary>
		/// Shared by every metatable built through MethodTableToMetatable, so all script-visible
		/// types resolve missing keys through the same base-chain walk.
		/// </summary>
		static readonly Callable Script_MtIndexCb = new UserCallback(Script_MtIndex);
		#endregion

		#region Fields
		/// <summary>
		/// Visible menu stack with index 0 at the bottom. Render draws from index 0 upward and
		/// HitTest probes from the last index down, so later entries appear and respond on top.
		/// Each entry holds one reference taken in InsertVisibleMenu.
		/// </summary>
		SList<Menu> menus = new SList<Menu>();
		DeltaTimer timer = new DeltaTimer();

		Size screenSize;
		/// <summary>
		/// Set by the ScreenSize and ScreenRotation setters and consumed by the next Tick, so
		/// several changes within one frame produce a single resize notification.
		/// </summary>
		bool isScreenSizeDirty;
		ScreenRotation screenRotation;

		/// <summary>
		/// Accumulated from timer deltas in Tick. It is the default event timestamp and the clock
		/// for the script's now function and for caret blinking.
		/// </summary>
		Time now;
		internal Cobalt.Data.PackLoader loader;
		internal Henchmen.Lua.Thread scriptThread;
		internal Henchmen.Lua.Table scriptGlobals;
		internal Henchmen.Lua.Table uiTable;

		// metatables
		internal Henchmen.Lua.Table mtItem;
		internal Henchmen.Lua.Table mtGroup;
		internal Henchmen.Lua.Table mtMenu;
		internal Henchmen.Lua.Table mtDrawable;
		internal Henchmen.Lua.Table mtRectangle;
		internal Henchmen.Lua.Table mtImage;
		internal Henchmen.Lua.Table mtImage2;
		internal Henchmen.Lua.Table mtAnimatable;
		internal Henchmen.Lua.Table mtFlipBook;
		internal Henchmen.Lua.Table mtAbstractSkeleton;
		internal Henchmen.Lua.Table mtSkeleton;
		internal Henchmen.Lua.Table mtMultiAnimSkeleton;
		internal Henchmen.Lua.Table mtButton;
		internal Henchmen.Lua.Table mtText;
		internal Henchmen.Lua.Table mtDragGroup;
		internal Henchmen.Lua.Table mtClipGroup;
		internal Henchmen.Lua.Table mtSoundPlayer;
		#endregion

		/// <summary>
		/// SetScriptBindings runs while screenSize still has its default value, so the
		/// script-visible width and height keep that value until Tick processes a size or rotation
		/// change.
		/// </summary>
		public Context(Henchmen.Lua.Thread thread, Henchmen.Lua.Table globals, Cobalt.Data.PackLoader loader)
		{
			this.scriptThread = thread;
			this.scriptGlobals = globals;

			this.loader = loader;

			this.SetScriptBindings();

			InitRender();
		}

		public void Dispose()
		{
			// Removes from the bottom each time, so every menu gets OnRemovedFromContext, focus
			// and route cleanup, and its reference released before the render backend shuts down.
			while (this.menus.Count > 0)
				RemoveVisibleMenuAt(0);

			ShutdownRenderBackend();
		}

		internal void OnItemDestroyed(Item item)
		{
		}

		/// <summary>Creates a menu by loading it from disk.
		/// The menu is not added to the visible stack.</summary>
		/// <param name="uiFile">A Stream containing UI data,
		/// typically retrieved by calling FileSystem.Open.</param>
		public DirectLoadedMenu LoadMenu(Stream uiFile)
		{
			// This overload does not dispose the stream; the loaded menu is returned without being
			// put on the visible stack.
			if (uiFile == null)
				throw new ArgumentNullException("uiFile");

			DirectLoadedMenu menu = new DirectLoadedMenu(this);
			menu.Load(uiFile);

			return menu;
		}

		#region File System & Resource Managemnet
		/// <summary>
		/// FileSystem backs path-based menu loading; ResourceManager resolves named menus and
		/// sounds for scripts.
		/// </summary>
		public Cobalt.Base.FileSystem FileSystem { get; set; }
		public Cobalt.Data.ResourceManager ResourceManager { get; set; }

		/// <summary>Creates a menu by loading it from disk.
		/// The menu is not added to the visible stack.</summary>
		/// <param name="path">An absolute path identifying the UI to load.</param>
		/// <returns>The loaded menu.</returns>
		/// <exception cref="FileNotFoundException">The given file was not found.</exception>
		public DirectLoadedMenu LoadMenu(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (this.FileSystem == null)
				throw new InvalidOperationException("Can't load a menu without a FileSystem set.");

			// The stream is disposed when the using block ends, so loading must finish before
			// returning. A null from Open becomes FileNotFoundException, which
			// Script_LoadMenuFromFile turns into nil.
			using (var f = this.FileSystem.Open(path, FileAccess.Read, FileMode.Open, FileFlags.None))
			{
				if (f == null)
					throw new FileNotFoundException("The menu file was not found.", path);
				return LoadMenu(f);
			}
		}
		#endregion

		#region Visible stack management
		public int VisibleMenuCount
		{ get { return this.menus.Count; } }

		/// <summary>Gets the menu at the given index from visible stack.</summary>
		/// <param name="index">The zero-based index of the requested menu.</param>
		/// <param name="order">If BottomUp, menu indices
		/// are calculated from the bottom of the visible stack.
		/// This has the effect that visible menus appear to be back-to-front.
		/// The opposite is top-down.</param>
		public Menu GetVisibleMenu(int index, StackOrder order = StackOrder.BottomUp)
		{
			// Converts a top-down index into the stored bottom-up one: with 3 menus, TopDown index
			// 0 maps to 2 (the top) and index 2 maps to 0.
			if (order == StackOrder.TopDown)
				index = this.menus.Count - index - 1;

			return this.menus[index];
		}

		public void AddVisibleMenu(Menu menu)
		{
			// Inserting at Count places the menu on top of the stack.
			InsertVisibleMenu(this.menus.Count, menu);
		}

		public void InsertVisibleMenu(int index, Menu menu)
		{
			if (menu == null)
				throw new ArgumentNullException("menu");

			// index may equal Count, which appends.
			if (index < 0 || index > this.menus.Count)
				throw new ArgumentOutOfRangeException("index");
			if (menu.Context != this)
				throw new ArgumentException("Can't put a menu bound to another context on this context's visible stack.");
			// A menu already on the stack is left where it is: no second reference is taken and it
			// is not moved to index.
			if (this.menus.Contains(menu))
				return;

			// The reference is taken before insertion and OnAddedToContext runs last, so the
			// callback sees the menu already in the stack.
			menu.AddRef();
			this.menus.Insert(index, menu);
			menu.OnAddedToContext();
		}

		public bool RemoveVisibleMenu(Menu item)
		{
			// Returns false without side effects when the menu is not on the stack.
			int i = this.menus.IndexOf(item);
			if (i == -1)
				return false;

			RemoveVisibleMenuAt(i);
			return true;
		}

		public void RemoveVisibleMenuAt(int index)
		{
			var menu = this.menus[index];
			// The menu leaves the list before its callbacks run and its reference is released
			// last, so OnRemovedFromContext and the focus, input and route cleanup in
			// OnItemRemoved still work on a live menu.
			this.menus.RemoveAt(index);
			menu.OnRemovedFromContext();

			OnItemRemoved(menu, null);
			menu.Release();
		}

		public void ClearVisibleMenus()
		{
			// Walks from the top down so each removal leaves the remaining lower indexes
			// unchanged.
			var i = this.menus.Count;
			while (i-- != 0)
				RemoveVisibleMenuAt(i);
		}

		public void MoveVisibleMenu(Menu menu, int newIndex)
		{
			int i = this.menus.IndexOf(menu);
			// Menus not on the stack are ignored.
			if (i == -1)
				return;

			MoveVisibleMenuAt(i, newIndex);
		}

		public void MoveVisibleMenuAt(int index, int newIndex)
		{
			if (index < 0 || index >= this.menus.Count)
				throw new ArgumentOutOfRangeException("index");
			if (newIndex < 0 || newIndex >= this.menus.Count)
				throw new ArgumentOutOfRangeException("newIndex");
			// newIndex is the final position after removal: with [A, B, C], moving index 0 to 2
			// gives [B, C, A]. Unlike insertion, newIndex must be below Count. No add or remove
			// callbacks fire and the reference count is unchanged.
			if (index == newIndex)
				return;

			var item = this.menus.Items[index];
			this.menus.RemoveAt(index);
			this.menus.Insert(newIndex, item);
		}
		#endregion

		#region Screen Rotation
		/// <summary>Gets or sets the screen size.
		/// When the screen size changes, the OnScreenResized method will be called.
		/// The screen size is normally not modified. Instead, see the ScreenRotation property.</summary>
		public Size ScreenSize
		{
			get { return this.screenSize; }
			set
			{
				// Only a real change marks the size dirty; the next Tick then updates the script
				// and the menus.
				if (this.screenSize != value)
				{
					this.screenSize = value;
					this.isScreenSizeDirty = true;
				}
			}
		}

		/// <summary>Gets or sets the screen rotation.
		/// Changing this value will call OnScreenResized if the visual size of the screen changes.</summary>
		public ScreenRotation ScreenRotation
		{
			get { return this.screenRotation; }
			set
			{
				if (this.screenRotation != value)
				{
					this.screenRotation = value;
					this.isScreenSizeDirty = true;
				}
			}
		}

		/// <summary>Gets the screen size adjusted for currently active rotation mode.</summary>
		public Size RotatedScreenSize
		{
			get
			{
				var size = this.screenSize;
				// Only Rotate90 swaps the axes, so an 800x480 screen reports 480x800; any other
				// rotation returns the stored size unchanged.
				switch (this.screenRotation)
				{
					case ScreenRotation.Rotate90:
						size = new Size(size.Height, size.Width);
						break;
				}

				return size;
			}
		}

		public PointF ApplyScreenRotationToCoord(PointF pt)
		{
			// Maps (x, y) to (height - y, x) using the unrotated height: with height 480, (10, 20)
			// becomes (460, 10). Other rotations return the point as given.
			switch (this.screenRotation)
			{
				case ScreenRotation.Rotate90:
					return new PointF(
						this.screenSize.Height - pt.Y,
						pt.X);

				default:
				return pt;
			}
		}

		public Time CurrentTime
		{ get { return this.now; } }
		#endregion

		public void Tick()
		{
			// send resize event to pages
			if (this.isScreenSizeDirty)
			{
				// Scripts and menus receive the rotated size, so layout sees the visual
				// orientation.
				var rotSize = RotatedScreenSize;

				// update ui
				uiTable[ScriptHelpers.Name_ScreenWidth] = rotSize.Width;
				uiTable[ScriptHelpers.Name_ScreenHeight] = rotSize.Height;

				// call onResized handler
				var resizeCb = this.uiTable[ScriptHelpers.Name_OnScreenResized].ToCallable();
				if (resizeCb.IsNotNil)
				{
					// The script handler is called with width and height as its two arguments and
					// its results are discarded.
					this.scriptThread.SetStack(resizeCb, rotSize.Width, rotSize.Height);
					this.scriptThread.Call(2, 0);
				}

				// Menus receive the rotated size after the script handler has run.
				foreach (var menu in this.menus)
					menu.OnScreenResized(rotSize);

				this.isScreenSizeDirty = false;
			}

			// update time & input
			this.timer.Enabled = true;
			this.now += this.timer.GetDelta();
			foreach (var input in this.inputs)
				input.OnTick();

			// send a global Tick event to page
			var cb = uiTable[ScriptHelpers.Name_OnTick].ToCallable();
			if (cb.IsNotNil)
				this.scriptThread.Call(cb, 0, 0);

			// A menu may hide itself in its onUpdate; the menus above it then move down one place.
			for (int i = 0; i < this.menus.Count; i++)
			{
				var menu = this.menus.Items[i];
				menu.OnTick();
				// Example: with menus [A, B, C], if B hides itself at i = 1, C moves to index 1;
				// the mismatch triggers i-- and the loop's i++ revisits index 1, so C is still
				// ticked once. The bound check skips the comparison when the last menu removed
				// itself.
				if (i < this.menus.Count && this.menus.Items[i] != menu)
					i--;
			}
		}

		#region Lua Bindings
		void SetScriptBindings()
		{
			// Builds the script class hierarchy by linking each method table to its base: Item is
			// the root; Group and Drawable derive from it; Menu, Button, DragGroup and ClipGroup
			// from Group; Rectangle, Image, Text and Animatable from Drawable; Image2 from Image;
			// FlipBook and the skeleton tables through Animatable. The sound player table has no
			// base. A base must be built before the tables that link to it.
			this.mtItem = MethodTableToMetatable(Item.ConstructMethodTable(), null);
			this.mtGroup = MethodTableToMetatable(Group.ConstructMethodTable(), this.mtItem);
			this.mtMenu = MethodTableToMetatable(Menu.ConstructMethodTable(), this.mtGroup);
			this.mtDrawable = MethodTableToMetatable(Drawable.ConstructMethodTable(), this.mtItem);
			this.mtRectangle = MethodTableToMetatable(Rectangle.ConstructMethodTable(), this.mtDrawable);
			this.mtImage = MethodTableToMetatable(Image.ConstructMethodTable(), this.mtDrawable);
			this.mtImage2 = MethodTableToMetatable(Image2.ConstructMethodTable(), this.mtImage);
			this.mtText = MethodTableToMetatable(Text.ConstructMethodTable(), this.mtDrawable);
			this.mtAnimatable = MethodTableToMetatable(Animatable.ConstructMethodTable(), this.mtDrawable);
			this.mtFlipBook = MethodTableToMetatable(FlipBook.ConstructMethodTable(), this.mtAnimatable);
			this.mtAbstractSkeleton = MethodTableToMetatable(AbstractSkeleton.ConstructMethodTable(), this.mtAnimatable);
			this.mtSkeleton = MethodTableToMetatable(AbstractSkeleton.ConstructMethodTable(), this.mtAbstractSkeleton);
			this.mtMultiAnimSkeleton = MethodTableToMetatable(MultiAnimSkeleton.ConstructMethodTable(), this.mtAbstractSkeleton);
			this.mtButton = MethodTableToMetatable(Button.ConstructMethodTable(), this.mtGroup);
			this.mtDragGroup = MethodTableToMetatable(DragGroup.ConstructMethodTable(), this.mtGroup);
			this.mtClipGroup = MethodTableToMetatable(ClipGroup.ConstructMethodTable(), this.mtGroup);
			this.mtSoundPlayer = MethodTableToMetatable(SoundPlayer.ConstructMethodTable(), null);

			// Enum constants are stored as plain integers. Constructors sit at the top level of
			// this table, while the metatables with the same names sit in the metatables subtable.
			this.uiTable = new Table
			{
				// ui props
				{ Key_Context, new Value(this) },
				{ ScriptHelpers.Name_Now, new UserCallback(Script_Now) },
				{ ScriptHelpers.Name_Focus, new UserCallback(Script_Focus) },
				{ ScriptHelpers.Name_TranslateCoord, new UserCallback(Script_TranslateCoord) },

				// constants
				{ ScriptHelpers.Name_Blend, (int) BlendMode.Alpha },
				{ ScriptHelpers.Name_AlphaBlend, (int) BlendMode.PremultipliedAlpha },
				{ ScriptHelpers.Name_Solid, (int) BlendMode.Solid },
				{ ScriptHelpers.Name_Near, (int) TextAlignment.Near },
				{ ScriptHelpers.Name_Center, (int) TextAlignment.Center },
				{ ScriptHelpers.Name_Far, (int) TextAlignment.Far },
				{ ScriptHelpers.Name_Justified, (int) TextAlignment.Justified },
				{ ScriptHelpers.Name_None, (int) AnimationLoopingMode.None },
				{ ScriptHelpers.Name_Repeat, (int) AnimationLoopingMode.Repeat },
				{ ScriptHelpers.Name_Hold, (int) AnimationLoopingMode.Hold },
				{ ScriptHelpers.Name_PingPong, (int) AnimationLoopingMode.PingPong },
				{ ScriptHelpers.Name_ScreenWidth, this.screenSize.Width },
				{ ScriptHelpers.Name_ScreenHeight, this.screenSize.Height },

				// classes
				{ ScriptHelpers.Name___Metatables, new Table {
					{ ScriptHelpers.Name_Item, this.mtItem },
					{ ScriptHelpers.Name_Group, this.mtGroup },
					{ ScriptHelpers.Name_Menu, this.mtMenu },
					{ ScriptHelpers.Name_Drawable, this.mtDrawable },
					{ ScriptHelpers.Name_Rectangle, this.mtRectangle },
					{ ScriptHelpers.Name_Image, this.mtImage },
					{ ScriptHelpers.Name_Image2, this.mtImage2 },
					{ ScriptHelpers.Name_SkelAnim, this.mtSkeleton },
					{ ScriptHelpers.Name_SkelMultiAnim, this.mtMultiAnimSkeleton },
					{ ScriptHelpers.Name_Text, this.mtText },
					{ ScriptHelpers.Name_Button, this.mtButton },
					{ ScriptHelpers.Name_DragGroup, this.mtDragGroup },
					{ ScriptHelpers.Name_SoundPlayer, this.mtSoundPlayer }
				} },

				// ui.functions
				{ ScriptHelpers.Name_ExtendType, new UserCallback(Script_ExtendType) },
				{ ScriptHelpers.Name_Group, new UserCallback(Script_GroupCtor) },
				{ ScriptHelpers.Name_Menu, new UserCallback(Script_MenuCtor) },
				{ ScriptHelpers.Name_Rectangle, new UserCallback(Script_RectangleCtor) },
				{ ScriptHelpers.Name_Image, new UserCallback(Script_ImageCtor) },
				{ ScriptHelpers.Name_Image2, new UserCallback(Script_Image2Ctor) },
				{ ScriptHelpers.Name_FlipBook, new UserCallback(Script_FlipBookCtor) },
				{ ScriptHelpers.Name_SkelAnim, new UserCallback(Script_SkeletonCtor) },
				{ ScriptHelpers.Name_SkelMultiAnim, new UserCallback(Script_MultiSkelAnimCtor) },
				{ ScriptHelpers.Name_Text, new UserCallback(Script_TextCtor) },
				{ ScriptHelpers.Name_Button, new UserCallback(Script_ButtonCtor) },
				{ ScriptHelpers.Name_DragGroup, new UserCallback(Script_DragGroupCtor) },
				{ ScriptHelpers.Name_ClipGroup, new UserCallback(Script_ClipGroupCtor) },

				{ ScriptHelpers.Name_PlaySound, new UserCallback(Script_PlaySound) },
				{ ScriptHelpers.Name_SoundPlayer, new UserCallback(Script_SoundPlayerCtor) },

				{ ScriptHelpers.Name_LoadMenu, new UserCallback(Script_LoadMenu) },
				{ ScriptHelpers.Name_LoadMenuFromFile, new UserCallback(Script_LoadMenuFromFile) },

				{ ScriptHelpers.Name_HoldRef, new UserCallback(Script_HoldRef) },
				{ ScriptHelpers.Name_DropRef, new UserCallback(Script_DropRef) }
			};

			// Scripts reach everything above through this single global.
			this.scriptGlobals[ScriptHelpers.Name_UI] = this.uiTable;
		}

		static Table MethodTableToMetatable(Table methodTable, Table baseMetatable)
		{
			// Mutates and returns the same table: a lookup that misses on an object goes to
			// Script_MtIndexCb, and the base link, when given, is where that walk continues.
			methodTable[Literals.TagMethod_Index] = Script_MtIndexCb;
			if (baseMetatable != null)
				methodTable[Key_BaseMt] = baseMetatable;

			return methodTable;
		}

		static int Script_MtIndex(Henchmen.Lua.Thread l)
		{
			// Arguments are the object (1) and the key (2). The walk starts at the object's
			// metatable and follows Key_BaseMt links, so a method missing on Image2 is looked up
			// in the Image, Drawable and Item tables in turn. The first non-nil value wins; a
			// table without a base ends the walk with zero results, which Lua reads as nil.
			var key = l[2];
			var mt = MetatableHelpers.GetMetatable(l[1]);
			while (mt != null)
			{
				var val = mt[key];
				if (val.IsNotNil)
					return l.SetStack(val);

				mt = (Table) mt[Key_BaseMt];
			}

			return 0;
		}

		static int Script_ExtendType(Henchmen.Lua.Thread l)
		{
			// With one argument a fresh table is inserted before it, so extendType(base) creates a
			// new derived type and extendType(t, base) prepares an existing table t; both forms
			// return the prepared table.
			if (l.StackTop == 1)
				l.Insert(1, new Table());
			else if (l.StackTop != 2)
				throw new ArgumentException("extendType expects 2 arguments");

			var meta = (Table) l[1];
			var baseMeta = (Table) l[2];
			return l.SetStack(MethodTableToMetatable(meta, baseMeta));
		}

		int Script_Now(Henchmen.Lua.Thread l)
		{
			// Returns the seconds elapsed since Time.Zero as one number.
			l.Push((this.now - Time.Zero).TotalSeconds);
			return 1;
		}

		int Script_Focus(Henchmen.Lua.Thread l)
		{
			Item focus;
			// With an argument it sets focus through the FocusedItem setter, running its
			// callbacks, and returns it; with none it only returns the current focus.
			if (l.StackTop >= 1)
			{
				focus = (Item) (Table) l[1];
				this.FocusedItem = focus;
			}
			else
				focus = this.FocusedItem;

			return l.SetStack(focus);
		}

		int Script_TranslateCoord(Henchmen.Lua.Thread l)
		{
			PointF pt;
			pt.X = (float) l[1];
			pt.Y = (float) l[2];
			var src = (Item) (Table) l[3];
			var dst = (Item) (Table) l[4];
			// Arguments are x, y, the source item and the destination item; the converted point
			// comes back as two results.
			pt = TranslateCoord(pt, src, dst);

			return l.SetReturnValues(pt.X, pt.Y);
		}

		int Script_GroupCtor(Henchmen.Lua.Thread l)
		{ return l.SetStack(new Group(this)); }

		int Script_MenuCtor(Henchmen.Lua.Thread l)
		{ return l.SetStack(new Menu(this)); }

		int Script_RectangleCtor(Henchmen.Lua.Thread l)
		{ return l.SetStack(new Rectangle(this)); }

		int Script_ImageCtor(Henchmen.Lua.Thread l)
		{ return l.SetStack(new Image(this)); }

		int Script_Image2Ctor(Henchmen.Lua.Thread l)
		{ return l.SetStack(new Image2(this)); }

		int Script_FlipBookCtor(Henchmen.Lua.Thread l)
		{ return l.SetReturnValues(new FlipBook(this)); }

		int Script_SkeletonCtor(Henchmen.Lua.Thread l)
		{ return l.SetReturnValues(new Skeleton(this)); }

		int Script_MultiSkelAnimCtor(Henchmen.Lua.Thread l)
		{ return l.SetReturnValues(new MultiAnimSkeleton(this)); }

		int Script_TextCtor(Henchmen.Lua.Thread l)
		{ return l.SetStack(new Text(this)); }

		int Script_ButtonCtor(Henchmen.Lua.Thread l)
		{ return l.SetStack(new Button(this)); }

		int Script_DragGroupCtor(Henchmen.Lua.Thread l)
		{ return l.SetStack(new DragGroup(this)); }

		int Script_ClipGroupCtor(Henchmen.Lua.Thread l)
		{ return l.SetStack(new ClipGroup(this)); }

		int Script_PlaySound(Henchmen.Lua.Thread l)
		{
			// Volume defaults to 1 when only a name is passed; the result of PlaySound is not
			// returned to the script.
			var soundName = (LString) l[1];
			var volume = l.StackTop >= 2 ? (float) l[2] : 1f;

			PlaySound(soundName, volume);

			return 0;
		}

		int Script_SoundPlayerCtor(Henchmen.Lua.Thread l)
		{
			var soundName = (LString) l[1];

			// Whatever CreateSoundPlayer returns is handed to the script, including null when
			// resources, audio or the sound are missing.
			return l.SetReturnValues(CreateSoundPlayer(soundName));
		}

		int Script_LoadMenu(Henchmen.Lua.Thread l)
		{
			var fileName = (LString) l[1];
			// Unlike the file loader, a missing ResourceManager raises an error, while a name that
			// is not found yields nil.
			if (this.ResourceManager == null)
				throw new InvalidOperationException();

			var handle = this.ResourceManager.Find(fileName);
			if (handle == null)
				return l.SetNilReturnValue();

			return l.SetReturnValues(Menu.Load(this, handle));
		}

		int Script_LoadMenuFromFile(Henchmen.Lua.Thread l)
		{
			var path = (LString) l[1];

			try
			{
				// Only a missing file becomes nil; a missing FileSystem or a failure while loading
				// still raises to the script.
				var menu = this.LoadMenu(path.ToString());
				return l.SetStack(menu);
			}
			catch (FileNotFoundException)
			{
				return l.SetNilReturnValue();
			}
		}

		int Script_HoldRef(Henchmen.Lua.Thread l)
		{
			// Lets a script hold its own counted reference on an item; each HoldRef is balanced by
			// a DropRef.
			var item = (Item) (Table) l[1];
			item.AddRef();
			return 0;
		}

		int Script_DropRef(Henchmen.Lua.Thread l)
		{
			var item = (Item) (Table) l[1];
			item.Release();
			return 0;
		}
		#endregion

		#region Input provider management
		/// <summary>
		/// Registered providers are ticked in Tick, told of focus moves and item removals, and
		/// linked to this context while registered.
		/// </summary>
		internal SList<InputProvider> inputs = new SList<InputProvider>();

		public void AddInputProvider(InputProvider input)
		{
			if (input == null) throw new ArgumentNullException("input");

			// Duplicates are ignored, so a provider is not linked or ticked twice.
			if (this.inputs.Contains(input))
				return;

			this.inputs.Add(input);
			input.Link(this);
		}

		public bool RemoveInputProvider(InputProvider input)
		{
			if (!this.inputs.Remove(input))
				return false;

			// Only providers that were registered get unlinked.
			input.Link(null);
			return true;
		}
		#endregion

		#region Event focus management
		Item focusedItem;
		public Item FocusedItem
		{
			get { return this.focusedItem; }
			set
			{
				// Setting the same item again does nothing, so no lost and got focus pair fires.
				if (this.focusedItem == value)
					return;

				if (this.focusedItem != null)
				{
					var item = this.focusedItem;
					// The field is cleared before OnLostFocus runs, so code in that callback sees
					// no focused item rather than the one losing focus.
					this.focusedItem = null;
					item.OnLostFocus();
				}

				this.focusedItem = value;
				if (this.focusedItem != null)
					this.focusedItem.OnGotFocus();

				// Providers hear about the move after both focus callbacks, including a move to
				// null.
				foreach (var input in this.inputs)
					input.OnFocusMoved(this.focusedItem);
			}
		}

		internal void OnItemRemoved(Item item, Item oldParent)
		{
			// Removing an ancestor of the focused item also clears focus, since the focused item
			// leaves the tree with it.
			if (this.focusedItem != null && this.focusedItem.IsOrIsChildOf(item))
				FocusedItem = null;

			foreach (var input in this.inputs)
				input.OnItemRemoved(item, oldParent);

			// Clearing an in-progress route makes Route's loops stop, so a removed item stops
			// receiving the event.
			if (this.route.Contains(item))
				this.route.Clear();
		}
		#endregion

		#region Hit testing
		public Item HitTest(PointF pt)
		{
			// Each menu starts from a reset context at identity, so one menu's transforms do not
			// leak into the next.
			var ctx = default(HitTestContext);

			// Menus are probed top to bottom and the first hit wins.
			for (int i = this.menus.Count - 1; i >= 0; i--)
			{
				ctx.Reset(pt);

				var result = HitTest(this.menus.Items[i], ref ctx);
				if (result != null)
					return result;
			}

			return null;
		}

		Item HitTest(Item item, ref HitTestContext ctx)
		{
			// An item that is not hit tested hides its whole subtree as well.
			if (!item.IsHitTested)
				return null;

			// apply item transform
			Matrix3x3A transform;
			bool applyTransform = item.GetTransform(out transform);

			PointF localPoint = ctx.localPoint;
			if (applyTransform)
			{
				// The child's combined transform is parent times own. The old one is kept in
				// transform so it can be restored, and the screen point is mapped into the new
				// local space through the inverse.
				var childTransform = ctx.transform * transform;
				transform = ctx.transform;
				ctx.transform = childTransform;

				localPoint = ctx.localPoint;

				var invChildTransform = childTransform.Inverse();
				ctx.localPoint = invChildTransform.MulPoint(ctx.screenPoint);
			}

			// check children first
			if (item.HasChildren)
			{
				// check if clipgroup
				bool isOutsideClip = false;
				var group = item as ClipGroup;
				if (group != null)
					isOutsideClip = !group.ClipRect.Contains(ctx.localPoint);

				// check children
				if (!isOutsideClip)
				{
					for (int i = 0; ; i++)
					{
						// Children are visited topmost first, the reverse of drawing order, so the
						// child drawn last is hit first.
						var child = item.GetChild(i, StackOrder.TopDown);
						if (child == null)
							break;

						var result = HitTest(child, ref ctx);
						if (result != null)
							return result;
					}
				}
			}

			// check this item
			if (item.HitTest(ctx.localPoint, ctx.screenPoint))
				return item;

			// no match: unwind
			if (applyTransform)
			{
				// Restores the parent's state so siblings tested after this item use the parent's
				// space; on a hit this is skipped because the context is then discarded.
				ctx.localPoint = localPoint;
				ctx.transform = transform;
			}

			return null;
		}
		#endregion

		#region Event management
		/// <summary>
		/// Scratch lists: route holds the path of an in-progress Route and doubles as a busy
		/// marker, raise is reused by Raise and TranslateCoord, and routeMtxs and routeInvMtxs run
		/// parallel to route.
		/// </summary>
		SList<Item>
			route = new SList<Item>(),
			raise = new SList<Item>();
		SList<Matrix3x3A>
			routeMtxs = new SList<Matrix3x3A>(),
			routeInvMtxs = new SList<Matrix3x3A>();

		public void Raise(InputEvent ev, Item target, Time timeStamp)
		{
			if (ev == null) throw new ArgumentNullException("ev");
			// A null target is a silent no-op, unlike a null event.
			if (target == null) return;

			// raise event on item
			BuildRoute(target, ref this.raise);
			Matrix3x3A transform, invTransform;
			// Only the target's final transform is needed, so the scratch list is cleared at once
			// and stays free for reuse.
			GetFinalRouteTransform(ref this.raise, out transform, out invTransform);
			this.raise.Clear();

			ev.Target = target;
			ev.TimeStamp = timeStamp;
			// The handled flag is reset so state from an earlier dispatch of the same event object
			// does not carry over.
			ev.IsHandled = false;

			ev.Transform(ref transform, ref invTransform);
			// Raise delivers to the target alone; its ancestors get neither preview nor handle
			// calls.
			target.HandleEvent(ev);
		}

		public void Raise(InputEvent ev, Item target)
		{ Raise(ev, target, this.now); }

		public void Route(InputEvent ev, Item target, Time timeStamp)
		{
			if (ev == null) throw new ArgumentNullException("ev");
			if (target == null) return;

			// A non-empty route means a Route is already under way, for example when a handler
			// routes another event; nesting would overwrite the shared lists.
			if (this.route.Count != 0)
				throw new InvalidOperationException("Can't recursively call Route.");

			// preview up the route
			BuildRoute(target, ref this.route);
			BuildRouteTransforms();

			ev.Target = target;
			ev.TimeStamp = timeStamp;
			ev.IsHandled = false;

			// The preview phase runs from root to target, each item seeing the event in its own
			// combined space: with route [menu, group, button] the menu previews first.
			for (int i = 0; i < this.route.Count; i++)
			{
				ev.Transform(ref this.routeMtxs.Items[i], ref this.routeInvMtxs.Items[i]);
				this.route[i].PreviewEvent(ev);
			}

			// bubble back down the route
			if (this.route.Count != 0)
				this.route[this.route.Count - 1].HandleEvent(ev);
			// The bubble phase runs from the target's parent back to the root, and the Count check
			// ends it early if a handler removed an item on the route.
			for (int i = this.route.Count - 2; i >= 0 && this.route.Count != 0; i--)
			{
				ev.Transform(ref this.routeMtxs.Items[i], ref this.routeInvMtxs.Items[i]);
				this.route[i].HandleEvent(ev);
			}

			// An empty route marks the router idle again.
			this.route.Clear();
		}

		public void Route(InputEvent ev, Item target)
		{ Route(ev, target, this.now); }

		static void BuildRoute(Item target, ref SList<Item> route)
		{
			// create path from item to top-level menu
			route.Clear();
			for (Item i = target; i != null; i = i.Parent)
				route.Add(i);
			// After reversing, index 0 is the topmost ancestor and the last entry is the target.
			route.Reverse();
		}

		void BuildRouteTransforms()
		{
			// Resizes the matrix lists to match the route; an empty route leaves them empty and
			// returns.
			this.routeMtxs.AdjustCount(this.route.Count);
			this.routeInvMtxs.AdjustCount(this.route.Count);
			if (this.route.Count == 0)
				return;

			var items = this.route.Items;
			var mtxs = this.routeMtxs.Items;
			var iMtxs = this.routeInvMtxs.Items;

			// root
			if (items[0].GetTransform(out mtxs[0]))
				Matrix3x3A.Invert(ref mtxs[0], out iMtxs[0]);
			else
				iMtxs[0] = Matrix3x3A.Identity;

			// cascade
			for (int i = 1; i < this.route.Count; i++)
			{
				// Each entry is the product of all ancestor transforms and the item's own; an item
				// without its own transform reuses its parent's matrices and skips an inversion.
				// With a menu translated by (10, 0) and a child scaled by 2, the child's entry is
				// translate times scale.
				Matrix3x3A itemMtx;
				if (items[i].GetTransform(out itemMtx))
				{
					mtxs[i] = mtxs[i - 1] * itemMtx;
					Matrix3x3A.Invert(ref mtxs[i], out iMtxs[i]);
				}
				else
				{
					mtxs[i] = mtxs[i - 1];
					iMtxs[i] = iMtxs[i - 1];
				}
			}
		}

		static void GetFinalRouteTransform(ref SList<Item> route, out Matrix3x3A transform, out Matrix3x3A inverseTransform)
		{
			// An empty route yields identity for both, so callers need no special case.
			if (route.Count == 0)
			{
				transform = Matrix3x3A.Identity;
				inverseTransform = Matrix3x3A.Identity;
				return;
			}

			Matrix3x3A mtx;

			// root
			route[0].GetTransform(out mtx);

			// cascade
			for (int i = 1; i < route.Count; i++)
			{
				// The root's transform is taken whatever GetTransform reports, while lower items
				// contribute only when they have one; the inverse is computed once at the end.
				Matrix3x3A itemMtx;
				if (route[i].GetTransform(out itemMtx))
					mtx *= itemMtx;
			}

			transform = mtx;
			Matrix3x3A.Invert(ref mtx, out inverseTransform);
		}

		public PointF TranslateCoord(PointF pt, Item srcSpace, Item dstSpace)
		{
			// Source space to screen: multiply by the source's combined transform. A null source
			// means the point is already in screen coordinates.
			if (srcSpace != null)
			{
				BuildRoute(srcSpace, ref this.raise);
				Matrix3x3A transform, invTransform;
				GetFinalRouteTransform(ref this.raise, out transform, out invTransform);
				this.raise.Clear();
				pt = transform.MulPoint(pt);
			}

			// Screen to destination space through the inverse. A null destination leaves screen
			// coordinates, so TranslateCoord(pt, item, null) gives the screen position of a point
			// in item space.
			if (dstSpace != null)
			{
				BuildRoute(dstSpace, ref this.raise);
				Matrix3x3A transform, invTransform;
				GetFinalRouteTransform(ref this.raise, out transform, out invTransform);
				this.raise.Clear();
				pt = invTransform.MulPoint(pt);
			}

			return pt;
		}
		#endregion

		#region Render backend
		void InitRenderBackend()
		{
		}

		void ShutdownRenderBackend()
		{
		}
		#endregion

		#region Render
		void InitRender()
		{
			this.InitRenderBackend();
		}

		TriBatch batch;
		public TriBatch TriBatch
		{
			get { return this.batch; }
			set { this.batch = value; }
		}

		/// <summary>
		/// One layout object shared by drawing and measuring; each use fills it through
		/// PrepareTextLayout and clears it when done.
		/// </summary>
		TextLayout textLayout = new TextLayout();

		public void Render()
		{
			if (this.batch == null)
				return;
			// Batch state is reset every frame so settings left by the previous frame's last item
			// do not affect the first one drawn.
			this.batch.ScreenSize = this.screenSize;
			this.batch.BlendMode = Cobalt.Render.BlendMode.Solid;
			this.batch.Texture = null;
			this.batch.Begin();

			ItemRenderState rs = default(ItemRenderState);
			Matrix3x3A transform;
			// Rotate90 uses a fixed matrix that depends on the unrotated height; other rotations
			// draw untransformed.
			switch (this.screenRotation)
			{
				case ScreenRotation.Rotate90:
					transform = new Matrix3x3A(0, 1, 0, -1, 0, this.screenSize.Height);
					break;

				default:
				transform = Matrix3x3A.Identity;
				break;
			}

			// draw items
			foreach (var menu in this.menus)
			{
				// Each menu starts from the rotation transform and an opaque white tint, so tint
				// and transform do not carry between menus.
				rs.Transform = transform;
				rs.Tint = new Rgba(255, 255, 255, 255);

				DrawItem(menu, ref rs);
			}

			this.batch.End();
		}

		private struct HitTestContext
		{
			/// <summary>
			/// screenPoint stays fixed during a walk, while localPoint and transform track the item
			/// being tested.
			/// </summary>
			public PointF screenPoint, localPoint;
			public Matrix3x3A transform;

			public void Reset(PointF screenPoint)
			{
				this.transform = Matrix3x3A.Identity;
				this.screenPoint = screenPoint;
				this.localPoint = screenPoint;
			}
		}

		private struct ItemRenderState
		{
			public Matrix3x3A Transform;
			public Rgba Tint;

			/// <summary>
			/// Alpha-blended colours are converted to premultiplied form before being multiplied by
			/// the accumulated tint, which is kept premultiplied; other modes multiply the colour
			/// as given.
			/// </summary>
			public Rgba MulTint(Rgba cl, BlendMode mode)
			{
				if (mode == BlendMode.Alpha)
					cl = Helpers.RgbaToPRgba(cl);
				return Helpers.MulRgba(Tint, cl);
			}
		}

		void DrawItem(Item item, ref ItemRenderState rs)
		{
			if (!item.IsVisible)
				return;

			// apply item transform
			var parentRs = rs;
			Matrix3x3A mtx;
			bool isTransformed = item.GetTransform(out mtx);
			// A root is always pushed to the batch so the rotation transform set in Render is in
			// effect for the menu; untransformed children reuse the batch transform an ancestor
			// already set.
			if (isTransformed || item.Parent == null)
			{
				Matrix3x3A.Postmultiply(ref rs.Transform, ref mtx);
				this.batch.SetTransform(ref rs.Transform);
			}

			// render item
			if (item.IsDrawable)
				DrawDrawableItem(item, ref rs, ref parentRs);

			// render children
			if (item.HasChildren)
			{
				bool skipChildren = false;

				// set up clip group
				var group = item as ClipGroup;
				if (group != null)
				{
					var clip = group.ClipRect;
					// Clip corners go through the current transform, are snapped outward to whole
					// pixels and normalized, so a transform that swaps corners still gives a
					// positive rect. A clip with zero or negative size turns clipping off and the
					// children draw unclipped.
					if (clip.Width > 0 && clip.Height > 0)
					{
						var globalTopLeft = rs.Transform.MulPoint(clip.TopLeft);
						var globalBottomRight = rs.Transform.MulPoint(clip.BottomRight);
						var globalR = Cobalt.Rectangle.FromTLBR(Point.Floor(globalTopLeft), Point.Ceiling(globalBottomRight));
						globalR.Normalize();

						if (group.DoScissor)
						{
							// Scissoring pushes the rect and reads the batch's current clip back,
							// so emptiness is judged on the rect the batch will use.
							this.batch.PushClipRect(globalR);
							globalR = this.batch.GetClipRect().Value;
						}
						else
						{
							// Without scissoring the rect only decides visibility: it is cut to
							// the batch clip, or to the whole screen when none is set, and nothing
							// is pushed.
							var batchClip = this.batch.GetClipRect() ?? new Cobalt.Rectangle(0, 0, this.screenSize);
							globalR.ClipTo(batchClip);
						}

						// Fully clipped children are skipped, but a pushed clip rect is still
						// popped below.
						if (globalR.Width == 0 || globalR.Height == 0)
							skipChildren = true;
					}
					else
						group = null;
				}

				if (!skipChildren)
				{
					// draw children
					rs.Tint = Helpers.MulRgba(rs.Tint, Helpers.RgbaToPRgba(item.Tint));

					// Children draw bottom to top, each inheriting the tint multiplied by this
					// item's premultiplied tint.
					for (int i = 0; ; i++)
					{
						var child = item.GetChild(i, StackOrder.BottomUp);
						if (child == null)
							break;
						DrawItem(child, ref rs);
					}
				}

				// remove scission
				if (group != null && group.DoScissor)
					this.batch.PopClipRect();
			}

			// cascade transform
			rs = parentRs;
			// Only an item that changed the batch transform restores it; a root without its own
			// transform leaves the rotation transform in place, and the next menu sets it again.
			if (isTransformed)
				this.batch.SetTransform(ref rs.Transform);
		}


		void DrawDrawableItem(Item item, ref ItemRenderState rs, ref ItemRenderState parentRs)
		{
			// Each branch returns, so an item is drawn by at most one branch; Image2 is handled
			// inside the Image branch.
			var rect = item as Rectangle;
			if (rect != null)
			{
				this.batch.Texture = null;
				// The texture is cleared so the rectangle draws as flat colour.
				this.batch.BlendMode = (Cobalt.Render.BlendMode) rect.BlendMode;
				this.batch.DrawRect(
					new RectangleF(0, 0, rect.Size),
					default(RectangleF),
					rs.MulTint(item.Tint, rect.BlendMode));
				return;
			}

			var image = item as Image;
			if (image != null)
			{
				var img2 = image as Image2;
				if (img2 != null)
				{
					// examine sprite
					var spr = img2.Sprite;
					if (spr == null)
						return;

					var sprSize = spr.Size;
					var srcRect = img2.SourceRect;
					// A negative source origin draws nothing; a negative source width or height
					// means the full sprite size, and a negative draw size means the source size.
					// For a 64x32 sprite with source (0, 0, -1, -1) and draw size (-1, 100), the
					// whole sprite is drawn 64 wide and 100 tall.
					if (srcRect.X < 0 || srcRect.Y < 0)
						return;

					if (srcRect.Width < 0)
						srcRect.Width = sprSize.Width;
					if (srcRect.Height < 0)
						srcRect.Height = sprSize.Height;

					var dstSize = img2.DrawSize;
					if (dstSize.Width < 0)
						dstSize.Width = srcRect.Width;
					if (dstSize.Height < 0)
						dstSize.Height = srcRect.Height;

					// render sprite
					this.batch.BlendMode = (Cobalt.Render.BlendMode) img2.BlendMode;
					DrawSprite(spr, srcRect, new RectangleF(0, 0, dstSize), rs.MulTint(item.Tint, img2.BlendMode));
				}
				else
				{
					var spr = image.Sprite;
					if (spr == null)
						return;

					this.batch.BlendMode = (Cobalt.Render.BlendMode) image.BlendMode;
					DrawSprite(spr, rs.MulTint(item.Tint, image.BlendMode));
				}
				return;
			}

			var skeleton = item as AbstractSkeleton;
			if ((skeleton != null))
			{
				// Playback is advanced at draw time, so a skeleton that is not visible is not
				// advanced here.
				skeleton.UpdatePlaybackState();

				var regularSkel = skeleton as Skeleton;
				if (regularSkel != null && !regularSkel.hasAnimation)
					return;

				// With interjected children the skeleton only updates their transforms and the
				// children draw the slot ranges between them; a childless skeleton draws all slots
				// at once.
				if (skeleton.SourceSkeleton != null)
				{
					if (skeleton.HasChildren)
						skeleton.UpdateInterjectedGroupTransforms();
					else
						DrawSkeleton(skeleton, 0, int.MaxValue, ref rs);
				}
				return;
			}

			var interject = item as AbstractSkeleton.InterjectedGroup;
			if ((interject != null))
			{
				// The group draws its parent's slots from PrevSlotIndex to SlotIndex with the
				// parent's render state, then restores its own transform so its children draw in
				// group space.
				var parent = (AbstractSkeleton) interject.Parent;
				var parentSkel = parent as Skeleton;
				if (parentSkel == null || parentSkel.hasAnimation)
				{
					this.batch.SetTransform(ref parentRs.Transform);
					DrawSkeleton(parent, interject.PrevSlotIndex, interject.SlotIndex, ref parentRs);
					this.batch.SetTransform(ref rs.Transform);
				}
				return;
			}

			var fb = item as FlipBook;
			if (fb != null)
			{
				if (fb.Source != null)
					DrawFlipBook(fb, ref rs);
				return;
			}

			var text = item as Text;
			if (text != null)
			{
				DrawText(text, ref rs);
				return;
			}
		}

		void DrawFlipBook(FlipBook book, ref ItemRenderState rs)
		{
			book.UpdatePlaybackState();

			// figure out which sprite to use
			var spriteSet = book.Source;
			var anim = Helpers.FindFlipBook(spriteSet, book.currentAnimationName);
			if (anim == null)
				return;

			// The frame index is elapsed ticks divided by frame ticks, clamped to the animation:
			// at 250 ms with 100 ms frames it is frame 2, and past the end the last frame holds.
			// An animation with no frames clamps to -1 and is skipped.
			long frameNum = book.CurrentPlaybackTime.Ticks / anim.FrameDuration.Ticks;
			if (frameNum < 0)
				frameNum = 0;
			if (frameNum >= anim.NumFrames)
				frameNum = anim.NumFrames - 1;
			if (frameNum < 0)
				return;
			var spr = anim[(int) frameNum];

			// render it
			this.batch.BlendMode = Cobalt.Render.BlendMode.PremultipliedAlpha;
			DrawSprite(spr, rs.MulTint(book.Tint, BlendMode.PremultipliedAlpha));
		}

		void DrawSkeleton(AbstractSkeleton skel, int firstSlot, int lastSlot, ref ItemRenderState rs)
		{
			var spriteSet = skel.SourceSprites;
			var pose = skel.pose;
			// A missing sprite set or pose draws nothing.
			if (spriteSet == null || pose == null)
				return;

			this.batch.BlendMode = Cobalt.Render.BlendMode.PremultipliedAlpha;

			// render skeleton
			var drawOrder = pose.DrawOrder;
			var slots = pose.SlotStates;
			// The upper bound is inclusive and clamped, so int.MaxValue means through the last
			// slot in draw order.
			if (lastSlot >= drawOrder.Length)
				lastSlot = drawOrder.Length - 1;

			var doCulling = skel.EnablePieceCulling;
			var clipBR = default(PointF);
			var clipTL = default(PointF);
			if (doCulling)
			{
				// Culling compares against the batch's current clip, or the whole screen when none
				// is set.
				var batchClipR = this.batch.GetClipRect() ?? new Cobalt.Rectangle(0, 0, screenSize);
				var batchClip = (RectangleF) batchClipR;
				clipTL = batchClip.TopLeft;
				clipBR = batchClip.BottomRight;
			}

			var origTransform = this.batch.Transform;
			var flipY = new Matrix3x3A(
					1, 0, 0,
					0, -1, 0
				);
			// The Y flip is applied ahead of every slot matrix, so slot coordinates are drawn with
			// their Y axis inverted.
			var objTransform = origTransform * flipY;
			var objColor = rs.MulTint(skel.Tint, BlendMode.PremultipliedAlpha);
			for (int i = firstSlot; i <= lastSlot; i++)
			{
				var slotI = drawOrder[i];
				var slot = slots[slotI];

				// substitute sprite names
				var imgName = slot.ImageName;
				// Empty slots are skipped; a remapping may also map a name to nil, which hides
				// that slot.
				if (imgName.IsNil)
					continue;

				LString substName;
				if (skel.spriteRemappings != null)
				{
					if (skel.spriteRemappings.TryGetValue(slot.ImageName, out substName))
						imgName = substName;
					if (imgName.IsNil)
						continue;
				}

				// find sprite
				var spr = Helpers.FindSprite(spriteSet, imgName);
				// Names with no sprite in the set are skipped.
				if (spr == null)
					continue;

				// get mtx
				var sprMtx = objTransform * slot.Matrix;

				// do culling
				if (doCulling)
				{
					if (spr.rects.Length > 4)  // sprites with at most two pieces are not culled
					{
						// Compute transformed bounding rectangle
						var size = spr.Size;
						// Scales the matrix columns by the sprite size, so the four corners are
						// the translation plus combinations of those columns, and their min and
						// max give the screen-space bounding box: a 10x10 sprite at scale 1
						// translated to (100, 50) spans 100 to 110 and 50 to 60.
						float sx = size.Width, sy = size.Height;
						float a = sprMtx.M11 * sx, b = sprMtx.M21 * sx,
							c = sprMtx.M12 * sy, d = sprMtx.M22 * sy,
							tx = sprMtx.M13, ty = sprMtx.M23;
						// TL: [0, 0] -> [tx, ty]
						float atx = tx, aty = ty;
						// TR: [sx, 0] -> [tx + a, ty + b]
						float btx = tx + a, bty = ty + b;
						// BL: [0, sy] -> [tx + c, ty + d]
						float ctx = tx + c, cty = ty + d;
						// BR: [sx, sy] -> [tx + a + c, ty + b + d]
						float dtx = btx + c, dty = bty + d;

						float minX, maxX;
						if (atx < btx)
						{
							minX = atx;
							maxX = btx;
						}
						else
						{
							minX = btx;
							maxX = atx;
						}

						if (ctx < minX)
							minX = ctx;
						else if (ctx > maxX)
							maxX = ctx;
						if (dtx < minX)
							minX = dtx;
						else if (dtx > maxX)
							maxX = dtx;

						float minY, maxY;
						if (aty < bty)
						{
							minY = aty;
							maxY = bty;
						}
						else
						{
							minY = bty;
							maxY = aty;
						}

						if (cty < minY)
							minY = cty;
						else if (cty > maxY)
							maxY = cty;
						if (dty < minY)
							minY = dty;
						else if (dty > maxY)
							maxY = dty;

						// Check if we're out of range
						if (maxX < clipTL.X || minX > clipBR.X ||
							maxY < clipTL.Y || minY > clipBR.Y)
						{
							// A piece is skipped only when its box lies fully outside the clip on
							// one axis; partial overlap still draws.
							continue;
						}
					}
				}

				// draw image
				this.batch.SetTransform(ref sprMtx);
				// Each slot's colour is multiplied by the skeleton's tinted colour.
				DrawSprite(spr, Helpers.MulRgba(slot.Color, objColor));
			}

			// Restores the transform that was set before the loop, so later items are unaffected
			// by slot matrices.
			this.batch.SetTransform(ref origTransform);
		}

		void DrawText(Text text, ref ItemRenderState rs)
		{
			// setup layout
			if (!PrepareTextLayout(text))
				return;

			// special reveal behavior
			int nReveal = -1;
			float revealFrac = 1;
			// With 10 characters and RevealFraction 0.35, revealCount is 3.5, so glyphs 0 to 2
			// draw fully, glyph 3 at half strength and the rest not at all. A fraction of 1 or
			// more leaves nReveal at -1, meaning no limit.
			if (text.RevealFraction < 1)
			{
				var charCount = this.textLayout.GetCharacterCount();
				float revealCount = charCount * text.RevealFraction;
				nReveal = (int) revealCount;
				revealFrac = revealCount - nReveal;
			}

			// do actual text rendering
			this.batch.BlendMode = Cobalt.Render.BlendMode.PremultipliedAlpha;
			var color = rs.MulTint(text.Tint, BlendMode.PremultipliedAlpha);
			// Text without layer definitions draws font layer 0 once; otherwise each defined layer
			// draws in list order with its own tint over the item colour, skipping layer indexes
			// the font does not have.
			if (text.layers.Count == 0)
				RenderTextLayer(0, color, nReveal, revealFrac, text.HasFocus);
			else
			{
				var font = this.textLayout.Font;
				for (int i = 0; i < text.layers.Count; i++)
				{
					var layerDef = text.layers.Items[i];
					if (layerDef.LayerIndex < 0 || layerDef.LayerIndex >= font.NumLayers)
						continue;
					RenderTextLayer(layerDef.LayerIndex,
						Helpers.MulRgba(color, Helpers.RgbaToPRgba(layerDef.Tint)),
						nReveal, revealFrac,
						text.HasFocus);
				}
			}

			// The shared layout is cleared after drawing so MeasureText and the next text item
			// start empty.
			this.textLayout.Clear();
		}

		void RenderTextLayer(int layerNum, Rgba tint, int nReveal, float revealFrac, bool drawCaret)
		{
			textLayout.FontLayer = layerNum;
			// Each layer restarts glyph iteration, so the same layout is replayed per layer.
			textLayout.BeginGlyphLayout(-1);

			TextLayout.Glyph glyph;
			while (textLayout.LayoutNextGlyph(out glyph))
			{
				if (glyph.Type == TextLayout.GlyphType.Null)
					continue;

				// special cases
				float mod;
				if (glyph.Type == TextLayout.GlyphType.Caret)
				{
					if (!drawCaret)
						continue;

					// The caret pulses between 0.2 and 1.0 strength, one cycle about every 1.05
					// seconds of CurrentTime.
					mod = 0.6f + 0.4f * (float) Math.Sin((now - Time.Zero).TotalSeconds * 6);
				}
				else if (nReveal != -1)
				{
					// Returning ends the whole layer at the first glyph past the reveal point; the
					// caret branch comes first, so the caret ignores reveal.
					if (glyph.Index > nReveal)
						return;
					// Index nReveal is the partially revealed glyph; glyphs after it end this
					// layer.
					mod = (glyph.Index == nReveal) ? revealFrac : 1;
				}
				else
					mod = 1;

				// draw modified glyph
				var cl = Helpers.MulRgba(glyph.Color, tint);
				if (mod != 1)
				{
					byte p;
					// Strength is clamped and rounded to a byte, so 0.5 gives 128. All four
					// channels scale together, which fades a premultiplied colour evenly.
					if (mod >= 1)
						p = 255;
					else if (mod <= 0)
						p = 0;
					else
						p = (byte) (mod * 255 + 0.5f);
					cl = Helpers.MulRgba(cl, new Rgba(p, p, p, p));
				}

				// The caret is a flat rectangle with no sheet rect; glyphs set their sheet as
				// texture and draw their sheet rect.
				if (glyph.Type == TextLayout.GlyphType.Caret)
				{
					// draw caret
					batch.DrawRect(glyph.DestRect, default(RectangleF), cl);
				}
				else
				{
					// draw glyph
					batch.Texture = glyph.Sheet;
					batch.DrawRect(glyph.DestRect, glyph.SheetRect, cl);
				}
			}
		}

		internal RectangleF MeasureText(Text text)
		{
			// Returns an empty rect when there is nothing to lay out; otherwise the bounds are
			// read and the shared layout cleared.
			if (!PrepareTextLayout(text))
				return default(RectangleF);

			var bounds = this.textLayout.GetLayoutBounds();
			this.textLayout.Clear();
			return bounds;
		}

		bool PrepareTextLayout(Text text)
		{
			var font = text.Font;
			if (font == null)
				return false;

			var str = text.String;
			// Returns false for no font, a nil or empty string, or a layout with zero lines, so
			// callers skip drawing.
			if (str.IsNil || str.Length == 0)
				return false;

			var rect = text.ClipSize;
			this.textLayout.Font = font;
			this.textLayout.FontSize = text.TextSize;
			// A negative clip dimension turns clipping off on that axis and is then passed as 0.
			this.textLayout.HorizontalClipping = rect.Width >= 0;
			this.textLayout.VerticalClipping = rect.Height >= 0;
			this.textLayout.HorizontalPlacement = (TextPlacement) text.HorizontalAlignment;
			this.textLayout.VerticalPlacement = (TextPlacement) text.VerticalAlignment;

			if (rect.Width < 0)
				rect.Width = 0;
			if (rect.Height < 0)
				rect.Height = 0;

			byte[] buffer;
			int bufferOffset, bufferLength;
			// Lays out the string's raw byte buffer in place, with no line or character limits.
			str.UnsafeGetDataBuffer(out buffer, out bufferOffset, out bufferLength);
			int numLines = this.textLayout.LayoutLines(
				buffer, bufferOffset, bufferLength,
				new Cobalt.Rectangle(0, 0, rect),
				int.MaxValue, int.MaxValue);
			return numLines != 0;
		}

		void DrawSprite(Sprite spr, Rgba cl)
		{
			if (spr.sheet == null)
				return;

			// Sprites with a mesh of at most 2048 vertices and 1536 indices draw as a mesh; all
			// others draw their quad pieces.
			if (spr.MeshVerts != null && spr.MeshIndices != null &&
				spr.MeshVerts.Length <= 2048 && spr.MeshIndices.Length <= 1536)
			{
				DrawSpriteMesh(spr, cl);
				return;
			}

			this.batch.Texture = spr.sheet;

			var v = default(TriBatch.Vertex);
			v.Cl = cl;

			// rects holds pairs: a UV rect followed by a position rect, one quad per pair.
			var rects = spr.rects;
			for (int i = 0; i < rects.Length; )
			{
				// Asks for room for all remaining quads, counting vertices and triangles; the
				// batch may grant less, and the loop writes what fits and repeats. 10 rects are 5
				// quads asking for 20 vertices and 10 triangles; if 12 vertices are granted, 3
				// quads are written and the next pass handles the other 2.
				var nQuads = (rects.Length - i) / 2;
				var estVerts = nQuads * 4;
				var estIndices = nQuads * 2;
				TriBatch.Vertex[] verts;
				int vertWriteI;
				ushort[] indices;
				int indexWriteI;
				batch.GetBuffer(ref estVerts, ref estIndices,
					out verts, out vertWriteI, out indices, out indexWriteI);
				if (nQuads > estVerts / 4)
					nQuads = estVerts / 4;
				if (nQuads > estIndices / 2)
					nQuads = estIndices / 2;

				int endI = i + nQuads * 2;
				// Vertex numbers restart at 0 for each chunk, so indices count from this chunk's
				// first written vertex.
				int vI = 0;
				for (; i < endI; i += 2)
				{
					var uvRect = rects[i + 0];
					var posRect = rects[i + 1];
					v.Pos.X = posRect.X;  // tl
					v.Pos.Y = posRect.Y;
					v.Uv.X = uvRect.X;  v.Uv.Y = uvRect.Y;
					verts[vertWriteI++] = v;

					v.Pos.X = posRect.X + posRect.Width;  // tr
					v.Uv.X = uvRect.X + uvRect.Width;  // tr
					verts[vertWriteI++] = v;

					v.Pos.Y = posRect.Y + posRect.Height;  // br
					v.Uv.Y = uvRect.Y + uvRect.Height;  // br
					verts[vertWriteI++] = v;

					v.Pos.X = posRect.X;  // bl
					v.Uv.X = uvRect.X;  // bl
					verts[vertWriteI++] = v;

					// Corners are written tl, tr, br, bl, so the triangles (bl, br, tl) and (br,
					// tr, tl) cover the quad.
					indices[indexWriteI++] = (ushort) (vI + 3);
					indices[indexWriteI++] = (ushort) (vI + 2);
					indices[indexWriteI++] = (ushort) (vI + 0);
					indices[indexWriteI++] = (ushort) (vI + 2);
					indices[indexWriteI++] = (ushort) (vI + 1);
					indices[indexWriteI++] = (ushort) (vI + 0);
					vI += 4;
				}

				// Releases with the counts the batch actually granted.
				batch.ReleaseBuffer(estVerts, estIndices);
			}
		}

		void DrawSpriteMesh(Sprite spr, Rgba cl)
		{
			if (spr.sheet == null)
				return;

			this.batch.Texture = spr.sheet;

			var verts = spr.MeshVerts;
			var indices = spr.MeshIndices;
			var vertTemp = default(TriBatch.Vertex);
			vertTemp.Cl = cl;

			TriBatch.Vertex[] vertDest;
			int vertWriteI;
			ushort[] indexDest;
			int indexWriteI;
			// The second count is triangles, a third of the index count, matching the quad path's
			// use of two per quad.
			batch.GetBuffer(verts.Length, indices.Length / 3,
				out vertDest, out vertWriteI, out indexDest, out indexWriteI);

			for (int i = 0; i < verts.Length; i++)
			{
				var vert = verts[i];
				vertTemp.Pos.X = vert.X;
				vertTemp.Pos.Y = vert.Y;
				vertTemp.Uv.X = vert.U;
				vertTemp.Uv.Y = vert.V;
				vertDest[vertWriteI++] = vertTemp;
			}

			// BlockCopy works in bytes, so offset and length are doubled for 2-byte ushort
			// indices; the indices are copied unchanged.
			Buffer.BlockCopy(indices, 0, indexDest, indexWriteI * 2, indices.Length * 2);

			batch.ReleaseBuffer(verts.Length, indices.Length / 3);
		}

		void DrawSprite(Sprite spr, Cobalt.Rectangle srcRect, RectangleF dstRect, Rgba cl)
		{
			var sprSize = spr.Size;
			// A whole sprite at natural size takes the plain path.
			if (dstRect.Width == sprSize.Width && dstRect.Height == sprSize.Height &&
				srcRect.X == 0 && srcRect.Y == 0 &&
				srcRect.Width == sprSize.Width && srcRect.Height == sprSize.Height)
			{
				DrawSprite(spr, cl);
				return;
			}

			// Scale maps source pixels to destination units.
			float xscale = dstRect.Width / srcRect.Width,
				yscale = dstRect.Height / srcRect.Height;
			this.batch.Texture = spr.sheet;
			var rects = spr.rects;
			for (int j = 0; j < rects.Length; j += 2)
			{
				var uvRect = rects[j + 0];
				var posRect = rects[j + 1];

				// Each piece's position rect, in sprite pixels, is cut to the source rect and the
				// UV rect shrinks in the same proportion. Source (0, 0, 32, 32) drawn 64x64 gives
				// scale 2; a piece at (16, 16, 32, 32) clips to (16, 16, 16, 16), keeps the first
				// half of its UV width and height, and lands at (32, 32, 32, 32).
				var posRectI = new Cobalt.Rectangle((int) posRect.X, (int) posRect.Y, (int) posRect.Width, (int) posRect.Height);
				var clippedPosRectI = posRectI;
				clippedPosRectI.ClipTo(srcRect);
				if (clippedPosRectI.Width == 0 || clippedPosRectI.Height == 0)
					continue;

				var clippedUvRect = new RectangleF(
					uvRect.X + (float) uvRect.Width * (clippedPosRectI.X - posRectI.X) / posRectI.Width,
					uvRect.Y + (float) uvRect.Height * (clippedPosRectI.Y - posRectI.Y) / posRectI.Height,
					(float) uvRect.Width * clippedPosRectI.Width / posRectI.Width,
					(float) uvRect.Height * clippedPosRectI.Height / posRectI.Height
				);
				var finalRect = new RectangleF(
					dstRect.X + (clippedPosRectI.X - srcRect.X) * xscale,
					dstRect.Y + (clippedPosRectI.Y - srcRect.Y) * yscale,
					clippedPosRectI.Width * xscale,
					clippedPosRectI.Height * yscale
				);
				batch.DrawRect(finalRect, clippedUvRect, cl);
			}
		}
		#endregion

		#region Audio
		/// <summary>
		/// Both this and ResourceManager must be set for sounds; otherwise the sound calls return
		/// false or null.
		/// </summary>
		public Cobalt.Audio.AudioDevice AudioDevice { get; set; }

		public bool PlaySound(LString soundName, float volume = 1)
		{
			// A nil name throws. Missing resources, audio or sound return false, and the player is
			// released right after Play, so the caller gets no handle to it.
			if (soundName.IsNil)
				throw new ArgumentNullException("soundName");

			if (this.ResourceManager == null || AudioDevice == null)
				return false;

			var handle = this.ResourceManager.Find(soundName);
			if (handle == null)
				return false;

			var player = AudioDevice.CreatePlayer(handle);
			player.Volume = volume;
			player.Play();
			player.Release();
			return true;
		}

		/// <summary>
		/// Wraps a clip player as a Lua table so scripts call Release, Volume, Play and Stop on it
		/// through its metatable.
		/// </summary>
		public class SoundPlayer : Table
		{
			Cobalt.Audio.ClipPlayer player;

			internal SoundPlayer(Cobalt.Audio.ClipPlayer player)
			{ this.player = player; }

			public void Release()
			{ this.player.Release(); }

			public float Volume
			{
				get { return this.player.Volume; }
				set { this.player.Volume = value; }
			}

			public void Play()
			{ this.player.Play(); }

			public void Stop()
			{ this.player.Stop(); }

			public static Table ConstructMethodTable()
			{
				return new Table
				{
					{ ScriptHelpers.Name_Release, new UserCallback(Script_Release) },
					{ ScriptHelpers.Name_Volume, new UserCallback(Script_Volume) },
					{ ScriptHelpers.Name_Play, new UserCallback(Script_Play) },
					{ ScriptHelpers.Name_Stop, new UserCallback(Script_Stop) }
				};
			}

			private static int Script_Release(Henchmen.Lua.Thread l)
			{
				var self = (SoundPlayer) (Table) l[1];
				self.Release();
				return 0;
			}

			/// <summary>
			/// Both setter and getter: a second argument sets the volume, and the current value is
			/// returned either way.
			/// </summary>
			private static int Script_Volume(Henchmen.Lua.Thread l)
			{
				var self = (SoundPlayer) (Table) l[1];
				if (l.StackTop >= 2)
					self.Volume = (float) l[2];
				return l.SetReturnValues(self.Volume);
			}

			private static int Script_Play(Henchmen.Lua.Thread l)
			{
				var self = (SoundPlayer) (Table) l[1];
				self.Play();
				return 0;
			}

			private static int Script_Stop(Henchmen.Lua.Thread l)
			{
				var self = (SoundPlayer) (Table) l[1];
				self.Stop();
				return 0;
			}
		}

		public SoundPlayer CreateSoundPlayer(LString soundName)
		{
			if (soundName.IsNil)
				throw new ArgumentNullException("soundName");

			if (this.ResourceManager == null || AudioDevice == null)
				return null;

			var handle = this.ResourceManager.Find(soundName);
			if (handle == null)
				return null;

			var player = AudioDevice.CreatePlayer(handle);
			// The metatable is attached here so scripts can call the methods; unlike PlaySound the
			// player is kept, and it is released through Release.
			return new SoundPlayer(player) { Metatable = this.mtSoundPlayer };
		}
		#endregion
	}
}
