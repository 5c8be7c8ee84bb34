/*
 * Runs an in-app purchase store screen as a small state machine polled every frame. The
 * constructor wires the buttons and list callbacks, creates the purchase dialog and sizes the
 * single list section from its product list. Once the scene is shown, OnUpdate drives
 * UpdateDialog: the Start step fetches product info and then ticket info, one asynchronous dialog
 * call at a time, and Ready waits for the user. OnPurchase launches a purchase and moves to
 * Action, snapshotting the product's ticket state first. CheckActionResult compares that snapshot
 * with the refreshed state to raise Purchased or Consumed.
 */
using System;

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Services;
using Sce.PlayStation.HighLevel.UI;

namespace Store {
	public partial class PBStore : Scene {

		// データ
		public delegate void PurchaseHandler(InAppPurchaseProduct product);

		/// <summary>
		/// count is the number of tickets lost between the pre-action snapshot and the refreshed
		/// ticket info.
		/// </summary>
		public delegate void ConsumeHandler(InAppPurchaseProduct product, int count);
		
		private InAppPurchaseDialog dialog = null;
		/// <summary>
		/// True while a dialog call is running; UpdateDialog waits until the dialog leaves the
		/// Running state.
		/// </summary>
		private bool dialogIsBusy = false;
		/// <summary>
		/// Index of the product to buy, or -1 when nothing is checked.
		/// </summary>
		private int selectedItem = 0;
		/// <summary>
		/// The only row OnUpdateItem shows; refreshing that row also copies it into selectedItem.
		/// </summary>
		private int selectedItemIndex = 0;
		private DialogSequence dialogSequence = DialogSequence.Stop;
		/// <summary>
		/// Empty means no action awaits evaluation; together with the next three fields it forms
		/// the snapshot taken by CheckActionStart.
		/// </summary>
		private InAppPurchaseCommand actionCommand = InAppPurchaseCommand.Empty;
		private string actionLabel;
		private bool actionTicketIsOK;
		private int actionTicketCount;
		public PurchaseHandler Purchased;
		public ConsumeHandler Consumed;
		
		/// <summary>
		/// Stop idles, Start fetches store info, Ready waits for the user, and Action waits for a
		/// purchase to finish.
		/// </summary>
		private enum DialogSequence {
			Stop = 0, Start, Ready, Action
		}

		public PBStore( PurchaseHandler onPurchased = null, ConsumeHandler onConsumed = null ) {
			InitializeWidget();
			PurchaseButton.ButtonAction += OnPurchase;
			BackButton.ButtonAction += OnCancel;
			// Replaces the item creator set in InitializeWidget.
			IAPListPanel.SetListItemCreator( OnCreateItem );
			IAPListPanel.SetListItemUpdater( OnUpdateItem );

			// A single section whose ItemCount follows the dialog's product count.
			this.IAPListPanel.Sections = new ListSectionCollection
				{
				    new ListSection("Arbitrary-String", 0)
				};

			// A null argument leaves the handler unset; the public fields can still be assigned
			// later.
			if( onPurchased != null ) {
				this.Purchased = onPurchased;
			}
			if( onConsumed != null ) {
				this.Consumed = onConsumed;
			}
			InitializeDialog();
		}

		public void SetSelectedItemIndex( int selectedItemIndexParam ) {
			this.selectedItemIndex = selectedItemIndexParam;
			UpdateItems();
		}
		
		public void SetItemCount( int count ) {
			ListSection section = IAPListPanel.Sections[0];
			if( section.ItemCount != count ) {
				section.ItemCount = count;
			}
		}

		public void UpdateItems() {
			IAPListPanel.UpdateItems();
			SwitchButtons();
		}

		protected override void OnUpdate( float elapsedTime ) {
			base.OnUpdate( elapsedTime );
			UpdateDialog();
		}
		
		/// <summary>
		/// Each time the scene is shown, the sequence restarts at Start, so missing product or
		/// ticket info is fetched on the next update.
		/// </summary>
		protected override void OnShown() {
			base.OnShown();
			dialogSequence = DialogSequence.Start;
			dialogIsBusy = false;
		}
		
