/*
 * Drawable that shows a string with a font, size, clip size, alignment, reveal fraction and a list
 * of tinted font layers, all settable from script. The font is stored either as a Font or as a
 * ResourceHandle that this item owns. The Font property resolves either form, and the handle is
 * closed when the font changes or the item is finally released. Most script methods act as getter
 * and setter at once: they set when an argument is given and return the current value.
 */
using System;


using Henchmen.Lua;

using Cobalt.Base;
using Cobalt.Data;
using Cobalt.Lua;
using Cobalt.Render;

namespace Cobalt.UI
{
    public class Text : Drawable
    {
        public Text(Context context) : base(context)
        {
        	this.Metatable = context.mtText;
        	
        	TextSize				= 12.0f;
        	HorizontalAlignment		= TextAlignment.Center;
        	VerticalAlignment		= TextAlignment.Center;
        	ClipSize				= new Size(-1, -1);

			RevealFraction			= 1.0f;
        }

		public void             ClearFontLayers()
		{
			layers.Clear();
		}

		public void             AddFontLayer(int layerIndex, Sce.PlayStation.Core.Rgba tint)
		{
			InsertFontLayer(layers.Count, layerIndex, tint);
		}

		/// <summary>
		/// A negative layer index throws. The index argument is the position in the layer list.
		/// </summary>
		public void             InsertFontLayer(int index, int layerIndex, Sce.PlayStation.Core.Rgba tint)
		{
			if (layerIndex < 0)
				throw new ArgumentOutOfRangeException();

			LayerDef layerDef = new LayerDef {
				LayerIndex  = layerIndex,
				Tint        = tint
			};

			layers.Insert(index, layerDef);
		}

		#region Fields
		
        public LString      String			{ get; set; }

		/// <summary>
		/// The field may hold a Font or a ResourceHandle, and anything else reads as null. Setting
		/// through this property closes any held handle first.
		/// </summary>
		public Font         Font
		{
			get {
				var resFont = font as Font;
				if (resFont != null)
					return resFont;

				var resHandle = font as ResourceHandle;
				if (resHandle != null)
					return (Font) resHandle.GetResource();

				return null;
			}
			set { ReleaseFontRes(); font = value; }
		}
		/// <summary>
		/// Takes ownership of res. The old handle is closed only when it differs, so setting the
		/// same handle again keeps it open.
		/// </summary>
		public void             SetFont(ResourceHandle res)
		{
			if (font != res)
				ReleaseFontRes();
			
			font = res;
		}
		/// <summary>
		/// Only a handle is closed; a Font set directly is left as it is.
		/// </summary>
		private void            ReleaseFontRes()
		{
			var resHandle = font as ResourceHandle;
			if (resHandle != null)
			{
				resHandle.Close();
				font = null;
			}
		}

		public float        TextSize			{ get; set; }
		public Size         ClipSize			{ get; set; }
		public TextAlignment HorizontalAlignment	{ get; set; }
		public TextAlignment VerticalAlignment	{ get; set; }
		
		public float         RevealFraction		{ get; set; }


		protected override void OnFinalRelease()
		{
			ReleaseFontRes();
			base.OnFinalRelease();
		}

		internal static Table ConstructMethodTable()
		{
			Table methods = new Table();

			methods.Add(ScriptHelpers.Name_String,		new UserCallback(Script_String));
			methods.Add(ScriptHelpers.Name_Font,		new UserCallback(Script_Font));
			methods.Add(ScriptHelpers.Name_FontLayers,	new UserCallback(Script_FontLayers));
			methods.Add(ScriptHelpers.Name_TextSize,	new UserCallback(Script_TextSize));
			methods.Add(ScriptHelpers.Name_ClipSize,	new UserCallback(Script_ClipSize));
			methods.Add(ScriptHelpers.Name_HAlign,		new UserCallback(Script_HAlign));
			methods.Add(ScriptHelpers.Name_VAlign,		new UserCallback(Script_VAlign));

			methods.Add(ScriptHelpers.Name_RevealFraction,	new UserCallback(Script_RevealFraction));
			methods.Add(ScriptHelpers.Name_Measure,			new UserCallback(Script_Measure));

			return methods;
		}
		
		/// <summary>
		/// Sets only when exactly one argument follows self, converting it to a string first. It
		/// returns the resulting string.
		/// </summary>
		private static int Script_String(Thread l)
		{
			Text self = (Text) (Table) l[1];
			LString str;

			if (l.StackTop == 2)
			{
				Value argVal = l[2];
				l.ConvertToString(ref argVal);
				str = (LString) argVal;
				self.String = str;
			}
			else
			{
				str = self.String;
			}

			return l.SetStack(str);
		}

