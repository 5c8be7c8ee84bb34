/*
 * GameState wires the Lua scripting, UI, audio, rendering and resource loading together and owns
 * at most one Game.World level at a time. The constructor fills a table that becomes the Lua
 * globals: platform flags under "build", level control under "level", music control under "music",
 * plus exec and makeIAP, all routed to the private Script_ callbacks. StartGame runs game.lua once
 * and may be called only once. After that, Tick advances input, world, the script's level.onTick,
 * UI, audio and resource streaming in that order, and Render draws the world beneath the UI.
 * Scripts create and destroy worlds through level.begin and level.end.
 */
using System;
using System.IO;
using Cobalt;
using Cobalt.Base;
using Cobalt.Data;
using Cobalt.Render;
using Cobalt.UI;
using Henchmen.Lua;
using Henchmen.Lua.Libs;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Audio;
using Cobalt.Audio;
using Sce.PlayStation.Core.Services;
using Sce.PlayStation.HighLevel.UI;
using Store;

namespace PopBugs {
    public class GameState : IDisposable {

        /// <summary>
        /// A menu that hit-tests every point, so any touch-begin reaching it launches a pin into
        /// the current world at the touch location; other events, or touches with no world loaded,
        /// are ignored.
        /// </summary>
        private class InputCatch : DirectLoadedMenu {
            private GameState game;
            public InputCatch(Context context, GameState game)
                : base(context) {
                this.game = game;
                base.IsHitTested = true;
            }
            protected override bool HitTest(PointF ptLocal, PointF ptScreen) {
                return true;
            }
            protected override void HandleEvent(InputEvent ev) {
                var tbEv = ev as TouchBeginEvent;
                if (tbEv != null) {
                    var world = game.world;
                    if (world == null)
                        return;
                    var p = tbEv.Location;
                    world.LaunchPin(p.X, p.Y);
                }
            }
        }

        private FileSystem fs;
        private Game.World world;
        private State script;
        private Context uiContext;
        private PsmTouchInputDispatcher uiTouchDispatcher;
        private AudioDevice audioDevice;
        private bool rotateView;
        private GraphicsContext gx;
        private TriBatch quadBatch;
        private PackLoader packLoader;
        private ResourceManager resManager;

        public GameState(FileSystem fs, GraphicsContext gx) {
            this.fs = fs;
            this.gx = gx;
            // InitData must run first because resManager is used by the data bindings and
            // packLoader by the UI context below.
            InitData(fs);
            // This table is handed to State as the Lua globals, so "build", "level", "music",
            // "exec" and "makeIAP" become global names in scripts.
            var build = new Table();
            {
                var platform = new Table();
                platform.Add("isPsm", true);
                platform.Add("isVita", false);
                platform.Add("platform", "psm");
                build.Add("build", platform);
                var level = new Table();
                level.Add("begin", new UserCallback(Script_BeginLevel));
                level.Add("end", new UserCallback(Script_EndLevel));
                // Starts empty for scripts to fill; Name_Callbacks names the same key.
                level.Add("callbacks", new Table());
                level.Add("callIn", new UserCallback(Script_Level_CallIn));
                level.Add("pause", new UserCallback(Script_Level_Pause));
                level.Add("resume", new UserCallback(Script_Level_Resume));
                level.Add("setGameAtlasScale",
                    new UserCallback(Script_Level_SetAtlasScale));
                build.Add("level", level);
                var music = new Table();
                music.Add("load", new UserCallback(Script_Music_Load));
                music.Add("unload", new UserCallback(Script_Music_Unload));
                music.Add("play", new UserCallback(Script_Music_Play));
                music.Add("pause", new UserCallback(Script_Music_Pause));
                music.Add("stop", new UserCallback(Script_Music_Stop));
                music.Add("setLoop", new UserCallback(Script_Music_SetLoop));
                music.Add("volume", new UserCallback(Script_Music_Volume));
                music.Add("isLoaded", new UserCallback(Script_Music_IsLoaded));
                music.Add("isPlaying", new UserCallback(Script_Music_IsPlaying));
                build.Add("music", music);
                build.Add("exec", new UserCallback(Script_Exec));
                build.Add("makeIAP", new UserCallback(Script_MakeIAP));
            }
            script = new State(build);
            BaseLib.SetBaseMethods(build);
            MathLib.SetMathMethods(build);
            TableLib.SetTableMethods(build);
            StringLib.SetStringMethods(build);
            Cobalt.Base.Rng.LuaRngBinding.SetRngMethods(build);
            Cobalt.Data.LuaBinding.SetDataMethods(build, resManager,
                resManager.FileSystem);
            // Lua's print is replaced with a callback that takes no action, so script output is
            // discarded.
            build[BaseLib.Name_Print] = new UserCallback(Script_Print);
            // quadBatch is created here and must exist before it is handed to the UI context.
            InitRenderer(gx);
            audioDevice = new AudioDevice();
            uiContext = new Context(script, build, packLoader);
            uiContext.FileSystem = fs;
            uiContext.TriBatch = quadBatch;
            uiContext.ResourceManager = resManager;
            uiContext.AudioDevice = audioDevice;
            uiContext.ScreenSize = new Size(gx.Screen.Width, gx.Screen.Height);
            uiTouchDispatcher = new PsmTouchInputDispatcher(uiContext);
            // The catch-all menu is registered here so that touches on the game area reach the
            // world.
            uiContext.AddVisibleMenu(new InputCatch(uiContext, this));
        }

