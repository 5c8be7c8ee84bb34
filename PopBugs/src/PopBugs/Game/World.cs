/*
 * Runs a script-driven 2D game world: Lua scripts loaded from game-prefixed files create mobs with
 * capsule bodies and drawables, and receive callbacks as the simulation advances. Tick feeds timer
 * deltas into a fixed-step stepper whose steps alternate between a move phase (queued pin touches,
 * beforeMove, integration, afterMove, overlap detection) and a resolve phase (handleOverlap,
 * afterUpdate, out-of-bounds detection and handleOutOfBounds). Overlap and out-of-bounds results
 * are kept as index pairs into Mobs, so MobDestroyed must remap them whenever a mob is
 * swap-removed during a callback. Render, called separately, updates, sorts, draws and prunes
 * drawables, extrapolating mob positions by the time elapsed since the last move phase. Pause,
 * Resume and time warps act by disabling or scaling the shared timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cobalt;
using Cobalt.Audio;
using Cobalt.Base;
using Cobalt.Data;
using Cobalt.Render;
using Cobalt.UI;
using Henchmen.Lua;
using Henchmen.Lua.Libs;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using RngFactory = Cobalt.Base.Rng.LuaRngBinding;
using BlendMode = Cobalt.Render.BlendMode;
using FlipBook = Cobalt.Render.FlipBook;

namespace PopBugs.Game {
    /// <summary>
    /// Owns the Lua State, the mob list and the drawable list; disposing it calls Unload, which
    /// shuts rendering down and closes every registered resource pack.
    /// </summary>
    public class World : IDisposable {
        // -----------------------------------------------------------------------
        // CONSTANTS
        // -----------------------------------------------------------------------
        public const int MaxMobs = 512;
        
        /// <summary>
        /// One stepper tick is 1/30 s; a full move-and-resolve cycle takes two ticks, so simulated
        /// time advances by 2/30 s per cycle.
        /// </summary>
        static readonly TimeSpan StepTime = TimeSpan.FromSeconds(1.0/30);
        
        /// <summary>
        /// Prepended to every script name opened by LoadLevel and Script_Exec; e.g. exec of "a.lua"
        /// opens "game/a.lua".
        /// </summary>
        const string GameScriptsPrefix = "game/";
        
        /// <summary>
        /// Key stored in a mob's table by Script_Mob_Destroy; its presence alone marks the mob
        /// dead, which makes destroy idempotent and isAlive return false.
        /// </summary>
        static readonly Value kIsDead = Value.CreateSentinel("kIsDead");
        
        /// <summary>
        /// Names of global functions in the game script, invoked at fixed points of StepSimulation,
        /// the pin pass and the overlap and out-of-bounds passes.
        /// </summary>
        static readonly LString CbName_BeforeMove = "beforeMove";
        static readonly LString CbName_AfterMove = "afterMove";
        static readonly LString CbName_AfterUpdate = "afterUpdate";
        static readonly LString CbName_HandleOverlap = "handleOverlap";
        static readonly LString CbName_HandleOutOfBounds = "handleOutOfBounds";
        static readonly LString CbName_HandlePin = "handlePin";

        // -----------------------------------------------------------------------
        // FIELDS
        // -----------------------------------------------------------------------
        HashSet<PackHandle> packs = new HashSet<PackHandle>();
        /// <summary>
        /// Source of game resources and of the file system used to open scripts.
        /// </summary>
        ResourceManager resMgr;
        /// <summary>
        /// Live mobs, compacted by swapping the last mob into a destroyed mob's slot, so a mob's
        /// index can change whenever another mob is destroyed.
        /// </summary>
        internal SList<Mob> Mobs;
        /// <summary>
        /// Mobs whose pin body contains a pin point, gathered per launch; an entry is set to null
        /// if its mob is destroyed while the pin handler runs.
        /// </summary>
        internal SList<Mob> hits;
        /// <summary>
        /// Clock behind Tick and render time; disabled while paused or loading, and scaled by the
        /// product of the active time warps.
        /// </summary>
        DeltaTimer timer = new DeltaTimer();
        /// <summary>
        /// Turns variable timer deltas into whole StepTime ticks; each consumed tick runs one phase
        /// of StepSimulation.
        /// </summary>
        TimeStepper timeStepper = new TimeStepper(StepTime);
        /// <summary>
        /// Current position of the overlap or out-of-bounds handler loop, kept in a field so
        /// MobDestroyed can step it back when entries at or before it are removed.
        /// </summary>
        int overlapIterIndex;
        /// <summary>
        /// Index pairs into Mobs: overlapping pairs (A &lt; B) after UpdateOverlapList, then
        /// out-of-bounds mobs as (i, i) after UpdateOutOfBoundsList.
        /// </summary>
        SList<IdxPair> overlapping;
        /// <summary>
        /// Pin points in game units queued by LaunchPin and consumed at the start of the next move
        /// phase.
        /// </summary>
        SList<Vec2> pinLaunches;
        /// <summary>
        /// Optional body set by setPlayArea; when present, a mob must also intersect it to count as
        /// in bounds.
        /// </summary>
        Body gameBounds;
        /// <summary>
        /// Extra margin added on every side of the field rectangle in the out-of-bounds test.
        /// </summary>
        float gameBoundsScreenPadding;
        /// <summary>
        /// Nesting count of Pause calls; the timer runs only while it is zero.
        /// </summary>
        int pauseCount;
        /// <summary>
        /// Warp factors currently in force; their product becomes the timer's scale.
        /// </summary>
        SList<float> timeWarps;
        /// <summary>
        /// Simulated time, advanced by two StepTimes at each move phase and reported to scripts by
        /// now().
        /// </summary>
        Time now;
        /// <summary>
        /// 0 means the next step is the move phase, 1 the resolve phase.
        /// </summary>
        int stepPhase;
        /// <summary>
        /// Reused 1-based array passed to handlePin; cleared after each call.
        /// </summary>
        Table pinHitTable = new Table(16, 0);
        /// <summary>
        /// Scratch buffer of world-space capsules; Transform replaces it with a larger array when a
        /// body has more parts than it holds.
        /// </summary>
        Capsule[] tmpBody = new Capsule[8];
        /// <summary>
        /// Lua state running the game scripts; it is also passed as the thread to drawable
        /// callbacks during Render.
        /// </summary>
        State script;
        /// <summary>
        /// Metatables whose __index tables expose the script methods of bodies, mobs, drawables and
        /// sound players; each is assigned to its objects when they are created.
        /// </summary>
        Table bodyMetatable;
        Table mobMetatable;
        Table drawableMetatable;
        Table audioPlayerMetatable;
        /// <summary>
        /// Reused comparer; its Line is set before each sort in Script_GetMobsUnderCapsule.
        /// </summary>
        MobDistComparer distComparer = new MobDistComparer();
        /// <summary>
        /// Scratch result list for getMobsUnderCapsule.
        /// </summary>
        SList<Mob> tmpMobList;
        /// <summary>
        /// Render target; null until InitRender and after KillRender, which makes Render return
        /// without drawing.
        /// </summary>
        TriBatch batch;
        Time renderTime;
        /// <summary>
        /// Render time minus simulation time; mobs are drawn at Position + Velocity times this
        /// value, and it can be negative when now is ahead of the render time.
        /// </summary>
        float secondsSinceLastUpdate;
        /// <summary>
        /// Multiplies the linear part of each skeleton slot transform before drawing.
        /// </summary>
        float atlasScale = 1.0f;
        /// <summary>
        /// Game field extent in game units, centered on the origin; set from RenderSize by
        /// LoadLevel (width and height swapped for Rotate90) or by setViewport.
        /// </summary>
        SizeF gameFieldSize;
        /// <summary>
        /// Every live drawable; Render re-sorts it each frame and removes dead entries.
        /// </summary>
        SList<Drawable> drawables;
        
        /// <summary>
        /// Pair of mob indices stored as ushort; the MaxMobs limit of 512 keeps indices in range.
        /// </summary>
        struct IdxPair {
            public ushort A;
            public ushort B;
            
            public IdxPair(int a, int b) {
                this.A = (ushort)a;
                this.B = (ushort)b;
            }
        }
        
        /// <summary>
        /// Orders mobs by descending ZOrder, so the highest mob comes first; e.g. ZOrder 5 and 2
        /// gives 2 - 5 = -3, placing 5 first.
        /// </summary>
        class MobHeightComparer : System.Collections.Generic.IComparer<Mob> {
            public static readonly MobHeightComparer Instance = new MobHeightComparer();

            public int Compare(Mob a, Mob b) {
                return b.ZOrder - a.ZOrder;
            }
        }

        /// <summary>
        /// Orders mobs by the projection of their position onto Line's direction, measured from
        /// Line.P, so mobs nearer the line's start come first.
        /// </summary>
        class MobDistComparer : System.Collections.Generic.IComparer<Mob> {
            public Line2 Line;

            public int Compare(Mob a, Mob b) {
                if(a == b) {
                    return 0;
                }
                
                // V is not normalized; that scales both projections equally and keeps the order,
                // and a zero V makes every pair compare equal.
                float aLineDist = Vec2.Dot(a.Position - Line.P, Line.V);
                float bLineDist = Vec2.Dot(b.Position - Line.P, Line.V);
                
                if(aLineDist > bLineDist) {
                    return 1;
                }
                if(aLineDist < bLineDist) {
                    return -1;
                }
                return 0;
            }
        }

        // -----------------------------------------------------------------------
        // DRAWABLE ITEMS
        // -----------------------------------------------------------------------
        abstract class Drawable : Table {
            // Constants
            public const int MinLayer = -31;
            /// <summary>
            /// Script_Drawable_Layer clamps requested layers into MinLayer..MaxLayer.
            /// </summary>
            public const int MaxLayer = 32;
            /// <summary>
            /// Optional function field on the drawable's table, called with the drawable when
            /// Render removes it after IsAlive becomes false.
            /// </summary>
            static LString CbName_OnDestroy = "onDestroy";

            // Persistent fields
            public int Layer;
            /// <summary>
            /// Position in the drawables list before this frame's sort; used as the final tie-break
            /// so equal items keep their previous order.
            /// </summary>
            public int StableIndex;
            /// <summary>
            /// Mob, Drawable, SkeletonSlotAttachment or null; GetRenderMatrix resolves it into a
            /// parent transform, and any other object gives identity.
            /// </summary>
            public object Attachment;
            public Vec2 Offset;
            public float Rotation;
            public float Scale;
            public Rgba Tint;
            /// <summary>
            /// Cleared by destroy or by a skeleton reaching its destroy entry; Render skips drawing
            /// it and then removes it.
            /// </summary>
            public bool IsAlive;

            // Static fields
            public static readonly IComparer<Drawable> Comparer = new LayerComparer();
            
            // Sorting comparer class
            class LayerComparer : IComparer<Drawable> {
                /// <summary>
                /// Order: layer ascending; then drawables not attached to a mob before those
                /// attached to one; then attached mobs by ascending ZOrder; then StableIndex. Two
                /// drawables on the same mob fall straight to StableIndex.
                /// </summary>
                public int Compare(Drawable a, Drawable b) {
                    int diff = a.Layer - b.Layer;
                    if(diff != 0) {
                        return diff;
                    }
                    
                    Mob aAtt = a.Attachment as Mob;
                    Mob bAtt = b.Attachment as Mob;
                    if(aAtt != bAtt) {
                        // Non-mob attachments appear behind mobs
                        if(aAtt == null) {
                            return -1;
                        }
                        if(bAtt == null) {
                            return 1;
                        }
                        
                        // Lower ZOrder sorts first and is drawn first, behind higher ones; e.g.
                        // ZOrder 1 is drawn before ZOrder 4.
                        if((diff = aAtt.ZOrder - bAtt.ZOrder) != 0) {
                            return diff;
                        }
                    }
                    
                    return a.StableIndex - b.StableIndex;
                }
            }
            
            // Constructor
            public Drawable() {
                // Defaults: unit scale, opaque white tint, alive.
                this.Scale = 1;
                this.Tint = new Rgba(0xFF, 0xFF, 0xFF, 0xFF);
                this.IsAlive = true;
            }
            
            // Method that are part of the main lifecycle
            public virtual void Update(Time now, Thread l) {
            }
            
            // Methos that are fired based on events
            public void OnDestroy(Thread l) {
                RunCallback(l, CbName_OnDestroy);
            }
            
            // Helpers
            protected void RunCallback(Thread l, LString callbackName) {
                // The callback is read from the drawable's own table by name; a nil value means no
                // handler and nothing is called.
                Value cb = this[callbackName];
                if(cb.IsNil) {
                    return;
                }
                
                // The drawable itself is passed as the first argument, so scripts can define the
                // callback as a method; results are discarded.
                l.SetStack(cb, this);
                l.Call(1, 0);
            }
            
            protected void RunCallback(Thread l, LString callbackName, Value arg0) {
                Value cb = this[callbackName];
                if(cb.IsNil) {
                    return;
                }
                
                l.SetStack(cb, this, arg0);
                l.Call(2, 0);
            }
            
            protected void RunCallback(Thread l, LString callbackName, Value arg0, Value arg1) {
                Value cb = this[callbackName];
                if(cb.IsNil) {
                    return;
                }
                
                l.SetStack(cb, this, arg0, arg1);
                l.Call(3, 0);
            }
        }

        class SpriteDrawable : Drawable {
            // Persistent fields
            public Sprite Sprite;
        }
        
        class FullScreenQuadDrawable : Drawable {
            // Persistent fields
            public Sprite Sprite;
            public BlendMode BlendMode;
            public int Border = 1;
        }
        
        /// <summary>
        /// Drawable with its own clock, whose elapsed time drives its animation independently of
        /// other drawables and can be rescaled through TimeScale.
        /// </summary>
        abstract class AnimatedDrawable : Drawable {
            Clock clock;
            
            protected AnimatedDrawable() {
                // The clock begins at unit speed.
                clock.TimeScale = 1.0f;
            }
            
            public void Start(Time now) {
                clock.Resume(now);
            }
            
            /// <summary>
            /// The time argument is not used; the clock is paused where it stands.
            /// </summary>
            public void Pause(Time now) {
                clock.Pause();
            }
            
            public float TimeScale {
                get {
                    return clock.TimeScale;
                }
                set {
                    clock.TimeScale = value;
                }
            }
            
            public Time ClockTime {
                get {
                    // Converts the clock's elapsed span into a Time on the same zero base as the
                    // world's now.
                    return Time.Zero + clock.Elapsed;
                }
            }
            
            /// <summary>
            /// Advances the clock to now; derived classes call this before reading ClockTime.
            /// </summary>
            public override void Update(Time now, Thread l) {
                clock.Update(now);
            }
        }
        
        class FlipBookDrawable : AnimatedDrawable {
            // Persistent fields
            public FlipBook FlipBook;
        }
        
        /// <summary>
        /// Skeleton animation with a timed queue of one-off animations over a looping idle
        /// animation. Times in the queue are on this drawable's own clock (ClockTime), not world
        /// time.
        /// </summary>
        abstract class BasicSkeletonDrawable : AnimatedDrawable {
            // Constants
            public readonly static LString DestroyAnimName = "!!<destroy>";
            static readonly LString CbName_OnPlaySound = "onPlaySound";
            
            // Persistent fields
            public LString IdleName = "idle";
            public Skeleton2D.Pose Pose;
            public Skeleton2D.AnimationPlayer AnimPlayer;
            public SpriteSet Sprites;
            /// <summary>
            /// Clock time at which the idle animation restarted, i.e. the end of the last completed
            /// queue entry; idle playback is offset from it.
            /// </summary>
            Time idleStartTime;
            /// <summary>
            /// Entries sorted by StartTime and non-overlapping: adding an entry drops later ones
            /// and trims the previous one's end to the new start.
            /// </summary>
            SList<AnimEntry> animQueue;
            /// <summary>
            /// Thread set only around the LoadAnimation and AnimationTime calls in Update, so
            /// animation events are forwarded only while it is set.
            /// </summary>
            Thread l;
            
            struct AnimEntry {
                public LString Name;
                public Time StartTime;
                public TimeSpan Duration;
                public float PlaySpeed;
                
                /// <summary>
                /// Setting EndTime adjusts Duration and clamps it at zero, so an end before the
                /// start leaves a zero-length entry.
                /// </summary>
                public Time EndTime {
                    get {
                        return StartTime + Duration;
                    }
                    set {
                        Duration = value - StartTime;
                        if(Duration < TimeSpan.Zero) {
                            Duration = TimeSpan.Zero;
                        }
                    }
                }
            }
            
            // Constructor
            protected BasicSkeletonDrawable(Skeleton2D skel) {
                // Each drawable owns its own pose and player built from the shared skeleton
                // resource; the player's events are routed to OnEventRaised.
                Pose = skel.CreatePose();
                AnimPlayer = skel.CreateAnimationPlayer(Pose);
                AnimPlayer.EventTriggered += OnEventRaised;
            }
            
            /// <summary>
            /// Forwards a "playSound" event to the script as onPlaySound(self, soundName,
            /// delaySeconds); events with any other target name, or lacking the expected fields,
            /// are ignored.
            /// </summary>
            void OnEventRaised(Skeleton2D.AnimationPlayer sender, PropertySet eventData, TimeSpan delay) {
                // The event raise is only valid inside the lifecycle
                // of this object.
                if(l == null) {
                    return;
                }

                // Look for the target name
                PropertyValue target = eventData["Target"];
                // The event's Target must be a property set carrying a string Name; anything else
                // is dropped.
                if(target.PropertyType != PropertyType.PropertySet) {
                    return;
                }
                PropertyValue targetName = target.AsPropertySet()["Name"];
                if(targetName.PropertyType != PropertyType.String) {
                    return;
                }
                string targetNameString = targetName.AsString();
                
                // Handle the event we know about
                switch(targetNameString) {
                    case "playSound": {
                        // The sound name is read from the event's "string" entry.
                        PropertyValue soundNameV = eventData["string"];
                        if(soundNameV.PropertyType != PropertyType.String) {
                            return;
                        }
                        // The event's delay is passed to the script in seconds.
                        RunCallback(l, CbName_OnPlaySound, (LString)soundNameV.AsString(), delay.TotalSeconds);
                        break;
                    }
                    default: {
                        return;
                    }
                }
            }
            
            // Trigger a one-off animation
            public void TriggerAnimation(LString name, TimeSpan delay, float playSpeed = 1.0f) {
                // Starts name at ClockTime + delay, replacing whatever was queued from that point
                // on. E.g. queue [A 0-1 s, B 1-2 s], trigger C at 0.5 s: B is dropped, A's end is
                // trimmed to 0.5 s, and C starts at 0.5 s.
                Time startTime = ClockTime + delay;
                
                // Eliminate enumerations starting after this one,
                // and also tweak the duration of the tail end of
                // previous enumerations.
                while(animQueue.Count != 0 && animQueue[animQueue.Count-1].StartTime > startTime) {
                    animQueue.RemoveAt(animQueue.Count - 1);
                }
                // Trimming happens before the name is checked, so a nil name cancels the rest of
                // the queue and lets idle resume at startTime, and an unknown name still trims.
                if(animQueue.Count != 0) {
                    if(animQueue[animQueue.Count - 1].EndTime > startTime) {
                        animQueue.Items[animQueue.Count - 1].EndTime = startTime;
                    }
                }
                
                if(name.IsNil) {
                    return;
                }
                
                AnimEntry entry;
                entry.PlaySpeed = playSpeed;
                entry.StartTime = startTime;
                
                Skeleton2D.AnimationInfo? anim = Pose.Skeleton.FindAnimation(name.ToString());
                if(anim != null) {
                    entry.Name = anim.Value.Name;
                    // Queued duration is the animation length divided by playSpeed; e.g. a 1 s
                    // animation at speed 2 occupies 0.5 s.
                    entry.Duration = new TimeSpan((long)(anim.Value.Length.Ticks / playSpeed));
                } else if(name == DestroyAnimName) {
                    entry.Name = DestroyAnimName;
                    // The destroy marker has no length; it only needs a start time.
                    entry.Duration = TimeSpan.Zero;
                } else {
                    // Unknown animation - ignore this request
                    return;
                }
                
                animQueue.Add(entry);
            }

            public void QueueAnimation(LString name, TimeSpan delay, float playSpeed = 1.0f) {
                // Starts after the last queued entry ends (or at ClockTime if the queue is empty)
                // plus delay, then converts that back into a delay for TriggerAnimation. E.g.
                // ClockTime 2 s, last entry ends at 3.5 s, delay 0.5 s: start 4 s, passed as a 2 s
                // delay. With a non-negative delay nothing already queued is removed.
                Time prevEndTime = animQueue.Count != 0 ? animQueue[animQueue.Count - 1].EndTime : ClockTime;
                Time startTime = prevEndTime + delay;
                TriggerAnimation(name, startTime - ClockTime, playSpeed);
            }

            public void QueueAnimation(LString name) {
                QueueAnimation(name, TimeSpan.Zero);
            }
            
            // Functions the user can use
            public void SetIdle(LString name) {
                // Takes effect on the next Update in which no queue entry is playing.
                IdleName = name;
            }
            
            /// <summary>
            /// Replaces the passed time with ClockTime, so every queue comparison uses the
            /// drawable's own clock.
            /// </summary>
            public override void Update(Time now, Thread l) {
                base.Update(now, l);
                now = ClockTime;
                
                LString name;
                
                // Drop the completed animations
                while(animQueue.Count != 0 && animQueue[0].EndTime < now) {
                    name = animQueue[0].Name;
                    if(name == DestroyAnimName) {
                        IsAlive = false;
                        return;
                    }
                    else if(name.Equals(AnimPlayer.AnimationName)) {
                        AnimPlayer.AnimationTime = animQueue[0].Duration;
                    }
                    
                    // Idle restarts from where the most recently completed entry ended.
                    idleStartTime = animQueue[0].EndTime;
                    animQueue.RemoveAt(0);
                }
                
                // Determine what's being played
                name = IdleName;
                Time startTime = idleStartTime;
                float playSpeed = 1.0f;
                
                // The head entry plays only once its start has passed; before that the idle
                // animation runs from idleStartTime.
                if(animQueue.Count != 0) {
                    AnimEntry entry = animQueue[0];
                    if(entry.StartTime <= now) {
                        name = animQueue[0].Name;
                        startTime = animQueue[0].StartTime;
                        playSpeed = animQueue[0].PlaySpeed;
                    }
                    // name is still the idle name unless the head entry has started, so a destroy
                    // entry at the head takes effect only at its start time.
                    if(name == DestroyAnimName) {
                        IsAlive = false;
                        return;
                    }
                }
                
                // LoadAnimation runs only when the animation changes; l is set around it so events
                // it triggers reach onPlaySound.
                if(!name.Equals(AnimPlayer.AnimationName)) {
                    this.l = l;
                    AnimPlayer.LoadAnimation(name);
                    this.l = null;
                }
                
                // Offset into the animation: time since its start, scaled by playSpeed, wrapped by
                // the animation length so idle and queued animations loop. E.g. a 2 s idle started
                // 5 s ago plays at 1 s.
                TimeSpan offset = now - startTime;
                if(playSpeed != 1.0f) {
                    offset = new TimeSpan((long)(offset.Ticks * playSpeed));
                }
                if(AnimPlayer.AnimationLength > TimeSpan.Zero) {
                    offset = Helpers.Mod(offset, AnimPlayer.AnimationLength);
                }

                this.l = l;
                AnimPlayer.AnimationTime = offset;
                this.l = null;
                // Recomputes pose values changed by the new animation time before the draw pass
                // reads SlotStates.
                Pose.UpdateDirtyValues();
            }
        }
        
        class SkeletonDrawable : BasicSkeletonDrawable {
            /// <summary>
            /// Bitset over attachment indices, 32 per uint; a set bit hides that attachment in
            /// DrawSkeleton. Null until the first HideTaggedLayers call, meaning nothing is hidden.
            /// </summary>
            public uint[] SlotMask;
            
            public SkeletonDrawable(Skeleton2D skel) : base(skel) {
            }
            
            public void HideTaggedLayers(LString tag) {
                Skeleton2D.AttachmentInfo[] attachments = Pose.Skeleton.AttachmentInfos;
                if(SlotMask == null) {
                    // Sized by rounding up; e.g. 40 attachments need (40 + 31) / 32 = 2 words.
                    SlotMask = new uint[(attachments.Length+31)/32];
                }
                for(int i = 0; i < attachments.Length; i++) {
                    // Tags match as substrings of the attachment image name; attachment 37 maps to
                    // word 1, bit 5.
                    if(attachments[i].ImageName.IndexOf(tag) != -1) {
                        SlotMask[i / 32] |= 1u << (i % 32);
                    }
                }
            }

            public void ShowTaggedLayers(LString tag) {
                // Without a mask nothing is hidden, so there is nothing to show.
                if(SlotMask == null) {
                    return;
                }
                Skeleton2D.AttachmentInfo[] attachments = Pose.Skeleton.AttachmentInfos;
                for(int i = 0; i < attachments.Length; i++) {
                    if(attachments[i].ImageName.IndexOf(tag) != -1) {
                        SlotMask[i / 32] &= ~(1u << (i % 32));
                    }
                }
            }
            
            // Creates an attachment that follows the slot whose default
            // attachment has the given image name. Returns null if the slot
            // isn't found or it doesn't have a default attachment.
            public SkeletonSlotAttachment CreateSlotAttachment(LString slotImageName) {
                Skeleton2D.SlotInfo[] slots = Pose.Skeleton.SlotInfos;
                Skeleton2D.AttachmentInfo[] attachments = Pose.Skeleton.AttachmentInfos;

                int slotIndex;
                for(slotIndex = 0; slotIndex < slots.Length; slotIndex++) {
                    Skeleton2D.SlotInfo info = slots[slotIndex];
                    // DefaultAttachment is relative to the slot's FirstAttachment, with -1 meaning
                    // the slot has none.
                    int attachIdx = info.DefaultAttachment;
                    if(attachIdx == -1) {
                        continue;
                    }
                    attachIdx += info.FirstAttachment;
                    if(attachments[attachIdx].ImageName == slotImageName) {
                        break;
                    }
                }
                // Reaching the end of the slots means none matched.
                if(slotIndex == slots.Length) {
                    return null;
                }
                return new SkeletonSlotAttachment(this, slotIndex);
            }
        }
        
        // A skeleton that mimics a fullscreen quad animation. The main
        // difference is that the transform is given in terms of the
        // relative sizes of the sprite and the screen, rather than in
        // terms of the world-space pixels.
        class AnimatedFullscreenQuadDrawable : BasicSkeletonDrawable {
            /// <summary>
            /// Blend mode used by DrawAnimatedFullscreenQuad; only the pose's slot 0 is drawn for
            /// this kind.
            /// </summary>
            public BlendMode BlendMode;
            
            public AnimatedFullscreenQuadDrawable(Skeleton2D skel) : base(skel) {
            }
        }
        
        // An attachment that is tied to a particular slot on a skeleton.
        sealed class SkeletonSlotAttachment {
            /// <summary>
            /// Records a skeleton and slot index; GetRenderMatrix composes the skeleton's render
            /// matrix with that slot's current matrix each time it is asked.
            /// </summary>
            public SkeletonSlotAttachment(World.SkeletonDrawable skeleton, int slotIndex) {
                this.Skeleton = skeleton;
                this.SlotIndex = slotIndex;
            }
            
            public World.SkeletonDrawable Skeleton {
                get;
                private set;
            }
            public int SlotIndex {
                get;
                private set;
            }
        }

        /// <summary>
        /// Script-visible wrapper that forwards each member to the ClipPlayer it holds.
        /// </summary>
        class AudioPlayer : Table {
            private ClipPlayer player;
            
            public AudioPlayer(ClipPlayer player) {
                this.player = player;
            }
            
            public bool IsPlaying {
                get {
                    return player.IsPlaying;
                }
            }
            public float Volume {
                get {
                    return player.Volume;
                }
                set {
                    player.Volume = value;
                }
            }
            public TimeSpan PlaybackTime {
                get {
                    return player.PlaybackTime;
                }
                set {
                    player.PlaybackTime = value;
                }
            }
            public void Play() {
                player.Play();
            }
            public void Stop() {
                player.Stop();
            }
            public void Release() {
                player.Release();
            }
        }
        
        // -----------------------------------------------------------------------
        // CONSTRUCTOR/DESTRUCTOR
        // -----------------------------------------------------------------------
        public World(ResourceManager resMgr) {
            this.resMgr = resMgr;
            // Preallocates the mob list at MaxMobs and smaller lists for hits, overlaps and pin
            // points; scripting is set up last, after those exist.
            this.Mobs = new SList<Mob>(MaxMobs);
            this.hits = new SList<Mob>(4);
            this.overlapping = new SList<IdxPair>(128);
            this.pinLaunches = new SList<Vec2>(1);
            
            InitScripting();
        }

        /// <summary>
        /// Stops rendering first, then closes all registered packs.
        /// </summary>
        public void Unload() {
            KillRender();
            ReleaseResourcePacks();
        }

        void IDisposable.Dispose() {
            Unload();
        }
        
        // -----------------------------------------------------------------------
        // RESOURCES
        // -----------------------------------------------------------------------
        void RegisterPack(LString path, LString prefix) {
            PackHandle packHandle;
            // HashSet.Add returns false when an equal handle is already present; the new handle is
            // then closed, so each kept handle is closed once in ReleaseResourcePacks.
            resMgr.RegisterPack(path.ToString(), prefix, out packHandle);
            if(!packs.Add(packHandle)) {
                // Already registered
                packHandle.Close();
            }
        }
        
        void ReleaseResourcePacks() {
            foreach(PackHandle pack in packs) {
                pack.Close();
            }
            // Clearing lets packs be registered again after a release.
            packs.Clear();
        }

        ResourceHandle GetGameResourceHandle(LString name) {
            return resMgr.Find(name);
        }
        
        Resource GetGameResource(LString name) {
            // The handle is disposed on return; the result is null when the name is not found.
            using(var resHandle = GetGameResourceHandle(name)) {
                return resHandle != null ? resHandle.GetResource() : null;
            }
        }
        
        // -----------------------------------------------------------------------
        // GAME STATE
        // -----------------------------------------------------------------------
        public void LoadLevel(string levelScriptName, params Value[] startupParams) {
            // Timer and stepper are stopped and reset so time spent loading and running the init
            // script does not become pending simulation steps.
            this.timer.Enabled = false;
            this.timer.Reset();
            this.timeStepper.Reset();

            // Execute the initialization script
            Function luaGameInit;
            // Level scripts are read under the game script prefix; the compiled chunk is then run
            // with the startup parameters as its arguments.
            using(Stream levelScriptStream = resMgr.FileSystem.Open(GameScriptsPrefix + levelScriptName, FileAccess.Read, FileMode.Open, FileFlags.None)) {
                luaGameInit = script.LoadFunction(levelScriptStream);
            }
            Function.Optimize(luaGameInit);
            // The field size starts as the render size, swapped for a 90 degree rotation, and is
            // published to scripts as draw.renderWidth and draw.renderHeight before the script
            // runs.
            gameFieldSize = RenderSize;
            if(ScreenRotation == Cobalt.UI.ScreenRotation.Rotate90) {
                gameFieldSize = new SizeF(gameFieldSize.Height, gameFieldSize.Width);
            }
            ((Table)script.Globals["draw"])["renderWidth"] = gameFieldSize.Width;
            ((Table)script.Globals["draw"])["renderHeight"] = gameFieldSize.Height;
            // Stack layout for the call: slot 1 holds the chunk, slots 2 and up the startup
            // values, deep copied so the script shares no tables with the caller.
            script.StackTop = startupParams.Length + 1;
            script[1] = luaGameInit;
            for(int i = 0; i < startupParams.Length; i++) {
                script[i + 2] = Helpers.DeepCopyValue(startupParams[i]);
            }
            script.Call(startupParams.Length, 0);
            
            // Ticking resumes only after the init script returns.
            this.timer.Enabled = true;
        }
        
        public void Pause() {
            // Only the first of nested Pause calls disables the timer; e.g. Pause, Pause, Resume
            // leaves the game paused.
            if(++pauseCount == 1) {
                this.timer.Enabled = false;
            }
        }
        
        public void Resume() {
            // An unbalanced Resume throws rather than letting the count go negative.
            if(pauseCount == 0) {
                throw new InvalidOperationException("Resumed more times than we've paused.");
            }
            if(--pauseCount == 0) {
                this.timer.Enabled = true;
            }
        }
        
        // Adds a multiplicative time warp that affects all in-game
        // simulation. Can be undone later using RemoveTimeWarp.
        // Args:
        //   warpValue - a non-negative number
        public void AddTimeWarp(float warpValue) {
            // Zero is allowed and freezes simulated time while it is active.
            if(warpValue < 0) {
                throw new ArgumentOutOfRangeException("warpValue");
            }
            timeWarps.Add(warpValue);
            UpdateTimeWarp();
        }
        
        // Removes a previously added time warp value.
        // Args:
        //   warpValue - a time warp value previously passed to
        //               AddTimeWarp
        public void RemoveTimeWarp(float warpValue) {
            // Removal needs an exact float match with an active warp.
            if(!timeWarps.Remove(warpValue)) {
                throw new InvalidOperationException("Can't find the time warp to be removed.");
            }
            UpdateTimeWarp();
        }
        
        void UpdateTimeWarp() {
            // Warps combine by multiplication; e.g. warps 0.5 and 3 give a timer scale of 1.5, and
            // with none the scale is 1.
            float warpValue = 1;
            foreach(float value in timeWarps) {
                warpValue *= value;
            }
            timer.TimeScale = warpValue;
        }
        
        // -----------------------------------------------------------------------
        // SIMULATION
        // -----------------------------------------------------------------------
        public void Tick() {
            if(pauseCount == 0) {
                // Each consumed step runs one phase of StepSimulation; a long frame can run
                // several in one Tick.
                timeStepper.AddTime(timer.GetDelta());
                while(timeStepper.TryConsumeStep()) {
                    StepSimulation();
                }
            } else {
                // For consistency, discard the pin strokes received while
                // paused
                pinLaunches.Count = 0;
            }
        }

        /// <summary>
        /// Converts a screen touch in pixels to game units centered on the origin with y pointing
        /// up, and queues it. E.g. render and field both 960x544: pixel (0, 0) becomes (-480, 272)
        /// and pixel (480, 272) becomes (0, 0).
        /// </summary>
        public void LaunchPin(float x, float y) {
            // Find the current coordinate ranges
            Size renderSize = RenderSize;
            SizeF fieldSize = FieldSize;
            ScreenRotation screenRot = ScreenRotation;
            // With Rotate90 the render size is used with width and height exchanged.
            if(screenRot == Cobalt.UI.ScreenRotation.Rotate90) {
                // Swap width and height
                renderSize = new Size(renderSize.Height, renderSize.Width);
            }
            
            // Center the coordinates
            x -= renderSize.Width / 2;
            y -= renderSize.Height / 2;
            
            // Translate to in-game units
            x *= fieldSize.Width / renderSize.Width;
            // Field units per pixel; the ratio differs from 1 when the field was changed by
            // setViewport.
            y *= fieldSize.Height / renderSize.Height;
            
            // Flip `y`
            y *= -1;
            
            pinLaunches.Add(new Vec2(x, y));
        }
        
        /// <summary>
        /// Collects every mob whose pin body, placed by the mob's orientation matrix, contains the
        /// point, and passes them highest first to handlePin.
        /// </summary>
        void DoLaunchPin(Vec2 pt) {
            if(pauseCount != 0) {
                return;
            }

            foreach(Mob mob in Mobs) {
                Body body = mob.PinBody;
                // Mobs without a pin body, or whose body has no parts array, cannot be hit.
                if(body == null || body.Parts == null) {
                    continue;
                }
                
                Matrix3x3A orientMat;
                mob.GetOrientationMatrix(out orientMat);
                Transform(body.Parts, ref orientMat, ref tmpBody);
                for(int i = 0; i < body.Parts.Length; ++i) {
                    if(tmpBody[i].Contains(pt)) {
                        hits.Add(mob);
                        // One containing capsule is enough; each mob is added once.
                        break;
                    }
                }
            }
            
            // Order the hit mobs by their height from the background
            Array.Sort(hits.Items, 0, hits.Count, MobHeightComparer.Instance);
            
            // hits is cleared only after the handler returns, so MobDestroyed can null out entries
            // while it runs.
            CallHitHandlers();
            hits.Clear();
        }
        
        void CallHitHandlers() {
            if(hits.Count == 0) {
                return;
            }

            for(int i = 0; i < hits.Count; ++i) {
                // Lua arrays are 1-based, so hits[0] goes to key 1.
                pinHitTable[i+1] = hits[i];
            }
            RunScriptCallback(CbName_HandlePin, pinHitTable);
            pinHitTable.Clear();
        }
        
        void StepSimulation() {
            // Phase 0: queued pin points are processed first, then time advances and mobs move
            // between beforeMove and afterMove, and overlaps are computed from the new positions.
            if(stepPhase == 0) {
                foreach(Vec2 pt in pinLaunches) {
                    DoLaunchPin(pt);
                }
                pinLaunches.Count = 0;

                // Phase 0 covers both ticks of the cycle, so time advances by twice StepTime: 2/30
                // s, about 0.067 s.
                TimeSpan stepTime = StepTime + StepTime;
                now += stepTime;
                
                float stepTimeS = (float)stepTime.TotalSeconds;
                
                RunScriptCallback(CbName_BeforeMove);
                
                for(int i = 0; i < Mobs.Count; ++i) {
                    Mob mob = Mobs.Items[i];
                    // Explicit Euler step with the doubled step; e.g. velocity (30, 0) moves a mob
                    // 2 units per cycle.
                    mob.Position += mob.Velocity * stepTimeS;
                }
                
                RunScriptCallback(CbName_AfterMove);
                
                UpdateOverlapList();
                
                stepPhase = 1;
            } else {
                // Phase 1: overlap handlers see the pairs found in the previous phase, then
                // afterUpdate runs; the out-of-bounds pass reuses the overlapping list, so it must
                // run after the overlap handlers finish.
                CallOverlapHandlers();
                
                RunScriptCallback(CbName_AfterUpdate);
                
                UpdateOutOfBoundsList();
                CallOutOfBoundsHandlers();
                
                stepPhase = 0;
            }
        }
        
        void UpdateOverlapList() {
            // Tests every unordered pair once (j > i), recording indices rather than mob
            // references.
            overlapping.Count = 0;
            for(int i = 0; i < Mobs.Count; ++i) {
                Mob mobA = Mobs.Items[i];
                Body bodyA = mobA.CollisionBody;
                
                // Mobs with no collision body or no parts never overlap.
                if(bodyA == null || bodyA.Parts.Length == 0) {
                    continue;
                }

                Matrix3x3A orientMat;
                mobA.GetOrientationMatrix(out orientMat);
                // A's parts are transformed once into tmpBody and reused for every B.
                Transform(bodyA.Parts, ref orientMat, ref tmpBody);
                
                int tmpBodyCount = bodyA.Parts.Length;
                
                for(int j = i + 1; j < Mobs.Count; ++j) {
                    Mob mobB = Mobs.Items[j];
                    Body bodyB = mobB.CollisionBody;
                    if(bodyB == null || bodyB.Parts.Length == 0) {
                        continue;
                    }
                    
                    uint collMaskA = mobA.ExclusiveCollisionMask;
                    uint collMaskB = mobB.ExclusiveCollisionMask;
                    // Any shared ignore bit excludes the pair; e.g. ignore masks 0b01 and 0b11
                    // share bit 0.
                    if((collMaskA & collMaskB) != 0) {
                        continue;
                    }
                    collMaskA = mobA.InclusiveCollisionMask;
                    collMaskB = mobB.InclusiveCollisionMask;
                    // The collide masks must then share at least one bit; e.g. 0b10 and 0b11 pass,
                    // 0b10 and 0b01 do not.
                    if((collMaskA & collMaskB) == 0) {
                        continue;
                    }
                    
                    Matrix3x3A altOrientMat;
                    mobB.GetOrientationMatrix(out altOrientMat);
                    
                    Capsule altWcPart;
                    Capsule[] altLcParts = bodyB.Parts;
                    bool isOverlapping = false;
                    // B's parts are transformed one at a time, and the loop stops at the first
                    // intersecting pair of capsules.
                    for(int k = 0; k < altLcParts.Length && !isOverlapping; ++k) {
                        Transform(ref altLcParts[k], ref altOrientMat, out altWcPart);
                        
                        for(int m = 0; m < tmpBodyCount; ++m) {
                            if(Capsule.Intersects(ref tmpBody[m], ref altWcPart)) {
                                isOverlapping = true;
                                break;
                            }
                        }
                    }
                    
                    if(isOverlapping) {
                        overlapping.Add(new IdxPair(i, j));
                    }
                }
            }
        }
        
        void CallOverlapHandlers() {
            // Looks the callback up once, then calls handleOverlap(a, b) per recorded pair.
            // Iteration uses the overlapIterIndex field so a handler that destroys a mob can
            // remove pairs and shift the index via MobDestroyed; Count is re-read on each pass.
            Callable cb = GetScriptCallback(CbName_HandleOverlap);
            for(overlapIterIndex = 0; overlapIterIndex < overlapping.Count; ++overlapIterIndex) {
                IdxPair pair = overlapping.Items[overlapIterIndex];
                RunScriptCallback(cb, Mobs.Items[pair.A], Mobs.Items[pair.B]);
            }
        }
        
        void UpdateOutOfBoundsList() {
            // Overwrites the overlap pairs; each out-of-bounds mob is recorded as the pair (i, i).
            overlapping.Count = 0;
            
            float screenPadding = gameBoundsScreenPadding;
            // Bounds rectangle: the field centered on the origin, grown by the padding on each
            // side. E.g. field 960x544 with padding 32 spans x from -512 to 512 and y from -304 to
            // 304.
            float minX = -gameFieldSize.Width / 2 - screenPadding;
            float minY = -gameFieldSize.Height / 2 - screenPadding;
            float maxX = minX + gameFieldSize.Width + screenPadding * 2;
            float maxY = minY + gameFieldSize.Height + screenPadding * 2;
            
            // The four edges of that rectangle as segments, used to catch capsules that straddle
            // the border.
            Line2 topWall;
            topWall.P = new Vec2(minX, minY);
            topWall.V = new Vec2(maxX - minX, 0);
            Line2 botWall;
            botWall.P = new Vec2(minX, maxY);
            botWall.V = new Vec2(maxX - minX, 0);
            Line2 leftWall;
            leftWall.P = new Vec2(minX, minY);
            leftWall.V = new Vec2(0, maxY - minY);
            Line2 rightWall;
            rightWall.P = new Vec2(maxX, minY);
            rightWall.V = new Vec2(0, maxY - minY);
            
            for(int i = 0; i < Mobs.Count; ++i) {
                Mob mob = Mobs.Items[i];
                Body body = mob.CollisionBody;
                
                if(body == null || body.Parts.Length == 0) {
                    continue;
                }
                
                Matrix3x3A orientMat;
                mob.GetOrientationMatrix(out orientMat);
                Transform(body.Parts, ref orientMat, ref tmpBody);
                
                // Find any mobs that are not within
                int tmpBodyCount = body.Parts.Length;
                
                bool isInside = false;
                for(int j = 0; j < tmpBodyCount; ++j) {
                    Capsule capsule = tmpBody[j];
                    
                    // A capsule counts as inside when its segment's start point lies in the
                    // rectangle or when it touches an edge; one such capsule keeps the whole mob
                    // in bounds.
                    if(minX <= capsule.CenterLine.P.X && maxX >= capsule.CenterLine.P.X &&
                       minY <= capsule.CenterLine.P.Y && maxY >= capsule.CenterLine.P.Y) {
                        isInside = true;
                        break;
                    }
                    
                    if(Capsule.Intersects(ref capsule, ref topWall) ||
                       Capsule.Intersects(ref capsule, ref botWall) ||
                       Capsule.Intersects(ref capsule, ref leftWall) ||
                       Capsule.Intersects(ref capsule, ref rightWall)) {
                        isInside = true;
                        break;
                    }
                }
                
                if(!isInside) {
                    overlapping.Add(new IdxPair(i, i));
                    continue;
                }
                
                // Mobs inside the rectangle must also intersect at least one play-area capsule,
                // when a play area is set.
                if(gameBounds != null) {
                    // Check the game bounds as well
                    Capsule[] otherBody = gameBounds.Parts;
                    bool stillInGame = false;
                    for(int k = 0; k < otherBody.Length && !stillInGame; ++k) {
                        for(int j = 0; j < tmpBodyCount; ++j) {
                            if(Capsule.Intersects(ref tmpBody[j], ref otherBody[k])) {
                                stillInGame = true;
                                break;
                            }
                        }
                    }

                    if(!stillInGame) {
                        overlapping.Add(new IdxPair(i, i));
                    }
                }
            }
        }
        
        void CallOutOfBoundsHandlers() {
            // Calls handleOutOfBounds(mob) per recorded mob, with the same overlapIterIndex
            // handling as the overlap pass.
            Callable cb = GetScriptCallback(CbName_HandleOutOfBounds);
            for(overlapIterIndex = 0; overlapIterIndex < overlapping.Count; ++overlapIterIndex) {
                IdxPair pair = overlapping.Items[overlapIterIndex];
                RunScriptCallback(cb, Mobs.Items[pair.A]);
            }
        }
        
        void MobDestroyed(Mob mob) {
            // The last mob will move into this mob's index, so the recorded pairs are updated to
            // match before the compaction.
            int mobIndex = Mobs.IndexOf(mob);
            int lastIndex = Mobs.Count - 1;
            
            // Purge all pairs of overlaps involving this object and update the
            // indices for other local objects. This is a reverse iteration, so
            // overlap removals are still safe.
            int i = overlapping.Count;
            
            // Pairs involving the mob are dropped, and the handler loop index is stepped back for
            // each removal at or before it. E.g. iterating at 3 over pairs 0..4 and removing 3 and
            // 1 leaves the index at 1, so the loop continues with the pair formerly at 4.
            while(i-- != 0) {
                IdxPair pair = overlapping.Items[i];
                if(pair.A == mobIndex || pair.B == mobIndex) {
                    // This element is being destroyed.
                    overlapping.RemoveAt(i);
                    
                    if(overlapIterIndex >= i) {
                        --overlapIterIndex;
                    }
                } else {
                    // Update the references to the last element because they're about
                    // to change due to the compaction below.
                    if(pair.A == lastIndex) {
                        // Pairs pointing at the last mob are redirected to its new slot; when the
                        // destroyed mob is itself last, its pairs were already removed above.
                        overlapping.Items[i].A = (ushort)mobIndex;
                    }
                    if(pair.B == lastIndex) {
                        overlapping.Items[i].B = (ushort)mobIndex;
                    }
                }
            }
            
            // Purge the hit array too
            for(i = 0; i < hits.Count; ++i) {
                if(hits.Items[i] == mob) {
                    // Entries are nulled rather than removed, so the hit list keeps its positions.
                    hits.Items[i] = null;
                }
            }
            
            // Destroy the mob
            Mobs.Items[mobIndex] = Mobs.Items[lastIndex];
            Mobs.RemoveAt(lastIndex);
            
            // Drawables attached directly to the mob keep their current world placement and are
            // detached.
            DetachDrawablesFromAttachment(mob);
        }
        
        /// <summary>
        /// Returns the penetration-weighted average of unit directions between the closest points
        /// of each intersecting capsule pair, pointing from A's segment toward B's; zero when no
        /// pair intersects or either body is empty. E.g. overlaps of depth 0.5 along (1, 0) and
        /// 0.25 along (0, 1) give (0.5, 0.25) / 0.75, about (0.67, 0.33).
        /// </summary>
        Vec2 GetSeparatingForceVector(Mob a, Mob b) {
            Body bodyA = a.CollisionBody;
            Body bodyB = b.CollisionBody;
            
            if(bodyA == null || bodyA.Parts.Length == 0) {
                return Vec2.Zero;
            }
            if(bodyB == null || bodyB.Parts.Length == 0) {
                return Vec2.Zero;
            }
            
            // Transform the body A
            Matrix3x3A orientMat;
            a.GetOrientationMatrix(out orientMat);
            Transform(bodyA.Parts, ref orientMat, ref tmpBody);
            
            // Check for an intersection
            Vec2 sumPush = new Vec2();
            float sumWeight = 0;
            
            // B's orientation reuses orientMat; A's parts are already stored in tmpBody.
            b.GetOrientationMatrix(out orientMat);
            
            Capsule[] container = bodyB.Parts;
            
            int j, k;
            Capsule s;
            int n;
            Capsule t;
            
            float sLineParam = default(float);
            float tLineParam = default(float);
            for(j = 0, k = bodyA.Parts.Length; j < k; ++j) {
                s = tmpBody[j];
                
                for(n = 0; n < container.Length; ++n) {
                    Transform(ref container[n], ref orientMat, out t);
                    
                    Vec2 sEval;
                    Vec2 tEval;
                    Line2.GetClosestPoints(s.CenterLine, t.CenterLine,
                                                       out sLineParam, out tLineParam);
                    sEval = s.CenterLine.Evaluate(sLineParam);
                    tEval = t.CenterLine.Evaluate(tLineParam);
                    // axis runs from A's closest point to B's.
                    Vec2 axis = tEval - sEval;
                    float distanceSq = axis.LengthSquared;
                    
                    float totalRadius = s.Radius + t.Radius;
                    
                    // Capsules intersect when their center segments are no farther apart than the
                    // sum of the radii.
                    if(distanceSq > totalRadius * totalRadius) {
                        // No intersection
                        continue;
                    }
                    
                    // Handle the degenerate case
                    if(distanceSq < 1e-8f) {
                        // Crossing segments give no usable direction, so the sum of the two
                        // segment directions is used, and (1, 0) if that vanishes too.
                        axis = s.CenterLine.V + t.CenterLine.V;
                        distanceSq = axis.LengthSquared;
                        if(distanceSq < 1e-8f) {
                            axis = new Vec2(1, 0);
                            distanceSq = 1;
                        }
                    }
                    
                    // Apply a force pushing A out of B such that both objects
                    // are no longer colliding
                    float distance = (float)Math.Sqrt(distanceSq);
                    // Penetration depth; e.g. radii 1 and 1 at distance 1.5 overlap by 0.5.
                    float weight = totalRadius - distance;
                    sumPush += axis * weight / distance;
                    sumWeight += weight;
                }
            }
            
            // Guards the division when no pair contributed.
            if(sumWeight < 1e-8f) {
                return Vec2.Zero;
            }
            
            return sumPush / sumWeight;
        }
        
        void GetMobsUnderCapsule(ref Capsule cap, ref SList<Mob> ret) {
            // Results are written into the caller's list after clearing it, in the order of Mobs.
            ret.Count = 0;
            for(int i = 0; i < Mobs.Count; ++i) {
                Mob mob = Mobs.Items[i];
                Body body = mob.CollisionBody;
                if(body == null || body.Parts.Length == 0) {
                    continue;
                }
                
                Matrix3x3A orientMat;
                mob.GetOrientationMatrix(out orientMat);
                Capsule[] altLcParts = body.Parts;
                bool inRange = false;
                for(int k = 0; k < altLcParts.Length; ++k) {
                    Capsule wcPart;
                    Transform(ref altLcParts[k], ref orientMat, out wcPart);

                    // The mob is included when any of its collision capsules intersects cap.
                    if(Capsule.Intersects(ref cap, ref wcPart)) {
                        inRange = true;
                        break;
                    }
                }
                
                if(inRange) {
                    ret.Add(mob);
                }
            }
        }
        
        static void Transform(Capsule[] body, ref Matrix3x3A m, ref Capsule[] ret) {
            // Replaces ret with an exact-size array when it is missing or too short; callers pass
            // tmpBody by ref so the larger buffer is kept.
            if(ret == null || ret.Length < body.Length) {
                ret = new Capsule[body.Length];
            }
            for(int i = 0; i < body.Length; ++i) {
                Transform(ref body[i], ref m, out ret[i]);
            }
        }
        
        static void Transform(ref Capsule c, ref Matrix3x3A m, out Capsule ret) {
            // The segment start takes the full transform, the direction only the linear part; the
            // radius is copied unchanged.
            ret.CenterLine.P = Matrix3x3A.MulPoint(ref m, c.CenterLine.P);
            ret.CenterLine.V = Matrix3x3A.MulVec(ref m, c.CenterLine.V);
            ret.Radius = c.Radius;
        }
        
        // -----------------------------------------------------------------------
        // SCRIPTING
        // -----------------------------------------------------------------------
        void InitScripting() {
            // -------------------------------------------------------------------
            // Metatables
            // -------------------------------------------------------------------
            this.bodyMetatable = new Table {
                {
                    Literals.TagMethod_Index,
                    new Table {
                        {"add", new UserCallback(Script_Body_Add)}
                    }
                }
            };
            
            // Each metatable's __index table lists the methods scripts call on the object; e.g.
            // mob:pos(x, y) dispatches to Script_Mob_Position with the mob in slot 1.
            this.mobMetatable = new Table {
                {
                    Literals.TagMethod_Index,
                    new Table {
                        {"isAlive", new UserCallback(Script_Mob_IsAlive)},
                        {"destroy", new UserCallback(Script_Mob_Destroy)},
                        {"pos", new UserCallback(Script_Mob_Position)},
                        {"vel", new UserCallback(Script_Mob_Velocity)},
                        {"rot", new UserCallback(Script_Mob_Rotation)},
                        {"hitMask", new UserCallback(Script_Mob_CollideMask)},
                        {"hitLayers", new UserCallback(Script_Mob_CollideLayers)},
                        {"ignoreMask", new UserCallback(Script_Mob_IgnoreMask)},
                        {"ignoreLayers", new UserCallback(Script_Mob_IgnoreLayers)},
                        {"body", new UserCallback(Script_Mob_Body)},
                        {"pinBody", new UserCallback(Script_Mob_PinBody)},
                        {"height", new UserCallback(Script_Mob_ZOrder)},
                        {"debugColor", new UserCallback(Script_Mob_DebugColor)}
                    }
                }
            };
            
            // Drawables share one metatable; methods that need a specific subclass cast slot 1 and
            // apply only to that kind.
            this.drawableMetatable = new Table {
                {
                    Literals.TagMethod_Index,
                    new Table {
                        {"layer", new UserCallback(Script_Drawable_Layer)},
                        {"attachment", new UserCallback(Script_Drawable_Attachment)},
                        {"pos", new UserCallback(Script_Drawable_Offset)},
                        {"rot", new UserCallback(Script_Drawable_Rotation)},
                        {"scale", new UserCallback(Script_Drawable_Scale)},
                        {"tint", new UserCallback(Script_Drawable_Tint)},
                        {"alpha", new UserCallback(Script_Drawable_Alpha)},
                        {"destroy", new UserCallback(Script_Drawable_Destroy)},

                        {"pause", new UserCallback(Script_DrawableAnimated_Pause)},
                        {"resume", new UserCallback(Script_DrawableAnimated_Resume)},
                        {"playSpeed", new UserCallback(Script_DrawableAnimated_PlaySpeed)},

                        // DrawableSkeleton
                        {"idleAnim", new UserCallback(Script_DrawableSkeleton_SetIdleName)},
                        {"playAnim", new UserCallback(Script_DrawableSkeleton_TriggerAnimation)},
                        {"queueAnim", new UserCallback(Script_DrawableSkeleton_QueueAnimation)},
                        {"queueDestroy", new UserCallback(Script_DrawableSkeleton_QueueDestroy)},
                        {"hideParts", new UserCallback(Script_DrawableSkeleton_HideSprites)},
                        {"showParts", new UserCallback(Script_DrawableSkeleton_ShowSprites)},

                        // DrawableFullscreenQuad
                        {"blendMode", new UserCallback(Script_DrawableFsQuad_BlendMode)},
                        {"border", new UserCallback(Script_DrawableFsQuad_Border)}
                    }
                }
            };
            
            this.audioPlayerMetatable = new Table {
                {
                    Literals.TagMethod_Index,
                    new Table {
                        {"volume", new UserCallback(Script_SndPlay_Volume)},
                        {"playPos", new UserCallback(Script_SndPlay_PlayPos)},
                        {"play", new UserCallback(Script_SndPlay_Play)},
                        {"stop", new UserCallback(Script_SndPlay_Stop)},
                        {"release", new UserCallback(Script_SndPlay_Release)}
                    }
                }
            };

            // -------------------------------------------------------------------
            // Global functions
            // -------------------------------------------------------------------
            Table globEnv = new Table {
                {"exec", new UserCallback(Script_Exec)},
                {"now", new UserCallback(Script_Now)},
                
                {"setPlayArea", new UserCallback(Script_PlayArea)},
                {"setPlayAreaScreenPadding", new UserCallback(Script_PlayAreaScreenPadding)},
                {"pause", new UserCallback(Script_Pause)},
                {"resume", new UserCallback(Script_Resume)},
                {"warpTime", new UserCallback(Script_AddTimeWarp)},
                {"unwarpTime", new UserCallback(Script_RemoveTimeWarp)},
                {"callOut", new UserCallback(Script_CallOut)},
                {GameState.Name_Callbacks, new Table()},
                
                {"body", new Table {
                    {"new", new UserCallback(Script_Body_New)}
                }},
                {"mob", new Table {
                    {"!!mt", mobMetatable},
                    {"new", new UserCallback(Script_Mob_New)}
                }},
                {"getOverlapVector", new UserCallback(Script_GetOverlapVector)},
                {"getMobsUnderCapsule", new UserCallback(Script_GetMobsUnderCapsule)},
                
                {"registerDataPack", new UserCallback(Script_RegisterDataPack)},
                
                {"draw", new Table {
                    {"!!mt", drawableMetatable},
                    {"newSprite", new UserCallback(Script_DrawableSpriteCtor)},
                    {"newSkeleton", new UserCallback(Script_DrawableSkeletonCtor)},
                    {"newSkelFsQuad", new UserCallback(Script_DrawableAnimFsQuadCtor)},
                    {"newFsQuad", new UserCallback(Script_DrawableFsQuadCtor)},
                    {"getAnimLength", new UserCallback(Script_GetAnimationLength)},
                    {"setViewport", new UserCallback(Script_DrawSetViewport)},

                    {"blend", new Table {
                        {"solid", (double)BlendMode.Solid},
                        {"blend", (double)BlendMode.Alpha},
                        {"alphaBlend", (double)BlendMode.PremultipliedAlpha},
                        {"additive", (double)BlendMode.Additive}
                    }}
                }},
                
                {"sound", new Table {
                    {"play", new UserCallback(Script_PlaySound)},
                    {"newPlayer", new UserCallback(Script_NewSoundPlayer)}
                }}
            };
            
            // The State is created around globEnv, and the standard libraries are then installed
            // into that same table.
            this.script = new State(globEnv);
            
            BaseLib.SetBaseMethods(globEnv);
            // print is replaced by Script_Print, which returns no values.
            globEnv[BaseLib.Name_Print] = new UserCallback(Script_Print);
            
            MathLib.SetMathMethods(globEnv);
            
            TableLib.SetTableMethods(globEnv);
            
            StringLib.SetStringMethods(globEnv);
            
            RngFactory.SetRngMethods(globEnv);
            
            // Rename some of the library functions for convenience
            Table lib = (Table)globEnv["rng"];
            // The rng library table is removed from the globals; only its well512 constructor
            // remains, under the name makeRNG.
            globEnv["rng"] = Value.Nil;
            globEnv["makeRNG"] = lib["well512"];
            
            lib = (Table)globEnv["math"];
            // math.random and the random seed function are removed, so randomness in scripts comes
            // from generators made with makeRNG.
            lib[MathLib.Name_Random] = Value.Nil;
            lib[MathLib.Name_RandSeed] = Value.Nil;
        }
        
        int Script_Exec(Thread l) {
            // Loads "game/" + name, replaces argument 1 with the compiled chunk, and calls it with
            // the remaining arguments, returning every result.
            string name = l[1].ToLString().ToString();
            Function fn;
            using(Stream scriptStream = resMgr.FileSystem.Open(GameScriptsPrefix + name, FileAccess.Read, FileMode.Open, FileFlags.None)) {
                fn = script.LoadFunction(scriptStream);
            }
            Function.Optimize(fn);
            l[1] = fn;
            script.Call(l.StackTop - 1, -1);
            return l.StackTop;
        }
        
        int Script_Now(Thread l) {
            // Reports simulated time in seconds, which moves in 2/30 s increments.
            l.Push((now - Time.Zero).TotalSeconds);
            return 1;
        }

        /// <summary>
        /// Second Lua state reached through callOut and CallInFromOuter; when null, both do
        /// nothing.
        /// </summary>
        public State OuterScript {
            get;
            set;
        }

        /// <summary>
        /// Calls the function stored under name in the outer state's level callbacks table, passing
        /// this call's remaining arguments. Values are deep copied in both directions so neither
        /// state keeps references into the other's tables, and the outer stack is reset to its
        /// starting height. Any missing piece returns no values.
        /// </summary>
        int Script_CallOut(Thread l) {
            State outerScript = OuterScript;
            if(outerScript == null) {
                return 0;
            }
            
            LString name = (LString)l[1];
            
            Table levelScript = outerScript.Globals[GameState.Name_Level].ToTable();
            if(levelScript == null) {
                return 0;
            }
            
            Table callinPointTable = levelScript[GameState.Name_Callbacks].ToTable();
            if(callinPointTable == null) {
                return 0;
            }
            
            Callable call = callinPointTable[name].ToCallable();
            if(call.IsNil) {
                return 0;
            }
            
            int startSp = outerScript.StackTop;
            
            // Push the parameters
            for(int i = 2; i <= l.StackTop; ++i) {
                outerScript.Push(Helpers.DeepCopyValue(l[i]));
            }
            
            // The caller's stack is emptied so only the copied results remain on it.
            l.StackTop = 0;

            outerScript.Call(call, outerScript.StackTop - startSp, -1);
            
            int quantity = outerScript.StackTop - startSp;
            
            // Copy the results
            for(int i = Math.Max(startSp, 1); i <= outerScript.StackTop; ++i) {
                l.Push(Helpers.DeepCopyValue(outerScript[i]));
            }
            
            outerScript.StackTop = startSp;
            
            return quantity;
        }
        
        /// <summary>
        /// Counterpart to callOut: takes the top numArgs values of the outer stack, oldest first,
        /// calls callbacks[callName] in the game script with deep copies of them, and pushes copies
        /// of the results onto the outer stack. Returns 0 if there is no outer state, callbacks
        /// table or function.
        /// </summary>
        public int CallInFromOuter(LString callName, int numArgs) {
            State outerScript = OuterScript;
            if(outerScript == null) {
                return 0;
            }
            
            Table callinPointTable = script.Globals[GameState.Name_Callbacks].ToTable();
            if(callinPointTable == null) {
                return 0;
            }
            
            Callable call = callinPointTable[callName].ToCallable();
            if(call.IsNil) {
                return 0;
            }
            
            int startSp = script.StackTop;
            
            // Push the parameters
            for(int i = -numArgs; i <= -1; ++i) {
                // Indices -numArgs..-1 read the arguments from the top of the outer stack in push
                // order; e.g. with numArgs 2, -2 then -1.
                script.Push(Helpers.DeepCopyValue(outerScript[i]));
            }

            script.Call(call, numArgs, -1);
            
            int quantity = script.StackTop - startSp;
            
            // Copy the results
            for(int i = Math.Max(startSp, 1); i <= script.StackTop; ++i) {
                outerScript.Push(Helpers.DeepCopyValue(script[i]));
            }
            
            script.StackTop = startSp;
            
            return quantity;
        }
        
        int Script_Pause(Thread l) {
            Pause();
            return 0;
        }
        
        int Script_Resume(Thread l) {
            Resume();
            return 0;
        }
        
        int Script_AddTimeWarp(Thread l) {
            AddTimeWarp((float)l[1]);
            return 0;
        }
        
        int Script_RemoveTimeWarp(Thread l) {
            RemoveTimeWarp((float)l[1]);
            return 0;
        }
        
        int Script_PlayArea(Thread l) {
            // Getter and setter: with an argument it sets the play-area body; it always returns
            // the current one.
            if(l.StackTop >= 1) {
                gameBounds = (Body)(Table)l[1];
            }
            return l.SetStack(gameBounds);
        }
        
        int Script_PlayAreaScreenPadding(Thread l) {
            // Same pattern for the screen padding used by the bounds rectangle.
            if(l.StackTop >= 1) {
                gameBoundsScreenPadding = (float)l[1];
            }
            return l.SetStack(gameBoundsScreenPadding);
        }
        
        /// <summary>
        /// New empty body carrying the body metatable, so scripts can call add on it.
        /// </summary>
        int Script_Body_New(Thread l) {
            Body body = new Body();
            body.Metatable = bodyMetatable;
            return l.SetStack(body);
        }
        
        int Script_Body_Add(Thread l) {
            Body body = (Body)(Table)l[1];
            Line2 line;
            
            // add(x1, y1, x2, y2, radius): the capsule's segment runs from the first point to the
            // second, stored as start plus direction.
            line.P.X = (float)l[2];
            line.P.Y = (float)l[3];
            line.V.X = (float)l[4] - line.P.X;
            line.V.Y = (float)l[5] - line.P.Y;
            float radius = (float)l[6];
            
            body.Add(new Capsule(line, radius));
            return 0;
        }
        
        int Script_Mob_New(Thread l) {
            // Creation fails once 512 mobs exist; a destroyed mob frees its slot.
            if(this.Mobs.Count == MaxMobs) {
                throw new InvalidOperationException("Too many mobs.");
            }
            
            Mob newMob;
            newMob = new Mob {
                Metatable = mobMetatable
            };
            
            // A new mob is appended, so it takes the next index until a later destruction moves
            // it.
            Mobs.Add(newMob);
            
            return l.SetStack(newMob);
        }
        
        int Script_Mob_Destroy(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            
            // Destroying twice does nothing because of the kIsDead marker.
            if(mob.ContainsKey(kIsDead)) {
                return 0;
            }
            
            // MobDestroyed runs before marking; the mob's table stays usable by scripts but is no
            // longer part of Mobs.
            MobDestroyed(mob);
            mob[kIsDead] = true;
            
            return 0;
        }
        
        int Script_Mob_IsAlive(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            bool isAlive = !mob.ContainsKey(kIsDead);
            return l.SetStack(isAlive);
        }
        
        int Script_Mob_Position(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            // Getter and setter: passing x and y sets the position, and every call returns the
            // current x and y. Velocity, rotation, height, body and the mask methods below follow
            // the same pattern.
            if(l.StackTop >= 3) {
                mob.Position.X = (float)l[2];
                mob.Position.Y = (float)l[3];
            }
            return l.SetStack(mob.Position.X, mob.Position.Y);
        }
        
        int Script_Mob_Velocity(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            if(l.StackTop >= 3) {
                mob.Velocity.X = (float)l[2];
                mob.Velocity.Y = (float)l[3];
            }
            return l.SetStack(mob.Velocity.X, mob.Velocity.Y);
        }
        
        int Script_Mob_Rotation(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            if(l.StackTop >= 2) {
                // Scripts use degrees; the mob stores radians.
                mob.Orientation = Angle.FromDegrees((float)l[2]).AsRadians;
            }
            return l.SetStack(Angle.FromRadians(mob.Orientation).AsDegrees);
        }
        
        int Script_Mob_ZOrder(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            if(l.StackTop >= 2) {
                // height sets ZOrder, which orders pin hits and drawables attached to mobs.
                mob.ZOrder = (int)l[2];
            }
            return l.SetStack(mob.ZOrder);
        }
        
        int Script_Mob_Body(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            if(l.StackTop >= 2) {
                Body body = (Body)(Table)l[2];
                // The body table is stored by reference, so later add calls on it change this
                // mob's shape too.
                mob.CollisionBody = body;
            }
            return l.SetStack(mob.CollisionBody);
        }
        
        int Script_Mob_PinBody(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            if(l.StackTop >= 2) {
                Body body = (Body)(Table)l[2];
                mob.PinBody = body;
            }
            return l.SetStack(mob.PinBody);
        }
        
        int Script_Mob_CollideMask(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            if(l.StackTop >= 2) {
                mob.InclusiveCollisionMask = (uint)l[2];
            }
            return l.SetStack(mob.InclusiveCollisionMask);
        }
        
        int Script_Mob_CollideLayers(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            if(l.StackTop >= 2) {
                // Layer-list form of the collide mask; see ToLayerMask.
                mob.InclusiveCollisionMask = ToLayerMask(l, 2, l.StackTop);
            }
            return l.SetStack(mob.InclusiveCollisionMask);
        }
        
        int Script_Mob_IgnoreMask(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            if(l.StackTop >= 2) {
                mob.ExclusiveCollisionMask = (uint)l[2];
            }
            return l.SetStack(mob.ExclusiveCollisionMask);
        }
        
        int Script_Mob_IgnoreLayers(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            if(l.StackTop >= 2) {
                mob.ExclusiveCollisionMask = ToLayerMask(l, 2, l.StackTop);
            }
            return l.SetStack(mob.ExclusiveCollisionMask);
        }
        
        uint ToLayerMask(Thread l, int startIndex, int endIndex) {
            uint layerMask = 0;
            for(int i = startIndex; i <= endIndex; ++i) {
                // Layers are 1-based: layer n sets bit n - 1. E.g. layers 1 and 3 give 0b101 = 5.
                layerMask |= 1u << (int)l[i] - 1;
            }
            return layerMask;
        }
        
        int Script_Mob_DebugColor(Thread l) {
            Mob mob = (Mob)(Table)l[1];
            if(l.StackTop >= 2) {
                // Colors are packed as 0xRRGGBBAA; e.g. 0xFF8000FF is R 255, G 128, B 0, A 255.
                uint colRgba = (uint)l[2];
                Rgba color;
                color.R = (byte)(colRgba >> 24);
                color.G = (byte)(colRgba >> 16);
                color.B = (byte)(colRgba >> 8);
                color.A = (byte)(colRgba >> 0);
                mob.DebugColor = color;
            }
            Rgba col = mob.DebugColor;
            // Repacks in the same byte order.
            return l.SetStack(((uint)col.R << 24) + ((uint)col.G << 16) +
                              ((uint)col.B << 8) + ((uint)col.A << 0));
        }
        
        int Script_GetOverlapVector(Thread l) {
            Mob a = (Mob)(Table)l[1];
            Mob b = (Mob)(Table)l[2];
            
            Vec2 v = GetSeparatingForceVector(a, b);
            
            // A zero vector, meaning no overlap or an empty body, is returned to scripts as nil.
            if(v == Vec2.Zero) {
                return l.SetNilReturnValue();
            } else {
                return l.SetReturnValues(v.X, v.Y);
            }
        }
        
        int Script_GetMobsUnderCapsule(Thread l) {
            Capsule cap;
            // getMobsUnderCapsule(x1, y1, x2, y2, radius [, table]): results are sorted along the
            // segment from its start and written into the optional table if given.
            cap.CenterLine = Line2.FromStartAndEndPoints(new Vec2((float)l[1], (float)l[2]),
                                                        new Vec2((float)l[3], (float)l[4]));
            cap.Radius = (float)l[5];
            
            GetMobsUnderCapsule(ref cap, ref tmpMobList);
            
            distComparer.Line = cap.CenterLine;
            tmpMobList.Sort(distComparer);
            
            Table ret = l[6].ToTable();
            if(ret != null) {
                // A given table is cleared and reused; it is reallocated with 16 spare slots when
                // its array part is too small.
                if(ret.ArrayCapacity < tmpMobList.Count) {
                    ret.Clear(tmpMobList.Count + 16, 0);
                } else {
                    ret.Clear();
                }
            } else {
                ret = new Table(tmpMobList.Count, 0);
            }
            for(int i = 0; i < tmpMobList.Count; ++i) {
                ret[i+1] = tmpMobList.Items[i];
            }
            
            return l.SetReturnValues(ret);
        }
        
        int Script_RegisterDataPack(Thread l) {
            LString path = (LString)l[1];
            LString prefix = (LString)l[2];
            
            RegisterPack(path, prefix);
            
            return 0;
        }

        int Script_DrawSetViewport(Thread l) {
            // Overrides the field size from LoadLevel; this changes LaunchPin scaling, the bounds
            // rectangle and the render transform.
            gameFieldSize.Width = (float)l[1];
            gameFieldSize.Height = (float)l[2];
            return 0;
        }

        int Script_Drawable_Layer(Thread l) {
            Drawable drw = (Drawable)(Table)l[1];
            if(l.StackTop >= 2) {
                // Layers are clamped; e.g. 100 becomes 32 and -50 becomes -31.
                drw.Layer = Helpers.Clamp((int)l[2], Drawable.MinLayer, Drawable.MaxLayer);
            }
            return l.SetReturnValues(drw.Layer);
        }

        int Script_Drawable_Attachment(Thread l) {
            Drawable drw = (Drawable)(Table)l[1];
            // Without a second argument the drawable is detached. With a skeleton and a third
            // argument, it follows the slot whose default image has that name; if none matches, it
            // follows the skeleton itself.
            drw.Attachment = l.StackTop >= 2 ? l[2].As<object>() : null;
            if(l.StackTop >= 3 && drw.Attachment is SkeletonDrawable) {
                // Create a slot attachment
                var attach = ((SkeletonDrawable)drw.Attachment).CreateSlotAttachment((LString)l[3]);
                if(attach != null) {
                    drw.Attachment = attach;
                }
            }
            return 0;
        }

        /// <summary>
        /// Offset in the attachment's frame, or in game units when unattached.
        /// </summary>
        int Script_Drawable_Offset(Thread l) {
            Drawable drw = (Drawable)(Table)l[1];
            drw.Offset.X = (float)l[2];
            drw.Offset.Y = (float)l[3];
            return 0;
        }

        int Script_Drawable_Rotation(Thread l) {
            Drawable drw = (Drawable)(Table)l[1];
            drw.Rotation = Angle.FromDegrees((float)l[2]).AsRadians;
            return 0;
        }

        int Script_Drawable_Scale(Thread l) {
            Drawable drw = (Drawable)(Table)l[1];
            drw.Scale = (float)l[2];
            return 0;
        }

        int Script_Drawable_Tint(Thread l) {
            Drawable drw = (Drawable)(Table)l[1];

            Rgba tint;
            // Tint accepts four float components, three floats with alpha 1, or one packed
            // 0xRRGGBBAA integer; any other argument count throws.
            if(l.StackTop >= 5) {
                // Floating point
                Vector4 col;
                col.X = (float)l[2];
                col.Y = (float)l[3];
                col.Z = (float)l[4];
                col.W = (float)l[5];
                tint = new Rgba(col);
            } else if(l.StackTop == 4) {
                // Floating point, RGB only
                Vector4 col;
                col.X = (float)l[2];
                col.Y = (float)l[3];
                col.Z = (float)l[4];
                col.W = 1;
                tint = new Rgba(col);
            } else if(l.StackTop == 2) {
                // Integer
                uint color = (uint)l[2];
                tint.R = (byte)(color >> 24);
                tint.G = (byte)(color >> 16);
                tint.B = (byte)(color >> 8);
                tint.A = (byte)(color >> 0);
            } else {
                throw new ArgumentException();
            }

            drw.Tint = tint;

            return 0;
        }

        int Script_Drawable_Alpha(Thread l) {
            Drawable drw = (Drawable)(Table)l[1];
            // Only alpha changes; the float is packed into a byte by MathHelper.PackU8.
            drw.Tint.A = MathHelper.PackU8((float)l[2]);
            return 0;
        }

        int Script_Drawable_Destroy(Thread l) {
            Drawable drw = (Drawable)(Table)l[1];
            // Only marks the drawable dead; Render drops it and calls onDestroy on its next pass.
            DestroyDrawable(drw);
            return 0;
        }
        
        int Script_DrawableSpriteCtor(Thread l) {
            LString sprSetName = (LString)l[1];
            LString spriteName = (LString)l[2];
            
            // The script receives nil when the sprite is not found.
            var drw = CreateSpriteDrawable(sprSetName, spriteName);
            return l.SetReturnValues(drw);
        }

        int Script_DrawableAnimated_Pause(Thread l) {
            AnimatedDrawable drw = (AnimatedDrawable)(Table)l[1];
            // Pause and resume act on the drawable's own clock; resume restarts it at the current
            // simulated time.
            drw.Pause(now);
            return 0;
        }

        int Script_DrawableAnimated_Resume(Thread l) {
            AnimatedDrawable drw = (AnimatedDrawable)(Table)l[1];
            drw.Start(now);
            return 0;
        }

        int Script_DrawableAnimated_PlaySpeed(Thread l) {
            AnimatedDrawable drw = (AnimatedDrawable)(Table)l[1];
            drw.TimeScale = (float)l[2];
            return 0;
        }
        
        int Script_DrawableSkeletonCtor(Thread l) {
            LString skelName = (LString)l[1];
            LString atlasName = (LString)l[2];
            
            var drw = CreateSkeletonDrawable(skelName, atlasName);
            return l.SetReturnValues(drw);
        }

        int Script_DrawableAnimFsQuadCtor(Thread l) {
            LString skelName = (LString)l[1];
            LString atlasName = (LString)l[2];
            
            var drw = CreateAnimatedFullscreenQuadDrawable(skelName, atlasName);
            return l.SetReturnValues(drw);
        }

        int Script_DrawableFsQuadCtor(Thread l) {
            LString sprSetName = (LString)l[1];
            LString spriteName = (LString)l[2];

            var drw = CreateFullScreenQuadDrawable(sprSetName, spriteName);
            return l.SetReturnValues(drw);
        }

        int Script_DrawableFsQuad_BlendMode(Thread l) {
            Drawable drw = (Drawable)(Table)l[1];
            // Blend constants come from the draw.blend table as doubles and are converted back
            // through int.
            BlendMode blendMode = (BlendMode)(int)l[2];
            
            // Applies to either kind of fullscreen quad; other drawables ignore it.
            var animFsQuad = drw as AnimatedFullscreenQuadDrawable;
            if(animFsQuad != null) {
                animFsQuad.BlendMode = blendMode;
                return 0;
            }
            
            var fsQuad = drw as FullScreenQuadDrawable;
            if(fsQuad != null) {
                fsQuad.BlendMode = blendMode;
            }
            
            return 0;
        }

        int Script_DrawableFsQuad_Border(Thread l) {
            FullScreenQuadDrawable drw = (FullScreenQuadDrawable)(Table)l[1];
            drw.Border = (int)l[2];
            return 0;
        }

        int Script_DrawableSkeleton_SetIdleName(Thread l) {
            BasicSkeletonDrawable drw = (BasicSkeletonDrawable)(Table)l[1];
            drw.SetIdle((LString)l[2]);
            return 0;
        }

        int Script_DrawableSkeleton_QueueAnimation(Thread l) {
            BasicSkeletonDrawable drw = (BasicSkeletonDrawable)(Table)l[1];
            // queueAnim(name [, speed [, delay]]): speed defaults to 1 and delay, in seconds, to
            // 0; playAnim takes the same arguments.
            float playSpeed = l.StackTop >= 3 ? (float)l[3] : 1.0f;
            TimeSpan delay = l.StackTop >= 4 ? TimeSpan.FromSeconds(l[4].ToDouble()) : new TimeSpan();
            drw.QueueAnimation(l[2].ToLString(), delay, playSpeed);
            return 0;
        }

        int Script_DrawableSkeleton_QueueDestroy(Thread l) {
            BasicSkeletonDrawable drw = (BasicSkeletonDrawable)(Table)l[1];
            // queueDestroy(delay): the drawable dies delay seconds after its queued animations
            // end.
            drw.QueueAnimation(BasicSkeletonDrawable.DestroyAnimName, TimeSpan.FromSeconds(l[2].ToDouble()));
            return 0;
        }

        int Script_DrawableSkeleton_TriggerAnimation(Thread l) {
            BasicSkeletonDrawable drw = (BasicSkeletonDrawable)(Table)l[1];
            float playSpeed = l.StackTop >= 3 ? (float)l[3] : 1.0f;
            TimeSpan delay = l.StackTop >= 4 ? TimeSpan.FromSeconds(l[4].ToDouble()) : new TimeSpan();
            drw.TriggerAnimation(l[2].ToLString(), delay, playSpeed);
            return 0;
        }

        int Script_DrawableSkeleton_HideSprites(Thread l) {
            SkeletonDrawable drw = (SkeletonDrawable)(Table)l[1];
            drw.HideTaggedLayers((LString)l[2]);
            return 0;
        }

        int Script_DrawableSkeleton_ShowSprites(Thread l) {
            SkeletonDrawable drw = (SkeletonDrawable)(Table)l[1];
            drw.ShowTaggedLayers((LString)l[2]);
            return 0;
        }

        int Script_GetAnimationLength(Thread l) {
            LString sprSetName = (LString)l[1];
            LString animName = (LString)l[2];

            // Returns the length in seconds, or nil when the skeleton resource or animation is
            // missing.
            TimeSpan? result = GetAnimationLength(sprSetName, animName);
            if(result == null) {
                return l.SetNilReturnValue();
            }
            return l.SetReturnValues(result.Value.TotalSeconds);
        }
        
        static int Script_Print(Thread l) {
            return 0;
        }
        
        int Script_PlaySound(Thread l) {
            LString soundName = (LString)l[1];
            // Volume defaults to 1.
            float volume = l.StackTop >= 2 ? (float)l[2] : 1;
            
            PlaySound(soundName, volume);
            
            return 0;
        }
        
        int Script_NewSoundPlayer(Thread l) {
            LString soundName = (LString)l[1];
            // The script receives nil when no player could be made, because there is no audio
            // device or the resource is missing.
            return l.SetReturnValues(CreateSoundPlayer(soundName));
        }
        
        int Script_SndPlay_Volume(Thread l) {
            AudioPlayer ap = (AudioPlayer)(Table)l[1];
            float volume;
            // Getter and setter for volume; playPos likewise takes and returns seconds, plus
            // whether the player is playing.
            if(l.StackTop >= 2) {
                volume = (float)l[2];
                ap.Volume = volume;
            } else {
                volume = ap.Volume;
            }
            return l.SetReturnValues(volume);
        }
        
        int Script_SndPlay_PlayPos(Thread l) {
            AudioPlayer ap = (AudioPlayer)(Table)l[1];
            double t;
            if(l.StackTop >= 2) {
                t = (double)l[2];
                ap.PlaybackTime = TimeSpan.FromSeconds(t);
            } else {
                t = ap.PlaybackTime.TotalSeconds;
            }
            return l.SetReturnValues(t, ap.IsPlaying);
        }
        
        int Script_SndPlay_Play(Thread l) {
            AudioPlayer ap = (AudioPlayer)(Table)l[1];
            ap.Play();
            return 0;
        }
        
        int Script_SndPlay_Stop(Thread l) {
            AudioPlayer ap = (AudioPlayer)(Table)l[1];
            ap.Stop();
            return 0;
        }
        
        int Script_SndPlay_Release(Thread l) {
            AudioPlayer ap = (AudioPlayer)(Table)l[1];
            ap.Release();
            return 0;
        }
        
        Callable GetScriptCallback(LString name) {
            // Callbacks are global functions of the game script, looked up by name on every call,
            // so a script may replace them at any time.
            return script.Globals[name].ToCallable();
        }

        void RunScriptCallback(Callable call) {
            // SetStack places the callable in slot 1 followed by the arguments; results are
            // discarded.
            script.SetStack(call);
            script.Call(0, 0);
        }

        void RunScriptCallback(LString name) {
            Callable call = GetScriptCallback(name);
            RunScriptCallback(call);
        }

        void RunScriptCallback(Callable call, Value arg0) {
            script.SetStack(call, arg0);
            script.Call(1, 0);
        }

        void RunScriptCallback(LString name, Value arg0) {
            Callable call = GetScriptCallback(name);
            RunScriptCallback(call, arg0);
        }

        void RunScriptCallback(Callable call, Value arg0, Value arg1) {
            script.SetStack(call, arg0, arg1);
            script.Call(2, 0);
        }

        Value RunScriptCallbackWithResult(Callable call) {
            script.SetStack(call);
            script.Call(0, 1);
            // One result is requested; it is read from slot 1 and the stack is emptied.
            Value ret = script[1];
            script.StackTop = 0;
            return ret;
        }

        Value RunScriptCallbackWithResult(LString name) {
            Callable call = GetScriptCallback(name);
            return RunScriptCallbackWithResult(call);
        }

        Value RunScriptCallbackWithResult(Callable call, Value arg0, Value arg1) {
            script.SetStack(call, arg0, arg1);
            script.Call(2, 1);
            Value ret = script[1];
            script.StackTop = 0;
            return ret;
        }
        
        // -----------------------------------------------------------------------
        // RENDER
        // -----------------------------------------------------------------------
        public void InitRender(GraphicsContext gx, TriBatch batch) {
            this.batch = batch;
            InitRenderBackend(gx);
        }
        
        void KillRender() {
            ShutdownRenderBackend();
            this.batch = null;
        }
        
        public float AtlasScale {
            get {
                return atlasScale;
            }
            set {
                atlasScale = value;
            }
        }

        /// <summary>
        /// Emits a sprite with the batch's current transform: its whole mesh in one buffer when it
        /// fits, otherwise its rectangle pieces one by one. Sprites without a sheet draw nothing.
        /// </summary>
        void DrawSprite(Sprite sprite, Rgba color) {
            if(sprite.Sheet == null) {
                return;
            }
            batch.Texture = sprite.Sheet;
            var verts = sprite.MeshVerts;
            var indices = sprite.MeshIndices;
            // More than 2048 vertices or 1536 indices, or no mesh data, switches to the rectangle
            // pieces.
            if(verts == null || indices == null || verts.Length > 2048 || indices.Length > 1536) {
                // Too big for the batch - draw them piecemeal
                foreach(Sprite.RectanglePair pair in sprite.Pieces) {
                    batch.DrawRect(pair.Dest, pair.Source, color);
                }
                return;
            }
            
            // Emit the sprite's mesh in one call
            TriBatch.Vertex vertDefs = default(TriBatch.Vertex);
            vertDefs.Cl = color;
            
            TriBatch.Vertex[] dstVertBuf;
            int dstVertOffset;
            ushort[] dstIdxBuf;
            int dstIdxOffset;
            // Reserves room for the vertices and indices.Length / 3 triangles; e.g. a 6-index mesh
            // is 2 triangles.
            batch.GetBuffer(verts.Length, indices.Length / 3, out dstVertBuf, out dstVertOffset, out dstIdxBuf, out dstIdxOffset);
            for(int index = 0; index < verts.Length; ++index) {
                SpriteVert src = verts[index];
                
                vertDefs.Pos.X = src.X;
                vertDefs.Pos.Y = src.Y;
                vertDefs.Uv.X = src.U;
                vertDefs.Uv.Y = src.V;
                
                dstVertBuf[dstVertOffset++] = vertDefs;
            }
            // BlockCopy counts bytes and a ushort is two bytes, hence the * 2 on offset and
            // length. Indices are copied without adding dstVertOffset, as in the quad code below.
            Buffer.BlockCopy(indices, 0, dstIdxBuf, dstIdxOffset * 2, indices.Length * 2);
            batch.ReleaseBuffer(verts.Length, indices.Length / 3);
        }
        
        public Size RenderSize {
            get;
            set;
        }
        
        public SizeF FieldSize {
            get {
                return gameFieldSize;
            }
        }
        
        public ScreenRotation ScreenRotation {
            get;
            set;
        }
        
        public void Render() {
            if(batch == null) {
                // No render configuration has been given
                return;
            }
            
            renderTime = GetCurrentRenderTime();
            // Mobs are drawn at Position + Velocity times this value, placing them between
            // simulation cycles.
            secondsSinceLastUpdate = (float)(renderTime - now).TotalSeconds;
            
            batch.ScreenSize = RenderSize;
            batch.Transform = Matrix3x3A.Identity;

            // Root transform maps game units, centered with y up, to pixels with y down: x * W /
            // fieldW + W / 2 and -y * H / fieldH + H / 2. E.g. field and screen 960x544: (0, 0)
            // goes to (480, 272) and (480, 272) to (960, 0). With Rotate90 a quarter turn mapping
            // (x, y) to (-y, x) is applied first and the field dimensions are swapped.
            if(ScreenRotation == Cobalt.UI.ScreenRotation.Rotate90) {
                batch.RootTransform =
                    new Matrix3x3A(RenderSize.Width / gameFieldSize.Height, 0, RenderSize.Width / 2, 0, -RenderSize.Height / gameFieldSize.Width, RenderSize.Height / 2) *
                    new Matrix3x3A(0, -1, 0, 1, 0, 0);
            } else {
                batch.RootTransform = new Matrix3x3A(RenderSize.Width / gameFieldSize.Width, 0, RenderSize.Width / 2, 0, -RenderSize.Height / gameFieldSize.Height, RenderSize.Height / 2);
            }
            
            batch.Begin();

            // Update the objects and compute their position index
            for(int i = 0; i < drawables.Count; ++i) {
                // Each drawable advances its animation with render time, and its current list
                // position is saved as StableIndex before sorting so ties keep last frame's order.
                var item = drawables[i];
                
                item.Update(renderTime, script);
                item.StableIndex = i;
            }
            
            // Sort the objects by their layer
            drawables.Sort(Drawable.Comparer);
            
            // Draw them
            foreach(var item in drawables) {
                // Dead drawables are skipped here and removed after drawing.
                if(!item.IsAlive) {
                    continue;
                }
                // Dispatch by concrete type; the two skeleton kinds are siblings, so the order of
                // these tests does not matter for them.
                var skel = item as SkeletonDrawable;
                if(skel != null) {
                    DrawSkeleton(skel);
                    continue;
                }
                var spr = item as SpriteDrawable;
                if(spr != null) {
                    DrawSprite(spr);
                    continue;
                }
                var animFsQuad = item as AnimatedFullscreenQuadDrawable;
                if(animFsQuad != null) {
                    DrawAnimatedFullscreenQuad(animFsQuad);
                    continue;
                }
                var fsQuad = item as FullScreenQuadDrawable;
                if(fsQuad != null) {
                    DrawFullscreenQuad(fsQuad);
                    continue;
                }
            }
            
            // Remove the dead items
            int index = drawables.Count;
            // Backward walk so RemoveAt does not skip entries; onDestroy runs after the drawable
            // has left the list.
            while(index-- != 0) {
                var item = drawables.Items[index];
                if(item.IsAlive) {
                    continue;
                }
                drawables.RemoveAt(index);
                item.OnDestroy(script);
            }
            
            batch.End();

            // The root transform is reset for whatever draws with the batch after the world.
            batch.RootTransform = Matrix3x3A.Identity;
        }
        
        Time GetCurrentRenderTime() {
            // Render time is the timer's elapsed time, on the same zero base as now.
            return Time.Zero + timer.Elapsed;
        }

        /// <summary>
        /// Draws each slot in the pose's draw order with the slot's current image, skipping slots
        /// without an image, attachments hidden by SlotMask, and images missing from the atlas.
        /// </summary>
        void DrawSkeleton(SkeletonDrawable skel) {
            Matrix3x3A renderMat;
            GetDrawableRenderMatrix(skel, out renderMat);
            
            SpriteSet sprites = skel.Sprites;
            Skeleton2D.Pose pose = skel.Pose;
            uint[] slotMask = skel.SlotMask;
            
            Skeleton2D.SlotInfo[] slotInfo = skel.Pose.Skeleton.SlotInfos;
            
            foreach(int i in pose.DrawOrder) {
                Skeleton2D.SlotState slotState = pose.SlotStates[i];
                if(slotState.ImageName.IsNil) {
                    continue;
                }
                
                // Check this against the slot mask
                if(slotMask != null) {
                    int attachmentIndex = slotInfo[i].FirstAttachment + slotState.AttachmentIndex;
                    // >> 5 and & 0x1f give the same word and bit as the / 32 and % 32 in
                    // HideTaggedLayers.
                    if((slotMask[attachmentIndex >> 5] & (1u << (attachmentIndex & 0x1f))) != 0) {
                        continue;
                    }
                }

                Sprite spr = Helpers.FindSprite(sprites, slotState.ImageName);
                if(spr == null) {
                    continue;
                }

                Matrix3x3A transform = default(Matrix3x3A);
                // The slot matrix is placed within the drawable's render matrix; atlasScale then
                // scales only the linear part, leaving the translation.
                Matrix3x3A.Multiply(ref renderMat, ref slotState.Matrix, out transform);
                transform.M11 *= atlasScale;
                transform.M12 *= atlasScale;
                transform.M21 *= atlasScale;
                transform.M22 *= atlasScale;
                batch.SetTransform(ref transform);
           
                // Slot color multiplied by the drawable tint.
                DrawSprite(spr, Helpers.MulRgba(slotState.Color, skel.Tint));
            }
        }
        
        /// <summary>
        /// Covers the whole field with slot 0's image: the slot's transform is inverted and applied
        /// to the four field corners to get their texture coordinates, and Wrap mode repeats the
        /// image beyond its edge.
        /// </summary>
        void DrawAnimatedFullscreenQuad(AnimatedFullscreenQuadDrawable animFsQuad) {
            SpriteSet sprites = animFsQuad.Sprites;
            Skeleton2D.Pose pose = animFsQuad.Pose;
            Skeleton2D.SlotState slotState = pose.SlotStates[0];

            if(slotState.ImageName.IsNil) {
                return;
            }
           
            Sprite spr = Helpers.FindSprite(sprites, slotState.ImageName);
            if(spr == null) {
                return;
            }

            Matrix3x3A renderMat;
            GetDrawableRenderMatrix(animFsQuad, out renderMat);
            Matrix3x3A transform = default(Matrix3x3A);
            Matrix3x3A.Multiply(ref renderMat, ref slotState.Matrix, out transform);
            transform.M11 *= atlasScale;
            transform.M12 *= atlasScale;
            transform.M21 *= atlasScale;
            transform.M22 *= atlasScale;
            // The inverse maps field positions back into the sprite's space.
            transform = transform.Inverse();

            // Emit the sprite's mesh in one call
            Vec2 screenSize = new Vec2(gameFieldSize.Width, gameFieldSize.Height);
            
            batch.Texture = spr.Sheet;
            batch.BlendMode = animFsQuad.BlendMode;
            batch.WrapMode = WrapMode.Wrap;
            batch.Transform = Matrix3x3A.Identity;
            
            TriBatch.Vertex[] dstVertBuf;
            int dstVertOffset;
            ushort[] dstIdxBuf;
            int dstIdxOffset;
            TriBatch.Vertex vertDefs = default(TriBatch.Vertex);
            vertDefs.Cl = Helpers.MulRgba(slotState.Color, animFsQuad.Tint);
            
            batch.GetBuffer(4, 2, out dstVertBuf, out dstVertOffset, out dstIdxBuf, out dstIdxOffset);
            
            // Corners go (-w/2, -h/2), (w/2, -h/2), (w/2, h/2), (-w/2, h/2); each step changes one
            // coordinate of the previous corner.
            vertDefs.Pos = -screenSize / 2;
            vertDefs.Uv = transform.MulPoint(vertDefs.Pos);
            dstVertBuf[dstVertOffset + 0] = vertDefs;

            vertDefs.Pos.X = screenSize.X / 2;
            vertDefs.Uv = transform.MulPoint(vertDefs.Pos);
            dstVertBuf[dstVertOffset + 1] = vertDefs;
            
            vertDefs.Pos.Y = screenSize.Y / 2;
            vertDefs.Uv = transform.MulPoint(vertDefs.Pos);
            dstVertBuf[dstVertOffset + 2] = vertDefs;

            vertDefs.Pos.X = -screenSize.X / 2;
            vertDefs.Uv = transform.MulPoint(vertDefs.Pos);

            dstVertBuf[dstVertOffset + 3] = vertDefs;
            
            // Triangles 3-2-0 and 2-1-0 split the quad along the 0-2 diagonal.
            dstIdxBuf[dstIdxOffset + 0] = 3;
            dstIdxBuf[dstIdxOffset + 1] = 2;
            dstIdxBuf[dstIdxOffset + 2] = 0;
            
            dstIdxBuf[dstIdxOffset + 3] = 2;
            dstIdxBuf[dstIdxOffset + 4] = 1;
            dstIdxBuf[dstIdxOffset + 5] = 0;
            
            batch.ReleaseBuffer(4, 2);
            // Wrap and blend modes are restored to Clamp and Alpha; batch.Transform is left at
            // identity.
            batch.WrapMode = WrapMode.Clamp;
            batch.BlendMode = BlendMode.Alpha;
        }
        
        /// <summary>
        /// Stretches the sprite so its inner area, without Border pixels per side, exactly fills
        /// the field. E.g. a 66-pixel-wide sprite with border 1 has a 64-pixel interior; on a
        /// 960-wide field x scales by 15, so pixel 1 lands on -480 and pixel 65 on 480.
        /// </summary>
        void DrawFullscreenQuad(FullScreenQuadDrawable fsQuad) {
            Sprite spr = fsQuad.Sprite;
            
            Vec2 size = new Vec2(spr.Size.Width, spr.Size.Height);
            Vec2 screenSize = new Vec2(gameFieldSize.Width, gameFieldSize.Height);
            
            int borderThickness = fsQuad.Border;
            size.X -= borderThickness * 2;
            size.Y -= borderThickness * 2;
            
            batch.Transform = new Matrix3x3A(screenSize.X / size.X, 0, -screenSize.X / 2 - borderThickness * screenSize.X / size.X, 0, screenSize.Y / size.Y, -screenSize.Y / 2 - borderThickness * screenSize.Y / size.Y);
            batch.BlendMode = fsQuad.BlendMode;
            DrawSprite(spr, fsQuad.Tint);
            batch.BlendMode = BlendMode.Alpha;
        }

        /// <summary>
        /// Rounds each component away from zero; e.g. (-1.2, 3.1) becomes (-2, 4).
        /// </summary>
        static Vec2 RoundOut(Vec2 v) {
            if(v.X < 0) {
                v.X = (float)Math.Floor(v.X);
            } else {
                v.X = (float)Math.Ceiling(v.X);
            }
            if(v.Y < 0) {
                v.Y = (float)Math.Floor(v.Y);
            } else {
                v.Y = (float)Math.Ceiling(v.Y);
            }
            return v;
        }
        
        /// <summary>
        /// Centers the sprite on the drawable's origin with both axes negated: sprite point (x, y)
        /// goes to (w/2 - x, h/2 - y), so a 64x32 sprite's (0, 0) lands at (32, 16) and its (64,
        /// 32) at (-32, -16).
        /// </summary>
        void DrawSprite(SpriteDrawable spr) {
            Matrix3x3A renderMat;
            GetDrawableRenderMatrix(spr, out renderMat);
            
            Size size = spr.Sprite.Size;
            renderMat = renderMat * new Matrix3x3A(-1, 0, size.Width / 2, 0, -1, size.Height / 2);
            batch.SetTransform(ref renderMat);
            DrawSprite(spr.Sprite, spr.Tint);
        }
        
        /// <summary>
        /// Builds scale times rotation with Offset as translation, then combines it with the
        /// attachment's matrix; since GetRenderMatrix can lead back here, chains of attachments
        /// nest.
        /// </summary>
        void GetDrawableRenderMatrix(Drawable drw, out Matrix3x3A mtx) {
            float sin, cos;
            MathHelper.FastSinCos(MathHelper.FastFixAngle(drw.Rotation), out sin, out cos);
            mtx.M11 = drw.Scale * cos;
            mtx.M12 = -drw.Scale * sin;
            mtx.M13 = drw.Offset.X;
            mtx.M21 = drw.Scale * sin;
            mtx.M22 = drw.Scale * cos;
            mtx.M23 = drw.Offset.Y;
            if(drw.Attachment != null) {
                Matrix3x3A altMat;
                GetRenderMatrix(drw.Attachment, out altMat);
                Matrix3x3A.Premultiply(ref mtx, ref altMat);
            }
        }
        
        /// <summary>
        /// Approximate inverse of GetDrawableRenderMatrix for a uniform scale without shear; e.g.
        /// scale 2 at 90 degrees gives M11 = 0 and M21 = 2, so the rotation is atan2(2, 0) = 90
        /// degrees and the column lengths give 2.
        /// </summary>
        void SetDrawableRenderMatrix(Drawable drw, ref Matrix3x3A mtx) {
            // Extract an approximate uniform scale
            drw.Scale = 0.5f * (mtx.C1.Length + mtx.C2.Length);
            
            drw.Rotation = (float)Math.Atan2(mtx.M21, mtx.M11);
            
            // The translation column becomes the offset.
            drw.Offset = mtx.C3;
        }
        
        void GetMobRenderMatrix(Mob mob, out Matrix3x3A mtx) {
            // Mobs are drawn at their extrapolated position, and the linear part is the negated
            // rotation, i.e. the orientation plus a half turn.
            Vec2 extrapolatedPosition = mob.Position + mob.Velocity * secondsSinceLastUpdate;
            float sin, cos;
            MathHelper.FastSinCos(MathHelper.FastFixAngle(mob.Orientation), out sin, out cos);
            mtx.M11 = -cos;
            mtx.M12 = sin;
            mtx.M13 = extrapolatedPosition.X;
            mtx.M21 = -sin;
            mtx.M22 = -cos;
            mtx.M23 = extrapolatedPosition.Y;
        }
        
        /// <summary>
        /// Resolves an attachment to a transform: mobs and drawables by their render matrices, a
        /// slot attachment by its skeleton's matrix times the slot's current matrix, anything else
        /// as identity.
        /// </summary>
        void GetRenderMatrix(object obj, out Matrix3x3A mtx) {
            Mob mob = obj as Mob;
            if(mob != null) {
                GetMobRenderMatrix(mob, out mtx);
                return;
            }

            Drawable drw = obj as Drawable;
            if(drw != null) {
                GetDrawableRenderMatrix(drw, out mtx);
                return;
            }
            
            SkeletonSlotAttachment skSlotAtt = obj as SkeletonSlotAttachment;
            if(skSlotAtt != null) {
                Matrix3x3A skelMat;
                GetDrawableRenderMatrix(skSlotAtt.Skeleton, out skelMat);
                
                Matrix3x3A slotMat = skSlotAtt.Skeleton.Pose.SlotStates[skSlotAtt.SlotIndex].Matrix;

                mtx = default(Matrix3x3A);
                Matrix3x3A.Multiply(ref skelMat, ref slotMat, out mtx);
                return;
            }

            mtx = Matrix3x3A.Identity;
        }
        
        // Creates a sprite drawable. Returns null if the request doesn't make
        // any sense.
        SpriteDrawable CreateSpriteDrawable(LString sprSetName, LString sprName) {
            // The sprite set is looked up as a resource and the sprite by name inside it; a
            // missing sprite returns null.
            SpriteSet sprSet = (SpriteSet)GetGameResource(sprSetName);
            Sprite spr = Helpers.FindSprite(sprSet, sprName);
            if(spr == null) {
                return null;
            }
            
            SpriteDrawable drw = new SpriteDrawable { Metatable = drawableMetatable };
            drw.Sprite = spr;
            // New drawables join the draw list at once and are drawn from the next Render.
            drawables.Add(drw);
            
            return drw;
        }
        
        FullScreenQuadDrawable CreateFullScreenQuadDrawable(LString sprSetName, LString sprName) {
            SpriteSet sprSet = (SpriteSet)GetGameResource(sprSetName);
            Sprite spr = Helpers.FindSprite(sprSet, sprName);
            if(spr == null) {
                return null;
            }
            
            FullScreenQuadDrawable drw = new FullScreenQuadDrawable { Metatable = drawableMetatable };
            drw.Sprite = spr;
            drawables.Add(drw);
            
            return drw;
        }
        
        FlipBookDrawable CreateFlipBookDrawable(LString sprName) {
            SpriteSet sprSet = (SpriteSet)GetGameResource(sprName);
            FlipBook anim = Helpers.FindFlipBook(sprSet, sprName);
            if(anim == null) {
                return null;
            }
            
            FlipBookDrawable drw = new FlipBookDrawable { Metatable = drawableMetatable };
            drw.FlipBook = anim;
            drawables.Add(drw);
            
            drw.Start(now);
            
            return drw;
        }
        
        SkeletonDrawable CreateSkeletonDrawable(LString skelName, LString atlasName) {
            Skeleton2D skel = (Skeleton2D)GetGameResource(skelName);
            SpriteSet atlas = (SpriteSet)GetGameResource(atlasName);
            
            SkeletonDrawable drw = new SkeletonDrawable(skel) { Metatable = drawableMetatable };
            drw.Sprites = atlas;
            drawables.Add(drw);
            
            // Skeleton drawables start their clock at the current simulated time.
            drw.Start(now);
            
            return drw;
        }
        
        AnimatedFullscreenQuadDrawable CreateAnimatedFullscreenQuadDrawable(LString skelName, LString atlasName) {
            Skeleton2D skel = (Skeleton2D)GetGameResource(skelName);
            SpriteSet atlas = (SpriteSet)GetGameResource(atlasName);
            
            AnimatedFullscreenQuadDrawable drw = new AnimatedFullscreenQuadDrawable(skel) { Metatable = drawableMetatable };
            drw.Sprites = atlas;
            drawables.Add(drw);
            
            drw.Start(now);
            
            return drw;
        }
        
        /// <summary>
        /// Returns null when the skeleton or the animation is missing.
        /// </summary>
        TimeSpan? GetAnimationLength(LString skelName, LString animName) {
            Skeleton2D skel = (Skeleton2D)GetGameResource(skelName);
            if(skel == null) {
                return null;
            }
            Skeleton2D.AnimationInfo? anim = skel.FindAnimation(animName);
            if(anim == null) {
                return null;
            }
            return anim.Value.Length;
        }
        
        void DestroyDrawable(Drawable item) {
            // Removal is deferred to Render, which also fires onDestroy.
            item.IsAlive = false;
        }
        
        // Detach all items connected to an attachment
        void DetachDrawablesFromAttachment(object attachment) {
            // Bakes each attached drawable's current world matrix into its own offset, rotation
            // and scale before detaching, so it stays where it was drawn, within the uniform-scale
            // approximation.
            Matrix3x3A mtx;
            foreach(Drawable item in drawables) {
                if(item.Attachment != attachment) {
                    continue;
                }

                GetDrawableRenderMatrix(item, out mtx);
                SetDrawableRenderMatrix(item, ref mtx);
                item.Attachment = null;
            }
        }
        
        // -----------------------------------------------------------------------
        // AUDIO
        // -----------------------------------------------------------------------
        public AudioDevice AudioDevice {
            // When null, no sound resources are loaded and every sound request yields a null
            // player.
            get;
            set;
        }

        /// <summary>
        /// Nothing is returned, so the player cannot be controlled after it starts.
        /// </summary>
        void PlaySound(LString soundName, float volume = 1.0f) {
            ClipPlayer player = CreatePlayerCore(soundName);
            if(player.IsNullHandle) {
                return;
            }
            player.Volume = volume;
            player.Play();
            player.Release();
        }

        AudioPlayer CreateSoundPlayer(LString soundName) {
            ClipPlayer player = CreatePlayerCore(soundName);
            if(player.IsNullHandle) {
                return null;
            }
            
            return new AudioPlayer(player) { Metatable = this.audioPlayerMetatable };
        }

        ClipPlayer CreatePlayerCore(LString soundName) {
            if(this.AudioDevice == null) {
                // A default ClipPlayer is returned when there is no device or resource; callers
                // check IsNullHandle.
                return new ClipPlayer();
            }

            ResourceHandle handle = GetGameResourceHandle(soundName);
            if(handle == null) {
                return new ClipPlayer();
            }
            return this.AudioDevice.CreatePlayer(handle);
        }
        
        TimeSpan? GetSoundLength(LString soundName) {
            if(this.AudioDevice == null) {
                // Without an audio device the length is zero; a missing clip gives null.
                return TimeSpan.Zero;
            }
            AudioClip clip = (AudioClip)GetGameResource(soundName);
            if(clip == null) {
                return null;
            }
            return clip.Duration;
        }
        
        // -----------------------------------------------------------------------
        // RENDER BACKEND
        // -----------------------------------------------------------------------
        void InitRenderBackend(GraphicsContext gx) {
        }
    
        void ShutdownRenderBackend() {
        }
    }
}