		/// <summary>
		/// No name or a nil name clears the font. Otherwise the name is looked up in the context's
		/// resource manager, and a missing manager sets the font to null.
		/// </summary>
		private static int Script_Font(Thread l)
		{
			Text self = (Text) (Table) l[1];
			LString fontName = l.StackTop >= 2 ? (LString) l[2] : default(LString);

			if (fontName.IsNil)
			{
				self.Font = null;
				return 0;
			}

			ResourceManager resMan = self.Context.ResourceManager;

			self.SetFont(resMan != null ? resMan.Find(fontName) : null);

			return 0;
		}
		
		/// <summary>
		/// Replaces all layers with argument pairs after self: a 1-based layer index and a tint
		/// packed as 0xRRGGBBAA. For example, 0xFF8000C0 gives R 255, G 128, B 0, A 192. A trailing
		/// unpaired argument is skipped, and a layer index below 1 throws in InsertFontLayer.
		/// </summary>
		private static int Script_FontLayers(Thread l)
		{
			Text self = (Text) (Table) l[1];
			
			self.ClearFontLayers();

			for (int i = 3; i <= l.StackTop; i += 2)
			{
				int layerIndex = (int) l[i - 1];
				uint tintArg = (uint) l[i];
				Sce.PlayStation.Core.Rgba tint;
				tint.R = (byte) (tintArg >> 24);
				tint.G = (byte) (tintArg >> 16);
				tint.B = (byte) (tintArg >> 8);
				tint.A = (byte) (tintArg);

				self.AddFontLayer(layerIndex - 1, tint);
			}

			return 0;
		}
		
		private static int Script_TextSize(Thread l)
		{
			Text self = (Text) (Table) l[1];
			float size;

			if (l.StackTop >= 2)
			{
				size = (float) l[2];
				self.TextSize = size;
			}
			else
			{
				size = self.TextSize;
			}

			return l.SetStack(size);
		}
		
		/// <summary>
		/// Needs both width and height to set; with fewer arguments it returns the current size.
		/// </summary>
		private static int Script_ClipSize(Thread l)
		{
			Text self = (Text) (Table) l[1];
			Size size;

			if (l.StackTop >= 3)
			{
				size.Width = (int) l[2];
				size.Height = (int) l[3];
				self.ClipSize = size;
			}
			else
			{
				size = self.ClipSize;
			}
			
			return l.SetStack(size.Width, size.Height);
		}
		
		/// <summary>
		/// Alignments cross the script boundary as integers.
		/// </summary>
		private static int Script_HAlign(Thread l)
		{
			Text self = (Text) (Table) l[1];
			TextAlignment align;
			
			if (l.StackTop >= 2)
			{
				align = (TextAlignment) (int) l[2];
				self.HorizontalAlignment = align;
			}
			else
			{
				align = self.HorizontalAlignment;
			}

			return l.SetStack((int) align);
		}
		
		private static int Script_VAlign(Thread l)
		{
			Text self = (Text) (Table) l[1];
			TextAlignment align;
			
			if (l.StackTop >= 2)
			{
				align = (TextAlignment) (int) l[2];
				self.VerticalAlignment = align;
			}
			else
			{
				align = self.VerticalAlignment;
			}

			return l.SetStack((int) align);
		}

		private static int Script_RevealFraction(Thread l)
		{
			Text self = (Text) (Table) l[1];
			float fraction;
			
			if (l.StackTop >= 2)
			{
				fraction = (float) l[2];
				self.RevealFraction = fraction;
			}
			else
			{
				fraction = self.RevealFraction;
			}

			return l.SetStack(fraction);
		}
		
		/// <summary>
		/// Returns width and height first, then x and y.
		/// </summary>
		private static int Script_Measure(Thread l)
		{
			Text self = (Text) (Table) l[1];

			RectangleF rect = self.Context.MeasureText(self);
			return l.SetStack(rect.Width, rect.Height,
							  rect.X, rect.Y);
		}

		#endregion

		#region Structs

		internal struct LayerDef
		{
			public int                          LayerIndex;
			public Sce.PlayStation.Core.Rgba    Tint;
		}

		#endregion

		/// <summary>
		/// Each entry pairs a font layer index with its tint, in list order.
		/// </summary>
		internal SList<LayerDef> layers;
		/// <summary>
		/// Holds null, a Font or a ResourceHandle; the Font property and ReleaseFontRes handle both
		/// forms.
		/// </summary>
		private Object font;
    }
}                                                   // end of namespace Cobalt.UI
