using System;

using Sce.PlayStation.HighLevel.UI;

namespace Store {
	/// <summary>
	/// A message box with one OK button. It shows itself when made, and calls the handler, when
	/// there is one, after the player presses OK.
	/// </summary>
	public class PBStoreMessage : MessageDialog {

		private EventHandler closed;

		public PBStoreMessage( string message, EventHandler onClosed )
			: base( MessageDialogStyle.Ok, "Store", message ) {
			closed = onClosed;
			ButtonPressed += OnButtonPressed;
			Show();
		}

		public PBStoreMessage( Exception error, EventHandler onClosed )
			: this( error.Message, onClosed ) {
		}

		private void OnButtonPressed( object sender, MessageDialogButtonEventArgs e ) {
			if( closed != null ) {
				closed( this, EventArgs.Empty );
			}
		}
	}
}