		public void Dispose() {
			// Nulling the field makes a second call do nothing.
			if( dialog != null ) {
				dialog.Dispose();
				dialog = null;
			}
		}
		private void InitializeDialog() {
			dialog = new InAppPurchaseDialog();
			dialogSequence = DialogSequence.Stop;
			dialogIsBusy = false;
			selectedItem = 0;
			SetItemCount( dialog.ProductList.Count );
			UpdateItems();
		}

		private void UpdateDialog() {
			bool commandIsFinished = false;
			
			// When a call has ended, an OK result refreshes the list, and commandIsFinished lets
			// the step below react to the outcome.
			if( dialogIsBusy ) {
				if( dialog.State == Sce.PlayStation.Core.Environment.CommonDialogState.Running ) {
					return;
				}
				if( dialog.Result == Sce.PlayStation.Core.Environment.CommonDialogResult.OK ) {
					SetItemCount( dialog.ProductList.Count );
					UpdateItems();
				}
				dialogIsBusy = false;
				commandIsFinished = true;
			}
			
			switch( dialogSequence ) {
			case DialogSequence.Start:
				// A failed fetch shows an error message, passes OnCancel to it and stops the
				// sequence.
				if( commandIsFinished && dialog.Result != Sce.PlayStation.Core.Environment.CommonDialogResult.OK ) {
					new PBStoreMessage( "Sorry. We cannot access the store now.", OnCancel );
					dialogSequence = DialogSequence.Stop;
					break;
				}
				// Each branch starts one call and breaks, so product info, then ticket info,
				// arrive on later updates before any pending action is evaluated and the sequence
				// reaches Ready.
				if( !dialog.IsProductInfoComplete ) {	// プロダクト(商品)情報を取得する
					dialog.GetProductInfo( null );
					dialogIsBusy = true;
					break;
				}
				if( !dialog.IsTicketInfoComplete ) {	// チケット情報を取得する
					dialog.GetTicketInfo();
					dialogIsBusy = true;
					break;
				}
				CheckActionResult();
				dialogSequence = DialogSequence.Ready;
				break;
			case DialogSequence.Action:
				if( commandIsFinished ) {
					// If ticket info is still complete, the result is evaluated now; otherwise
					// Start refetches it, and CheckActionResult runs there because actionCommand
					// stays set.
					if( dialog.IsTicketInfoComplete ) { // 購入した場合は再度チケット情報を取得する
						CheckActionResult();
						dialogSequence = DialogSequence.Ready;
					} else {
						dialogSequence = DialogSequence.Start;
					}
				}
				break;
			}
		}

		// アイテム選択
		public void OnPurchase( object sender, EventArgs e ) {
			try {
				// -1 comes from unchecking the checked item in OnCheckItem.
				if( selectedItem < 0 ) {
					return;
				} else {
					// The snapshot is taken after Purchase so that dialog.Command records the
					// command just issued. Exceptions from the lookup or the call are shown as a
					// message.
					dialog.Purchase( dialog.ProductList [selectedItem].Label );
					dialogSequence = DialogSequence.Action;
					dialogIsBusy = true;

					CheckActionStart();
				}
			} catch( Exception ex ) {
				new PBStoreMessage( ex, null );
			}
		}
		
		// 完了通知
		public void OnComplete( object sender, EventArgs e ) {
			// OnComplete reports success (true) to AppMain, while OnCancel reports false.
			UISystem.PopScene();
			PopBugs.AppMain.CloseIAPStore( true );
		}

		// キャンセル
		public void OnCancel( object sender, EventArgs e ) {
			UISystem.PopScene();
			PopBugs.AppMain.CloseIAPStore( false );
		}

		// アイテムを作る処理
		public ListPanelItem OnCreateItem() {
			return new PBStoreItem( OnCheckItem );
		}

