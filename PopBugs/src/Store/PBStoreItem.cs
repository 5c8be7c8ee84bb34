using System;
using Sce.PlayStation.Core.Imaging;

using Sce.PlayStation.HighLevel.UI;

namespace Store
{
	
	/// <summary>
	/// One product row of the store list: a check box, then index, name, price and ticket
	/// columns under the store's headers.
	/// </summary>
	public class PBStoreItem : ListPanelItem
	{
		public PBStoreItem(EventHandler onCheck)
		{
			checkHandler = onCheck;
			InitializeWidget();
			CheckBox_1.CheckedChanged += OnCheckedChanged;
		}
		
		/// <summary>
		/// The store replaces this creator with its own before any row exists, so rows made here
		/// have no check handler and ignore checks.
		/// </summary>
		public static ListPanelItem Creator()
		{
			return new PBStoreItem(null);
		}
		
		public bool ItemCheck
		{
			set { CheckBox_1.Checked = value; }
		}
		
		public string ItemIndex
		{
			set { IndexLabel.Text = value; }
		}
		
		public string ItemName
		{
			set { NameLabel.Text = value; }
		}
		
		public string ItemPrice
		{
			set { PriceLabel.Text = value; }
		}
		
		public string ItemTicket
		{
			set { TicketLabel.Text = value; }
		}
		
		// The check box is the sender, so the store finds this row through its Parent.
		private void OnCheckedChanged(object sender, TouchEventArgs e)
		{
			if (checkHandler != null) {
				checkHandler(CheckBox_1, e);
			}
		}
		
		private void InitializeWidget()
		{
			CheckBox_1 = new CheckBox();
			CheckBox_1.Name = "CheckBox_1";
			
			IndexLabel = new Label();
			IndexLabel.Name = "IndexLabel";
			
			NameLabel = new Label();
			NameLabel.Name = "NameLabel";
			
			PriceLabel = new Label();
			PriceLabel.Name = "PriceLabel";
			
			TicketLabel = new Label();
			TicketLabel.Name = "TicketLabel";
			
			IndexLabel.TextColor = new UIColor(1f, 1f, 1f, 1f);
			IndexLabel.Font = new UIFont(FontAlias.System, 25, FontStyle.Regular);
			
			NameLabel.TextColor = new UIColor(1f, 1f, 1f, 1f);
			NameLabel.Font = new UIFont(FontAlias.System, 25, FontStyle.Regular);
			
			PriceLabel.TextColor = new UIColor(1f, 1f, 1f, 1f);
			PriceLabel.Font = new UIFont(FontAlias.System, 25, FontStyle.Regular);
			PriceLabel.HorizontalAlignment = HorizontalAlignment.Right;
			
			TicketLabel.TextColor = new UIColor(1f, 1f, 1f, 1f);
			TicketLabel.Font = new UIFont(FontAlias.System, 25, FontStyle.Regular);
			TicketLabel.HorizontalAlignment = HorizontalAlignment.Right;
			
			// Row size the store gives a shown row; the price and ticket columns line up with the
			// store's Label_3 and Label_4.
			SetSize( 780, 88 );
			
			CheckBox_1.SetPosition( 8, 16 );
			CheckBox_1.SetSize( 56, 56 );
			
			IndexLabel.SetPosition( 64, 26 );
			IndexLabel.SetSize( 44, 36 );
			
			NameLabel.SetPosition( 114, 26 );
			NameLabel.SetSize( 320, 36 );
			
			PriceLabel.SetPosition( 473, 26 );
			PriceLabel.SetSize( 164, 36 );
			
			TicketLabel.SetPosition( 639, 26 );
			TicketLabel.SetSize( 101, 36 );
			
			AddChildLast(CheckBox_1);
			AddChildLast(IndexLabel);
			AddChildLast(NameLabel);
			AddChildLast(PriceLabel);
			AddChildLast(TicketLabel);
		}
		
		private EventHandler checkHandler;
		private CheckBox CheckBox_1;
		private Label IndexLabel;
		private Label NameLabel;
		private Label PriceLabel;
		private Label TicketLabel;
	}
}
