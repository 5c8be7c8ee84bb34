/*
 * Keeps every Lua key the UI code uses in one static class. Each LString is made once, when the
 * class is first initialised, and every user then shares that instance instead of spelling the
 * string again. Changing a value here changes the name that scripts must use.
 */
using Henchmen.Lua;

namespace Cobalt.UI {
	/// <summary>
	/// The Lua names of the ui table, its constants, classes, methods and callbacks: each value is
	/// the lowerCamel form of the suffix.
	/// </summary>
	internal static class ScriptHelpers {
		// item methods
		public static readonly LString Name_IsAlive = "isAlive";
		/// <summary>
		/// The group headings are only for reading; nothing in the class ties a field to its group,
		/// and every field is looked up by its own name.
		/// </summary>
		public static readonly LString Name_Parent = "parent";
		public static readonly LString Name_IsChildOf = "isChildOf";
		public static readonly LString Name_Visible = "visible";
		public static readonly LString Name_HitTested = "hitTested";
		public static readonly LString Name_BringToTop = "bringToTop";
		public static readonly LString Name_SendToBottom = "sendToBottom";
		public static readonly LString Name_Offset = "offset";
		public static readonly LString Name_Scale = "scale";
		public static readonly LString Name_Rotation = "rotation";
		public static readonly LString Name_CenterOfRotation = "centerOfRotation";
		public static readonly LString Name_ResetTransform = "resetTransform";
		public static readonly LString Name_Tint = "tint";
		public static readonly LString Name_Alpha = "alpha";
		public static readonly LString Name_HasFocus = "hasFocus";
		public static readonly LString Name_ContainsFocus = "containsFocus";
		public static readonly LString Name_AddRef = "addRef";
		public static readonly LString Name_Release = "release";

		// item callbacks
		public static readonly LString Name_OnGotFocus = "onGotFocus";
		public static readonly LString Name_OnLostFocus = "onLostFocus";

		// group, button and clip group
		public static readonly LString Name_AddChild = "addChild";
		public static readonly LString Name_RemoveChild = "removeChild";
		public static readonly LString Name_OnClick = "onClick";
		public static readonly LString Name_ClipRect = "clipRect";
		public static readonly LString Name_DoScissor = "doScissor";

		// drawables
		public static readonly LString Name_Size = "size";
		public static readonly LString Name_Bounds = "bounds";
		public static readonly LString Name_Blend = "blend";
		public static readonly LString Name_Width = "width";
		public static readonly LString Name_Height = "height";
		public static readonly LString Name_Sprite = "sprite";
		public static readonly LString Name_DrawSize = "drawSize";
		public static readonly LString Name_SourceRect = "sourceRect";

		// animatables and skeletons
		public static readonly LString Name_Play = "play";
		public static readonly LString Name_Queue = "queue";
		public static readonly LString Name_Pause = "pause";
		public static readonly LString Name_IdleAnim = "idleAnim";
		public static readonly LString Name_PlaySpeed = "playSpeed";
		public static readonly LString Name_LoopMode = "loopMode";
		public static readonly LString Name_IdleOffset = "idleOffset";
		public static readonly LString Name_OnAnimEnded = "onAnimEnded";
		public static readonly LString Name_Source = "source";
		public static readonly LString Name_AttachGroup = "attachGroup";
		public static readonly LString Name_RemapSprite = "remapSprite";
		public static readonly LString Name_CullMode = "cullMode";
		public static readonly LString Name_OnPlaySoundEvent = "onPlaySoundEvent";
		public static readonly LString Name_AnimLength = "animLength";
		public static readonly LString Name_PlayTime = "playTime";
		public static readonly LString Name_AnimNames = "animNames";

		// text
		public static readonly LString Name_String = "string";
		public static readonly LString Name_Font = "font";
		public static readonly LString Name_FontLayers = "fontLayers";
		public static readonly LString Name_TextSize = "textSize";
		public static readonly LString Name_ClipSize = "clipSize";
		public static readonly LString Name_HAlign = "hAlign";
		public static readonly LString Name_VAlign = "vAlign";
		public static readonly LString Name_RevealFraction = "revealFraction";
		public static readonly LString Name_Measure = "measure";

		// menu
		public static readonly LString Name_Show = "show";
		public static readonly LString Name_Hide = "hide";
		public static readonly LString Name_OnShow = "onShow";
		public static readonly LString Name_OnHide = "onHide";
		public static readonly LString Name_OnUpdate = "onUpdate";
		public static readonly LString Name_OnScreenResized = "onScreenResized";

		// sound player
		public static readonly LString Name_Volume = "volume";
		public static readonly LString Name_Stop = "stop";

		// ui table
		public static readonly LString Name_UI = "ui";
		public static readonly LString Name_Now = "now";
		public static readonly LString Name_Focus = "focus";
		public static readonly LString Name_TranslateCoord = "translateCoord";
		public static readonly LString Name_ExtendType = "extendType";
		public static readonly LString Name_AlphaBlend = "alphaBlend";
		public static readonly LString Name_Solid = "solid";
		public static readonly LString Name_Near = "near";
		public static readonly LString Name_Center = "center";
		public static readonly LString Name_Far = "far";
		public static readonly LString Name_Justified = "justified";
		public static readonly LString Name_None = "none";
		public static readonly LString Name_Repeat = "repeat";
		public static readonly LString Name_Hold = "hold";
		public static readonly LString Name_PingPong = "pingPong";
		public static readonly LString Name_ScreenWidth = "screenWidth";
		public static readonly LString Name_ScreenHeight = "screenHeight";
		public static readonly LString Name_OnTick = "onTick";

		// ui classes and constructors
		public static readonly LString Name_Item = "item";
		public static readonly LString Name_Group = "group";
		public static readonly LString Name_Menu = "menu";
		public static readonly LString Name_Drawable = "drawable";
		public static readonly LString Name_Rectangle = "rectangle";
		public static readonly LString Name_Image = "image";
		public static readonly LString Name_Image2 = "image2";
		public static readonly LString Name_FlipBook = "flipBook";
		public static readonly LString Name_SkelAnim = "skelAnim";
		public static readonly LString Name_SkelMultiAnim = "skelMultiAnim";
		public static readonly LString Name_Text = "text";
		public static readonly LString Name_Button = "button";
		public static readonly LString Name_DragGroup = "dragGroup";
		public static readonly LString Name_ClipGroup = "clipGroup";
		public static readonly LString Name_SoundPlayer = "soundPlayer";
		public static readonly LString Name_PlaySound = "playSound";
		public static readonly LString Name_LoadMenu = "loadMenu";
		public static readonly LString Name_LoadMenuFromFile = "loadMenuFromFile";
		public static readonly LString Name_HoldRef = "holdRef";
		public static readonly LString Name_DropRef = "dropRef";

		/// <summary>
		/// Differs by one letter from Lua's own __metatable field, which guards getmetatable. This
		/// plural key has no meaning to the Lua runtime itself.
		/// </summary>
		public static readonly LString Name___Metatables = "__metatables";
	}
}