		// アイテムをチェックする処理
		public void OnCheckItem( object sender, EventArgs e ) {
			CheckBox checker = sender as CheckBox;
			PBStoreItem item = checker.Parent as PBStoreItem;

			if( item.Index == selectedItem ) {
				// 既にチェック中の物を選択した場合は、選択なし(-1)にする
				selectedItem = -1;
			} else {
				selectedItem = item.Index;
			}

			UpdateItems();
		}

		// アイテムのAttributeをアップデートする
		public void OnUpdateItem( ListPanelItem item ) {
			PBStoreItem pitem = item as PBStoreItem;
			InAppPurchaseProduct product = dialog.ProductList [item.Index];

			// 選択されていたら、見えるようにする。
			if( pitem.Index == this.selectedItemIndex ) {
				pitem.Visible = true;
				pitem.Height = 88.0f;
				pitem.ItemCheck = true;
				this.selectedItem = pitem.Index;
			} else {
				pitem.Visible = false;
				pitem.Height = 0.0f;
				pitem.ItemCheck = false;
			}
			
			// UIの各項目の見た目を更新
			pitem.ItemIndex = (item.Index + 1).ToString();	// 通し番号
			pitem.ItemName = product.Name;					// 商品名
			// An empty price string is shown as "---".
			pitem.ItemPrice = product.Price == "" ? "---" : product.Price;	// 価格
			if( product.TicketType == InAppPurchaseTicketType.Normal ) {
				// 永続型(一度買ったら期限無し)の場合
				pitem.ItemTicket = !dialog.IsTicketInfoComplete ? "---" : product.IsTicketValid ? "Yes" : "No";
			} else {
				// 消耗型の場合
				pitem.ItemTicket = !dialog.IsTicketInfoComplete ? "---" : product.ConsumableTicketCount.ToString();
			}
		}
		
		// 選択している対象のIDを返す
		public String productId() {
			// Uses selectedItemIndex, the displayed row, not selectedItem.
			InAppPurchaseProduct product = dialog.ProductList [this.selectedItemIndex];
			if( product != null ) {
				return product.Label;
			} else {
				return null;
			}
		}

		private void SwitchButtons() {
			// Enabled on every refresh; OnPurchase itself ignores a -1 selection.
			this.PurchaseButton.Enabled = true;
		}

		private void CheckActionStart() {
			InAppPurchaseProduct product = dialog.ProductList [selectedItem];
			actionCommand = dialog.Command;
			actionLabel = product.Label;
			actionTicketIsOK = product.IsTicketValid;
			actionTicketCount = product.ConsumableTicketCount;
		}
		
		private void CheckActionResult() {
			Console.WriteLine( "actionCommand = " + actionCommand );
			
			// The command is cleared before evaluating, so each action is reported at most once.
			InAppPurchaseCommand command = actionCommand;
			actionCommand = InAppPurchaseCommand.Empty;
			if( command == InAppPurchaseCommand.Empty ) {
				return;
			}
			// Looked up by the label saved at start, so a selection change during the purchase
			// does not change which product is evaluated.
			InAppPurchaseProduct product = dialog.ProductList [actionLabel];
			bool ticketIsConsumable = product.TicketType == InAppPurchaseTicketType.Consumable;
			// Tickets count as 0 when invalid, 1 for a valid Normal product, or the count for a
			// consumable. Buying a consumable that goes from 2 to 5 gives 3 and raises Purchased.
			// Consuming from 5 to 3 gives Consumed(product, 2). Re-buying an owned Normal product
			// (1 to 1) gives 0 and raises nothing.
			int oldTicketCount = !actionTicketIsOK ? 0 : !ticketIsConsumable ? 1 : actionTicketCount;
			int newTicketCount = !product.IsTicketValid ? 0 : !ticketIsConsumable ? 1 : product.ConsumableTicketCount;
			bool isPurchased = command == InAppPurchaseCommand.Purchase;
			int ticketCount = isPurchased ? newTicketCount - oldTicketCount : oldTicketCount - newTicketCount;
			
			if( ticketCount > 0 ) {
				if( isPurchased && Purchased != null ) {
					Purchased( product );
				}
				if( !isPurchased && Consumed != null ) {
					Consumed( product, ticketCount );
				}
			}
		}
	}
}