        /// <summary>
        /// Changing this after StartGame throws, because the rotation is copied into the UI context
        /// only when the game starts.
        /// </summary>
        public bool RotateView {
            get { return rotateView; }
            set {
                if (IsStarted)
                    throw new InvalidOperationException();
                rotateView = value;
            }
        }

        public bool IsStarted { get; private set; }

        public void StartGame() {
            if (IsStarted)
                throw new InvalidOperationException();
            IsStarted = true;
            if (rotateView)
                uiContext.ScreenRotation = ScreenRotation.Rotate90;
            // The platform flag isVita becomes true only for an unrotated 960x544 screen; any
            // other size or a rotated view leaves it false.
            if (ScreenSize == new Size(960, 544) && !rotateView) {
                script.Globals["build"].ToTable()["isVita"] = true;
            }
            uiContext.Tick();
            var gameFn = LoadScript("game.lua");
            script.Call(gameFn);
        }

        /// <summary>
        /// Both focus handlers call optional script globals and do nothing when the script has not
        /// defined them.
        /// </summary>
        public void LostScreenFocus() {
            var cb = script.Globals["onLostScreenFocus"].ToCallable();
            if (cb.IsNotNil)
                script.Call(cb);
        }

        public void ReacquiredScreenFocus() {
            var cb = script.Globals["onReacquiredScreenFocus"].ToCallable();
            if (cb.IsNotNil)
                script.Call(cb);
        }

        /// <summary>
        /// The world is unloaded before the UI and batch it draws with are disposed, and
        /// unreferenced resources are released last.
        /// </summary>
        public void Dispose() {
            if (world != null)
                world.Unload();
            uiContext.Dispose();
            KillRenderer();
            resManager.UnloadUnreferencedData();
        }

        public static readonly LString Name_Level = "level";
        public static readonly LString Name_Callbacks = "callbacks";

        public Size ScreenSize {
            get { return uiContext.ScreenSize; }
            set { uiContext.ScreenSize = value; }
        }

        public static readonly LString Name_OnTick = "onTick";

        /// <summary>
        /// Touch dispatch comes first so this frame's world tick and script callback already see
        /// the new input.
        /// </summary>
        public void Tick() {
            uiTouchDispatcher.DispatchTouchData();
            if (world != null)
                world.Tick();
            // Scripts may replace or remove the global level table, so a missing table or a
            // missing onTick is skipped rather than called.
            var levelTable = script.Globals[Name_Level].ToTable();
            if (levelTable != null) {
                var levelCb = levelTable[Name_OnTick].ToCallable();
                if (levelCb.IsNotNil)
                    script.Call(levelCb);
            }
            uiContext.Tick();
            audioDevice.Tick();
            TickData();
        }

        /// <summary>
        /// exec(path, ...) loads the file, puts the compiled chunk in the path's stack slot and
        /// calls it with the remaining arguments, keeping all its results; exec("a.lua", 5)
        /// therefore runs a.lua with 5 and returns whatever it returns.
        /// </summary>
        private int Script_Exec(Thread l) {
            var pathV = (LString) l[1];
            if (pathV.IsNil)
                throw new ArgumentNullException("Path parameter expected.");
            var fn = LoadScript(pathV.ToString());
            if (fn == null)
                throw new Exception("The script could not be loaded.");
            l[1] = fn;
            l.Call(l.StackTop - 1, -1);
            return l.StackTop;
        }

