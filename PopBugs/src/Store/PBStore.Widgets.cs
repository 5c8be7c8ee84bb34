/*
 * Builds and lays out the in-app purchase store screen: a title label on the root, and a clipped
 * panel holding three column headers, the product list and the purchase and back buttons.
 * InitializeWidget creates and styles the widgets, builds the tree, then applies a layout and the
 * English texts. It must run before SetWidgetLayout or UpdateLanguage, since both use the fields
 * it assigns. SetWidgetLayout switches between a 480 by 854 portrait design and an 854 by 480
 * landscape design, setting each widget's position, size and anchors and recording the
 * orientation.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Input;
using Sce.PlayStation.Core.Environment;

using Sce.PlayStation.HighLevel.UI;

namespace Store
{
	
	public partial class PBStore : Scene
	{	
		public void SetWidgetLayout(LayoutOrientation orientation)
		{
			// Any value other than Vertical is treated as Horizontal, so the switch below always
			// takes one of its two cases.
			LayoutOrientation tempOrientation;
			if (orientation == LayoutOrientation.Vertical) {
				tempOrientation = LayoutOrientation.Vertical;
			} else {
				tempOrientation = LayoutOrientation.Horizontal;
			}
			switch (tempOrientation) { 
			case LayoutOrientation.Vertical:
				{
					// In portrait, every widget is anchored Top, Left, Height and Width, so each
					// keeps a fixed size pinned to its parent's top-left corner.
					DesignWidth = 480.0f;
					DesignHeight = 854.0f;
					{
						// Label_1 sits on the root, so its coordinates are in the design area; the
						// widgets after it are children of Panel_1 and are placed relative to the
						// panel.
						Label_1.SetPosition( 17, 18 );
						Label_1.SetSize( 214, 36 );
						Label_1.Anchors = Anchors.Top | Anchors.Height | Anchors.Left | Anchors.Width;
						Label_1.Visible = true;
					}
					
					{
						// The three headers tile the list width: Name covers 64 to 278, Price 280
						// to 360 and Ticket 360 to 440, matching the 440-wide list.
						Label_2.SetPosition( 64, 0 );
						Label_2.SetSize( 214, 36 );
						Label_2.Anchors = Anchors.Top | Anchors.Height | Anchors.Left | Anchors.Width;
						Label_2.Visible = true;
					}
					
					{
						Label_3.SetPosition( 280, 0 );
						Label_3.SetSize( 80, 36 );
						Label_3.Anchors = Anchors.Top | Anchors.Height | Anchors.Left | Anchors.Width;
						Label_3.Visible = true;
					}
					
					{
						Label_4.SetPosition( 360, 0 );
						Label_4.SetSize( 80, 36 );
						Label_4.Anchors = Anchors.Top | Anchors.Height | Anchors.Left | Anchors.Width;
						Label_4.Visible = true;
					}
					
					{
						// The list spans y 40 to 680; the buttons start at 704, leaving a 24-pixel
						// gap above them.
						IAPListPanel.SetPosition( 0, 40 );
						IAPListPanel.SetSize( 440, 640 );
						IAPListPanel.Anchors = Anchors.Top | Anchors.Height | Anchors.Left | Anchors.Width;
						IAPListPanel.Visible = true;
					}
					
					{
						// Two 214-wide buttons with a 12-pixel gap: Purchase covers 0 to 214 and
						// Back 226 to 440, and both end at y 760, the panel's height.
						PurchaseButton.SetPosition( 0, 704 );
						PurchaseButton.SetSize( 214, 56 );
						PurchaseButton.Anchors = Anchors.Top | Anchors.Height | Anchors.Left | Anchors.Width;
						PurchaseButton.Visible = true;
					}
					
					{
						BackButton.SetPosition( 226, 704 );
						BackButton.SetSize( 214, 56 );
						BackButton.Anchors = Anchors.Top | Anchors.Height | Anchors.Left | Anchors.Width;
						BackButton.Visible = true;
					}
					
					{
						// The panel is 440 wide at x 20, so 20 + 440 + 20 = 480 centres it
						// horizontally.
						Panel_1.SetPosition( 20, 67 );
						Panel_1.SetSize( 440, 760 );
						Panel_1.Anchors = Anchors.Top | Anchors.Height | Anchors.Left | Anchors.Width;
						Panel_1.Visible = true;
					}
					
					// Stores the orientation argument as given rather than the normalised
					// tempOrientation.
					_currentLayoutOrientation = orientation;
				}
				break;
			case LayoutOrientation.Horizontal:
				{
					// Landscape uses mixed anchors, so the widgets react differently when the
					// design area is resized.
					DesignWidth = 854.0f;
					DesignHeight = 480.0f;
					{
						Label_1.SetPosition( 20, 20 );
						Label_1.SetSize( 491, 36 );
						Label_1.Anchors = Anchors.Top | Anchors.Height;
						Label_1.Visible = true;
					}
					
					{
						Label_2.SetPosition( 94, 0 );
						Label_2.SetSize( 377, 36 );
						// Anchored to both left and right, so the Name column stretches with the
						// panel while Price and Ticket keep their widths and stay pinned to the
						// right edge.
						Label_2.Anchors = Anchors.Top | Anchors.Height | Anchors.Left | Anchors.Right;
						Label_2.Visible = true;
					}
					
					{
						// Columns again tile the row: Name 94 to 471, Price 473 to 637, Ticket 639
						// to 740.
						Label_3.SetPosition( 473, 0 );
						Label_3.SetSize( 164, 36 );
						Label_3.Anchors = Anchors.Top | Anchors.Height | Anchors.Right | Anchors.Width;
						Label_3.Visible = true;
					}
					
					{
						Label_4.SetPosition( 639, 0 );
						Label_4.SetSize( 101, 36 );
						Label_4.Anchors = Anchors.Top | Anchors.Height | Anchors.Right | Anchors.Width;
						Label_4.Visible = true;
					}
					
					{
						// The list is anchored on all four sides, so it grows and shrinks in both
						// directions; it spans y 40 to 304, above the buttons at 316.
						IAPListPanel.SetPosition( 0, 40 );
						IAPListPanel.SetSize( 780, 264 );
						IAPListPanel.Anchors = Anchors.Top | Anchors.Bottom | Anchors.Left | Anchors.Right;
						IAPListPanel.Visible = true;
					}
					
					{
						PurchaseButton.SetPosition( 0, 316 );
						PurchaseButton.SetSize( 256, 56 );
						PurchaseButton.Anchors = Anchors.Bottom | Anchors.Height;
						PurchaseButton.Visible = true;
					}
					
					{
						// Back starts at 524 and is 256 wide, so it ends at 780, the panel's right
						// edge; both buttons end at y 372, the panel's height.
						BackButton.SetPosition( 524, 316 );
						BackButton.SetSize( 256, 56 );
						BackButton.Anchors = Anchors.Bottom | Anchors.Height;
						BackButton.Visible = true;
					}
					
					{
						// At x 37 the 780-wide panel leaves 37 on each side of the 854-wide design
						// (37 + 780 + 37 = 854).
						Panel_1.SetPosition( 37, 67 );
						Panel_1.SetSize( 780, 372 );
						// Panel_1 holds the headers, the list and both buttons, so their positions
						// are relative to it.
						Panel_1.Anchors = Anchors.Top | Anchors.Bottom | Anchors.Left | Anchors.Right;
						Panel_1.Visible = true;
					}
					
					_currentLayoutOrientation = orientation;
				}
				break;
			}
		}
		
		/// <summary>
		/// Texts are fixed English strings; the widgets must already exist.
		/// </summary>
		public void UpdateLanguage()
		{
			Label_1.Text = "Confirm Purchase";
			Label_2.Text = "Name";
			Label_3.Text = "Price";
			Label_4.Text = "Ticket";
			PurchaseButton.Text = "Purchase";
			BackButton.Text = "Back";
		}
		
		/// <summary>
		/// The parameterless overload starts in landscape.
		/// </summary>
		private void InitializeWidget()
		{
			InitializeWidget(LayoutOrientation.Horizontal);
		}
		
		private void InitializeWidget(LayoutOrientation orientation)
		{
			// Every widget is created before styling and layout, because SetWidgetLayout and
			// UpdateLanguage dereference all of these fields.
			Label_1 = new Label();
			Label_1.Name = "Label_1";
			
			Label_2 = new Label();
			Label_2.Name = "Label_2";
			
			Label_3 = new Label();
			Label_3.Name = "Label_3";
			
			Label_4 = new Label();
			Label_4.Name = "Label_4";
			
			IAPListPanel = new ListPanel();
			IAPListPanel.Name = "IAPListPanel";
			
			PurchaseButton = new Button();
			PurchaseButton.Name = "PurchaseButton";
			
			BackButton = new Button();
			BackButton.Name = "BackButton";
			
			Panel_1 = new Panel();
			Panel_1.Name = "Panel_1";

			Label_1.TextColor = new UIColor(1f, 1f, 1f, 1f);
			Label_1.Font = new UIFont(FontAlias.System, 25, FontStyle.Regular);
			Label_1.LineBreak = LineBreak.Character;
			
			Label_2.TextColor = new UIColor(1f, 1f, 1f, 1f);
			Label_2.Font = new UIFont(FontAlias.System, 25, FontStyle.Regular);
			Label_2.LineBreak = LineBreak.Character;
			// Column headers start hidden; SetWidgetLayout makes them visible again.
			Label_2.Visible = false;
			
			Label_3.TextColor = new UIColor(1f, 1f, 1f, 1f);
			Label_3.Font = new UIFont(FontAlias.System, 25, FontStyle.Regular);
			Label_3.LineBreak = LineBreak.Character;
			Label_3.HorizontalAlignment = HorizontalAlignment.Right;
			Label_3.Visible = false;
			
			Label_4.TextColor = new UIColor(1f, 1f, 1f, 1f);
			Label_4.Font = new UIFont(FontAlias.System, 25, FontStyle.Regular);
			Label_4.LineBreak = LineBreak.Character;
			Label_4.HorizontalAlignment = HorizontalAlignment.Right;
			Label_4.Visible = false;
			
			IAPListPanel.ScrollBarVisibility = ScrollBarVisibility.ScrollableVisible;
			IAPListPanel.ShowSection = false;
			IAPListPanel.ShowEmptySection = false;
			// The PBStore constructor replaces this creator with its own OnCreateItem.
			IAPListPanel.SetListItemCreator(PBStoreItem.Creator);
			
			PurchaseButton.TextColor = new UIColor(1f, 1f, 1f, 1f);
			PurchaseButton.TextFont = new UIFont(FontAlias.System, 25, FontStyle.Regular);
			
			BackButton.TextColor = new UIColor(1f, 1f, 1f, 1f);
			BackButton.TextFont = new UIFont(FontAlias.System, 25, FontStyle.Regular);
			
			// Alpha 0 makes the panel's own background invisible; Clip keeps children from drawing
			// outside the panel's bounds.
			Panel_1.BackgroundColor = new UIColor(0.6f, 0.6f, 0.6f, 0.0f);
			Panel_1.Clip = true;
			// Headers, list and buttons are children of Panel_1, and Panel_1 and the title are
			// children of the root.
			Panel_1.AddChildLast(Label_2);
			Panel_1.AddChildLast(Label_3);
			Panel_1.AddChildLast(Label_4);
			Panel_1.AddChildLast(IAPListPanel);
			Panel_1.AddChildLast(PurchaseButton);
			Panel_1.AddChildLast(BackButton);
			
			// Only the title hangs directly off the root; everything else moves with Panel_1.
			RootWidget.AddChildLast(Label_1);
			RootWidget.AddChildLast(Panel_1);
			
			// Layout runs after the tree is complete, so every widget it positions already has its
			// parent.
			SetWidgetLayout(orientation);
			
			UpdateLanguage();
		}
		
		private void onShowing(object sender, EventArgs e)
		{
			LayoutOrientation currentOrientation = _currentLayoutOrientation;
		}
		
		private void onShown(object sender, EventArgs e)
		{
			LayoutOrientation currentOrientation = _currentLayoutOrientation;
		}
		
		/// <summary>
		/// Last orientation passed to SetWidgetLayout; the show handlers read it.
		/// </summary>
		private LayoutOrientation _currentLayoutOrientation;
		private Label Label_1;
		private Label Label_2;
		private Label Label_3;
		private Label Label_4;
		private ListPanel IAPListPanel;
		private Button PurchaseButton;
		private Button BackButton;
		private Panel Panel_1;
	}
}
