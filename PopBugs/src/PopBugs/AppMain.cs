using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Environment;
using Sce.PlayStation.Core.Input;
using Sce.PlayStation.HighLevel.UI;
using Cobalt.Logging;

using Cobalt.Base;

namespace PopBugs
{
	public class AppMain
	{
		static GraphicsContext  graphics 	=	null;
		static GameState		gameState	=	null;
		
		private static bool iapStoreOpen	=	false;
				
		public static void Main (string[] args)
		{
			Initialize();

			// Loop never exits; each frame pumps system events before Update and Render so
			// minimize or restore callbacks apply first.
			while (true) {
				SystemEvents.CheckEvents();
				Update();
				Render();
			}
		}

		public static void Initialize ()
		{
			// Set up the graphics system
			graphics	=	new GraphicsContext();
			// UISystem must be initialized with the same context before any scene or transition is
			// assigned below.
			UISystem.Initialize(graphics);

			// Set up the filesystem
			FileSystem fs = new FileSystem(
				new FileSystem.MountPoint("/", "/Application/Data/"),
				new FileSystem.MountPoint("~/save", "/Documents/Save/"),
				new FileSystem.MountPoint("~/tmp", "/Temp/")
				);

			// Set up global game state
			gameState	=	new GameState (fs, graphics);
			
			// Rotate view if native display resolution isn't landscape
			if (graphics.Screen.Width != 960 || graphics.Screen.Height != 544) {
				gameState.RotateView = true;
			}
			
			// Set up initial app
			gameState.StartGame();
			
			// Set up transitions
			UISystem.ScenePushTransition = new PushTransition(300f, FourWayDirection.LEFT, PushTransitionInterpolator.DECELERATE);
			UISystem.ScenePopTransition = new PushTransition(300f, FourWayDirection.RIGHT, PushTransitionInterpolator.DECELERATE);
			
			// Register for game event notifications
			SystemEvents.OnMinimized += OnGameMinimized;
			SystemEvents.OnRestored += OnGameRestored;
		}
		
		static void OnGameMinimized(object sender, MinimizedEventArgs e)
		{
			gameState.LostScreenFocus();
		}
		
		static void OnGameRestored(object sender, RestoredEventArgs e)
		{
			gameState.ReacquiredScreenFocus();
		}

		public static void Update ()
		{
			// UI input and drawing run only while the purchase store is open, so the toolkit
			// scenes receive no touches when it is closed. The game state still ticks every frame
			// either way.
			if (iapStoreOpen) {
				// Query gamepad for current touch state
				var touchData	= Touch.GetData(0);
			
				// Update the UI
				UISystem.Update(touchData);
			}
			
			// Update our game state
			gameState.Tick();
		}

		public static void Render ()
		{
			// Clear the screen
			graphics.SetClearColor(0.2f, 0.2f, 0.2f, 1.0f); 
			graphics.Clear();

			// Render our game
			gameState.Render();
						
			// UI is drawn after the game so the store overlays it, and before SwapBuffers so it
			// lands in this frame.
			if (iapStoreOpen) {
				// Draw the UI
				UISystem.Render();
			}
			
			// Present the screen
			graphics.SwapBuffers();
		}
		
		public static void CloseIAPStore(bool success)
		{
			iapStoreOpen = false;
			// Flag is cleared before notifying the game, so a reopen from IAPComplete stays open.
			gameState.IAPComplete(success);
		}
	
		public static void OpenIAPStore()
		{
			iapStoreOpen = true;
		}
	}
}
