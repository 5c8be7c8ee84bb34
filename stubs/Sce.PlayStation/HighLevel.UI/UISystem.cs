// Stand-in for the PlayStation Mobile SDK: the UI toolkit's scene stack. Transitions are only kept;
// Update shows and updates the top scene and delivers released touches to buttons and check boxes, and
// Render draws each visible widget as a plain rectangle.
using System.Collections.Generic;
using System.Diagnostics;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Input;

namespace Sce.PlayStation.HighLevel.UI
{
    public static class UISystem
    {
        private static readonly List<Scene> scenes = new List<Scene>();
        internal static readonly List<Dialog> Dialogs = new List<Dialog>();
        private static readonly Stopwatch sinceUpdate = new Stopwatch();

        public static GraphicsContext GraphicsContext { get; private set; }
        public static Transition ScenePushTransition { get; set; }
        public static Transition ScenePopTransition { get; set; }
        public static Scene CurrentScene { get { return scenes.Count == 0 ? null : scenes[scenes.Count - 1]; } }

        public static void Initialize(GraphicsContext graphics)
        {
            GraphicsContext = graphics;
        }

        public static void SetScene(Scene newScene)
        {
            SetScene(newScene, null);
        }

        public static void SetScene(Scene newScene, Transition transition)
        {
            scenes.Clear();
            PushScene(newScene);
        }

        public static void PushScene(Scene newScene)
        {
            scenes.Add(newScene);
            newScene.ShowPending = true;
        }

        public static void PopScene()
        {
            scenes.RemoveAt(scenes.Count - 1);
            if (CurrentScene != null) CurrentScene.ShowPending = true;
        }

        /// <summary>
        /// The top scene gets OnShown once after it comes to the top, then OnUpdate with the
        /// milliseconds since the last Update. Each released touch then goes to the topmost visible,
        /// enabled Button or CheckBox under it, in the shown dialog when there is one, else in the
        /// top scene.
        /// </summary>
        public static void Update(List<TouchData> touchDataList)
        {
            float elapsed = (float)sinceUpdate.Elapsed.TotalMilliseconds;
            sinceUpdate.Restart();
            Scene scene = CurrentScene;
            if (scene != null) {
                if (scene.ShowPending) {
                    scene.ShowPending = false;
                    scene.OnShown();
                }
                scene.Update(elapsed);
            }
            foreach (TouchData touch in touchDataList) {
                if (touch.Status != TouchStatus.Up) continue;
                Widget root = Dialogs.Count != 0 ? Dialogs[Dialogs.Count - 1] : CurrentScene != null ? CurrentScene.RootWidget : null;
                if (root == null) continue;
                Widget hit = HitWidget(root, (touch.X + 0.5f) * GraphicsContext.ScreenWidth, (touch.Y + 0.5f) * GraphicsContext.ScreenHeight, 0, 0);
                if (hit is Button) ((Button)hit).Press();
                if (hit is CheckBox) ((CheckBox)hit).Press();
            }
        }

        /// <summary>
        /// Records one draw for each visible widget of the top scene, below the root, then of each
        /// shown dialog, parents before children: an untextured rectangle over the widget's screen
        /// pixels. A hidden widget hides its children.
        /// </summary>
        public static void Render()
        {
            if (CurrentScene != null) {
                foreach (Widget w in CurrentScene.RootWidget.Children) RenderWidget(w, 0, 0);
            }
            foreach (Dialog dialog in Dialogs) RenderWidget(dialog, 0, 0);
        }

        private static void RenderWidget(Widget w, float parentX, float parentY)
        {
            if (!w.Visible) return;
            float left = parentX + w.X, top = parentY + w.Y;
            GraphicsContext.DrawRectangle(left, top, w.Width, w.Height);
            foreach (Widget child in w.Children) RenderWidget(child, left, top);
        }

        // Later children lie above earlier ones; positions add up through the parents.
        private static Widget HitWidget(Widget w, float x, float y, float parentX, float parentY)
        {
            if (!w.Visible) return null;
            float left = parentX + w.X, top = parentY + w.Y;
            for (int i = w.Children.Count - 1; i >= 0; i--) {
                Widget hit = HitWidget(w.Children[i], x, y, left, top);
                if (hit != null) return hit;
            }
            bool pressable = w is Button || w is CheckBox;
            return pressable && w.Enabled && x >= left && x < left + w.Width && y >= top && y < top + w.Height ? w : null;
        }
    }

    public class Scene
    {
        internal bool ShowPending;

        public Scene()
        {
            RootWidget = new RootWidget();
        }

        public RootWidget RootWidget { get; private set; }
        public float DesignWidth { get; set; }
        public float DesignHeight { get; set; }

        protected virtual void OnUpdate(float elapsedTime)
        {
        }

        protected internal virtual void OnShown()
        {
        }

        internal void Update(float elapsedTime)
        {
            OnUpdate(elapsedTime);
        }
    }
}