        /// <summary>
        /// The stream is closed once the chunk is compiled and optimized, so the returned function
        /// no longer depends on the file.
        /// </summary>
        private Function LoadScript(string scriptName) {
            using (var rs = fs.Open(scriptName, FileAccess.Read,
                FileMode.Open, FileFlags.None)) {
                var fn = this.script.LoadFunction(rs);
                Function.Optimize(fn);
                return fn;
            }
        }

        /// <summary>
        /// level.begin(script, ...) passes every argument from the second one onward as the level's
        /// startup arguments.
        /// </summary>
        private int Script_BeginLevel(Thread l) {
            var levelScript = l[1].ToLString().ToString();
            BeginLevel(levelScript, l.GetStackElements(2, l.StackTop));
            return 0;
        }

        private int Script_EndLevel(Thread l) {
            EndLevel();
            return 0;
        }

        /// <summary>
        /// The callback name is removed from the stack so the remaining arguments shift down to
        /// index 1 before being forwarded; with no world the call returns no values.
        /// </summary>
        private int Script_Level_CallIn(Thread l) {
            if (world == null)
                return 0;
            var cbName = (LString) l[1];
            l.Remove(1);
            return world.CallInFromOuter(cbName, l.StackTop);
        }

        private int Script_Level_Pause(Thread l) {
            if (world == null)
                return 0;
            world.Pause();
            return 0;
        }

        private int Script_Level_Resume(Thread l) {
            if (world == null)
                return 0;
            world.Resume();
            return 0;
        }

        /// <summary>
        /// The stored scale is read only in BeginLevel, so it affects levels begun afterwards, not
        /// the current one.
        /// </summary>
        private int Script_Level_SetAtlasScale(Thread l) {
            levelAtlasScale = (float) l[1];
            return 0;
        }

        private float levelAtlasScale = 1.0f;

        /// <summary>
        /// Any running world is unloaded first, and the new one receives screen size, rotation,
        /// renderer, audio, outer script and atlas scale before LoadLevel runs its script.
        /// </summary>
        private void BeginLevel(string levelScript,
            params Value[] startupArgs) {
            if (world != null)
                world.Unload();
            world = new Game.World(resManager);
            world.RenderSize = ScreenSize;
            world.ScreenRotation = uiContext.ScreenRotation;
            world.InitRender(gx, quadBatch);
            world.AudioDevice = audioDevice;
            world.OuterScript = script;
            world.AtlasScale = levelAtlasScale;
            world.LoadLevel(levelScript, startupArgs);
            // Collecting right after a level swap frees the previous world's objects at a load
            // point instead of during play.
            GC.Collect();
        }

        /// <summary>
        /// Calling level.end with no level running does nothing.
        /// </summary>
        private void EndLevel() {
            if (world == null)
                return;
            world.Unload();
            world = null;
            GC.Collect();
        }

        /// <summary>
        /// Load exceptions are swallowed, so the script learns about a failure only through the
        /// returned IsLoaded value.
        /// </summary>
        private int Script_Music_Load(Thread l) {
            var pathV = (LString) l[1];
            try {
                audioDevice.BackgroundMusic.LoadTrack(fs, pathV.ToString());
            } catch (Exception) {
                // Tell the Lua script it failed
            }
            return l.SetReturnValues(audioDevice.BackgroundMusic.IsLoaded);
        }

        private int Script_Music_Unload(Thread l) {
            audioDevice.BackgroundMusic.UnloadTrack();
            return 0;
        }

        private int Script_Music_Play(Thread l) {
            audioDevice.BackgroundMusic.Play();
            return 0;
        }

        private int Script_Music_Pause(Thread l) {
            audioDevice.BackgroundMusic.Pause();
            return 0;
        }

        private int Script_Music_Stop(Thread l) {
            audioDevice.BackgroundMusic.Stop();
            return 0;
        }

        /// <summary>
        /// setLoop(true, start, end) takes times in seconds and uses them only when all three
        /// arguments are given; otherwise it loops the whole track. Bounds are clamped, so
        /// setLoop(true, -1, 999) on a 120 s track loops 0 to 120 s.
        /// </summary>
        private int Script_Music_SetLoop(Thread l) {
            var enableLoop = l[1].ToBool();
            if (enableLoop) {
                var start = TimeSpan.Zero;
                var end = TimeSpan.MaxValue;
                if (l.StackTop >= 3) {
                    start = TimeSpan.FromSeconds((double) l[2]);
                    end = TimeSpan.FromSeconds((double) l[3]);
                }
                var length = audioDevice.BackgroundMusic.Duration;
                if (start < TimeSpan.Zero)
                    start = TimeSpan.Zero;
                if (end > length)
                    end = length;
                audioDevice.BackgroundMusic.SetLoopPoints(start, end);
            } else {
                audioDevice.BackgroundMusic.ClearLoopPoints();
            }
            return 0;
        }

        /// <summary>
        /// volume(v) sets and returns v, and volume() with no arguments only reports the current
        /// value.
        /// </summary>
        private int Script_Music_Volume(Thread l) {
            float volume;
            if (l.StackTop >= 1) {
                volume = (float) l[1];
                audioDevice.BackgroundMusic.Volume = volume;
            } else {
                volume = audioDevice.BackgroundMusic.Volume;
            }
            return l.SetReturnValues(volume);
        }

        private int Script_Music_IsLoaded(Thread l) {
            return l.SetReturnValues(audioDevice.BackgroundMusic.IsLoaded);
        }

        private int Script_Music_IsPlaying(Thread l) {
            return l.SetReturnValues(audioDevice.BackgroundMusic.IsPlaying);
        }

        static int Script_Print(Thread l) {
            return 0;
        }

        void InitRenderer(GraphicsContext gx) {
            quadBatch = new TriBatch(gx);
        }

        void KillRenderer() {
            if (quadBatch != null) {
                quadBatch.Dispose();
                quadBatch = null;
            }
        }

        public void Render() {
            if (world != null)
                RenderWorld();
            uiContext.Render();
        }

        void RenderWorld() {
            world.Render();
        }

        /// <summary>
        /// Both registries get the same loaders, and the resource manager may spend at most 4 ms of
        /// each TickData call on loading work.
        /// </summary>
        void InitData(FileSystem fs) {
            packLoader = new PackLoader();
            RegisterLoaders(packLoader);
            resManager = new ResourceManager(fs);
            resManager.MaxTickTime = TimeSpan.FromMilliseconds(4);
            RegisterLoaders(resManager);
        }

        void RegisterLoaders(IResourceLoaderRegistry registry) {
            registry.RegisterResourceLoader(ResourceClasses.Blob,
                new BlobLoader());
            registry.RegisterResourceLoader(ResourceClasses.Index,
                new IndexLoader());
            registry.RegisterResourceLoader(ResourceClasses.PropertySets,
                new PropertySetsLoader());
            registry.RegisterResourceLoader(ResourceClasses.Texture,
                new TextureLoader());
            registry.RegisterResourceLoader(ResourceClasses.SpriteSet,
                new SpriteSetLoader());
            registry.RegisterResourceLoader(ResourceClasses.Font,
                new FontLoader());
            registry.RegisterResourceLoader(ResourceClasses.Skeleton2D,
                new Skeleton2DLoader());
            registry.RegisterResourceLoader(ResourceClasses.AudioClip,
                new AudioClipLoader());
        }

        void TickData() {
            resManager.Tick();
        }

        // IAP STUFF ======================================================

        private int Script_MakeIAP(Thread l) {
            // Each makeIAP call creates a new store scene; IAPComplete disposes it.
            pbStore = new PBStore(OnPurchased, OnConsumed);

            // The product index and object type are saved here so IAPComplete can pass them back
            // to the script.
            productListIndex = (int) l[1];
            objectType = (LString) l[2];
            pbStore.SetSelectedItemIndex(productListIndex);
            UISystem.PushScene(pbStore);
            AppMain.OpenIAPStore();
            return 0;
        }

        private static int productListIndex;
        private LString objectType;
        private PBStore pbStore;

        /// <summary>
        /// Only the purchase message completes the store flow through pbStore.OnComplete; the
        /// consume message has no completion callback.
        /// </summary>
        public void OnPurchased(InAppPurchaseProduct product) {
            new PBStoreMessage("You purchased \"" + product.Name + "\"",
                pbStore.OnComplete);
        }

        public void OnConsumed(InAppPurchaseProduct product, int count) {
            new PBStoreMessage("You consumed \"" + product.Name + "\"", null);
        }

        private static readonly LString lua_purchaseComplete =
            "purchaseComplete";

        /// <summary>
        /// Calls the optional global purchaseComplete(productIndex, objectType, success), then
        /// disposes the store whether or not the script handled it, so it relies on an earlier
        /// makeIAP having set pbStore.
        /// </summary>
        public void IAPComplete(bool success) {
            var fn = script.Globals[lua_purchaseComplete].ToCallable();
            if (!fn.IsNil) {
                script.SetStack(productListIndex,
                    objectType, success);
                script.Call(fn, 3, 0);
            }
            pbStore.Dispose();
            pbStore = null;
        }
    }
}
