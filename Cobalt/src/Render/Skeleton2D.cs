using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cobalt.Data;
using Henchmen;
using Henchmen.Lua;
using Sce.PlayStation.Core;

namespace Cobalt.Render
{
	/// <summary>
	/// A two-dimensional skeleton per-se.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Skeleton2D objects are a special case resource, in that they are not backed by a resource loader.
	/// Like the resource loaders, they are immutable after they have been created.
	/// They are typically created by the <tt>SkeletonImporter</tt> class.
	/// </para><para>
	/// Skeletons contain pure data about the skeleton and its animations; 
	/// They are purposely not capable of storing the pose of the skeleton.
	/// To do that, use the <tt>Pose</tt> class.
	/// A single skeleton can be used to create multiple poses which describe different states of the skeleton.
	/// </para>
	/// </remarks>
	/// <seealso cref="SkeletonImporter"/>
	public class Skeleton2D : Resource
	{
		/// <summary>
		/// A struct type holding a translation vector, a non-uniform scale vector, and a rotation angle.
		/// </summary>
		/// <remarks>
		/// <para>
		/// The transform performs the translation,
		/// then the scale transformation (with the scale origin at the translated origin),
		/// then the rotation transformation (with the rotation origin at the translated and scaled origin).
		/// </para>
		/// <para>
		/// Note that the two types of Transforms (local and global) in the skeleton use very different units.
		/// For local (parent-relative) transforms, all components are relative to their parent.
		/// For global (bone- and slot- specific) transforms, all spatial components are in pixels (the rotation remains in radians),
		/// and are relative to the top-left of the image, and the object holds its default orientation. 
		/// </para>
		/// </remarks>
		public struct Transform
		{
			/// <summary>
			/// Offset, which gets performed first.
			/// </summary>
			public Vec2 Offset;
			/// <summary>
			/// Non-uniform scale which gets performed second.
			/// </summary>
			public Vec2 Scale;
			internal float rotation; // in radians
			/// <summary>
			/// Get or set the rotation, which gets performed last.
			/// </summary>
			public Angle Rotation
			{
				get { return Angle.FromRadians(rotation); }
				// Stored already wrapped so that interpolation and matrices always see a
				// normalised angle.
				set { this.rotation = MathHelper.FastFixAngle(value.AsRadians); }
			}

			/// <summary>
			/// Converts this transform to a 2D affine matrix.
			/// </summary>
			/// <returns>A 3x3 affine matrix equivalent to this Transform.</returns>
			public Matrix3x3A ToMatrix()
			{
				Matrix3x3A mtx;
				ToMatrix(out mtx);
				return mtx;
			}
			/// <summary>
			/// Converts this transform to a 2D affine matrix.
			/// </summary>
			/// <param name="mtx">A 3x3 affine matrix equivalent to this Transform.</param>
			public void ToMatrix(out Matrix3x3A mtx)
			{
				float sin, cos;
				MathHelper.FastSinCos(this.rotation, out sin, out cos);

				// Columns are the scaled, rotated X and Y axes and the last column is the offset,
				// so points are scaled, then rotated, then moved.
				mtx.M11 = Scale.X * cos;
				mtx.M12 = -Scale.Y * sin;
				mtx.M13 = Offset.X;

				mtx.M21 = Scale.X * sin;
				mtx.M22 = Scale.Y * cos;
				mtx.M23 = Offset.Y;
			}
		}

		/// <summary>
		/// An immutable struct holding basic information about a skeleton's bone.
		/// </summary>
		public struct BoneInfo
		{
			/// <summary>
			/// The index of the parent bone.
			/// </summary>
			/// <remarks>This value will always be less than the bone's index, or -1 if the bone has no parent.</remarks>
			public int ParentIndex;
			/// <summary>
			/// The bone-local-to-parent-local transform.
			/// </summary>
			public Transform Transform;
		}

		/// <summary>
		/// An immutable struct holding basic information about a skeleton's slot.
		/// </summary>
		public struct SlotInfo
		{
			/// <summary>
			/// The index of the bone this slot is attached to.
			/// </summary>
			public int BoneIndex;
			/// <summary>
			/// The default (t-pose) color of this bone.
			/// </summary>
			public Rgba Color;
			/// <summary>
			/// The index of the default (t-pose) attachment of this bone, or -1 if the bone has no default attachment.
			/// </summary>
			public int DefaultAttachment;
			/// <summary>
			/// FirstAttachment starts this slot's range in AttachmentInfos; attachment indices of
			/// the slot count from it.
			/// </summary>
			public int FirstAttachment, NumAttachments;
		}

		/// <summary>
		/// An immutable struct holding basic information about a skeleton's attachment.
		/// </summary>
		public struct AttachmentInfo
		{
			/// <summary>
			/// The Image name.
			/// </summary>
			public LString ImageName;
			/// <summary>
			/// The Image size.
			/// </summary>
			public Size ImageSize;
			/// <summary>
			/// The image's transform relative to the bone it is attached to.
			/// </summary>
			/// <remarks>
			/// Since any transforms in the Skeleton2D data structures are local to their parent, the
			/// local-to-parent transform of an attachment is relative to the bone it is attached to.
			/// Recall that all coordinates of this transform are in pixels.
			/// </remarks>
			public Transform Transform;
		}

		/// <summary>
		/// An immutable struct holding basic information about a skeleton's named animation state.
		/// This is what is returned <tt>Skeleton2D.FindAnimation</tt> 
		/// </summary>
		/// <seealso cref="Skeleton2D.FindAnimation"/>
		public struct AnimationInfo
		{
			/// <summary>
			/// The animation's name.
			/// </summary>
			public LString Name;
			/// <summary>
			/// The animation's length in frames.
			/// </summary>
			/// <remarks>
			/// Animations have a frame rate that is universal across all animations and all skeleton2Ds, and is
			/// currently 60 frames per second. This is never stored explicitly but is sometimes used by importers
			/// and the animation player.
			/// </remarks>
			public uint LengthInFrames;
			/// <summary>
			/// Ranges into Timelines and TimelineKeys that belong to this animation.
			/// </summary>
			public int FirstTimeline, NumTimelines;
			public int FirstKey, NumKeys;

			/// <summary>
			/// Gets the animation's length expressed as a <tt>TimeSpan</tt> struct.
			/// </summary>
			public TimeSpan Length
			{
				get
				{
					// Feel free to optimize this division at the bit level
					return new TimeSpan(LengthInFrames*TimeSpan.TicksPerSecond/60);
				}
			}
		}

		/// <summary>
		/// An enum type containing all the possible types of timelines describing animation.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This struct is only used by the skeleton importers and the animation players.
		/// They don't have any fundamental use outside of that.
		/// </para>
		/// </remarks>
		public enum TimelineTargetType
		{
			/// <summary>
			/// Defines the Rotation component of a Bone's Transform.
			/// </summary>
			BoneRotation = 0,
			/// <summary>
			/// Defines the Offset component of a Bone's Transform.
			/// </summary>
			BoneTranslation = 1,
			/// <summary>
			/// Defines the Scale component of a Bone's Transform.
			/// </summary>
			BoneScale = 2,
			/// <summary>
			/// Defines the current attachment of a Slot.
			/// </summary>
			SlotAttachment = 3,
			/// <summary>
			/// Defines the display color of a Slot.
			/// </summary>
			SlotColor = 4,
			/// <summary>
			/// Defines the currently emitted event, if any.
			/// </summary>
			Event = 5,
			/// <summary>
			/// Defines the drawing order of bones.
			/// </summary>
			DrawOrder = 6,
		}

		/// <summary>
		/// An immutable struct holding basic information about a skeleton animation's timeline.
		/// </summary>
		public struct TimelineInfo
		{
			/// <summary>
			/// The type of object being animated.
			/// </summary>
			public TimelineTargetType TargetType;
			/// <summary>
			/// The index of the target object being animated.
			/// </summary>
			public int TargetIndex;
		}

		/// <summary>
		/// An immutable struct holding basic information about a skeleton animation's key.
		/// </summary>
		/// <remarks>
		/// <para>
		/// The contents and format of this struct depend on the underlying <tt>TimelineInfo</tt>
		/// in which this struct resides pointed to by the <tt>TimelineIndex</tt>.
		/// The value is completely invalid if <tt>BlendIndex</tt> is set to <tt>BlendIndex_Invalid</tt>.
		/// </para>
		/// <para>
		/// This struct is only used by the skeleton importers and the animation players.
		/// They don't have any fundamental use outside of that.
		/// </para>
		/// </remarks>
		[StructLayout(LayoutKind.Explicit, Size=3*4)]
		public struct TimelineKey
		{
			/// <summary>
			/// The frame at which this key takes place.
			/// </summary>
			[FieldOffset(0)]
			public uint Frame;
			/// <summary>
			/// The index of the overlying <tt>TimelineInfo</tt>.
			/// </summary>
			[FieldOffset(4)]
			public ushort TimelineIndex;
			/// <summary>
			/// The index of this timeline's next key-pair's bezier curve.
			/// </summary>
			/// <remarks>
			/// Refer to Skeleton2D.BezierBlendInfo for more information.
			/// </remarks>
			/// <seealso cref="Skeleton2D.BezierBlendInfo"/>
			[FieldOffset(6)]
			public ushort BlendIndex;
			/// <summary>
			/// The single value associated with this key.
			/// </summary>
			[FieldOffset(8)]
			public TimelineKeyValue Value;

			/// <summary>
			/// Constant for the value of BlendIndex, pointing to a Linear transition to the next key.
			/// </summary>
			public const ushort BlendIndex_Linear  = 0xFFFF;

			/// <summary>
			/// Constant for the value of BlendIndex, pointing to a Stepped (no) transition to the next key.
			/// </summary>
			public const ushort BlendIndex_Stepped = 0xFFFE;
			
			/// <summary>
			/// Constant for the value of BlendIndex, which has no real use and is used internally by the animation player.
			/// </summary>
			internal const ushort BlendIndex_Invalid = 0xFFFD;
		}

		/// <summary>
		/// A combination struct type that holds four equally-sized primitive types that can be stored inside timeline keys.
		/// </summary>
		/// <remarks>
		/// This struct is only used by the skeleton importers and the animation players.
		/// They don't have any fundamental use outside of that.
		/// </remarks>
		[StructLayout(LayoutKind.Explicit, Size=4)]
		public struct TimelineKeyValue
		{
			/// <summary>
			/// Read or write the value as a signed integer.
			/// </summary>
			[FieldOffset(0)]
			public int AsInt;
			/// <summary>
			/// Read or write the value as an unsigned integer.
			/// </summary>
			[FieldOffset(0)]
			public uint AsUInt;
			/// <summary>
			/// Read or write the value as a single-precision (32-bit) floating-point number.
			/// </summary>
			[FieldOffset(0)]
			public float AsFloat;
			/// <summary>
			/// Read or write the value as a four 8-bit unsigned integers tightly packed, as a pixel would be.
			/// </summary>
			[FieldOffset(0)]
			public Rgba AsRgba;
		}

		/// <summary>
		/// An immutable struct holding basic information about a skeleton animation's bezier blend curve.
		/// </summary>
		/// <remarks>
		/// <para>
		/// This struct is only used by the skeleton importers and the animation players.
		/// They don't have any fundamental use outside of that.
		/// </para><para>
		/// On a Skeleton2D object, Bezier blend stroke are stored in their own array.
		/// That BB array can be shared by any number of key-pairs.
		/// Live under this assumption: keys on any two timelines rarely ever line up frame-wise, so
		/// each key-pair will store at most 128 BlendInfo objects. Even so, storing a struct
		/// that is padded to 5 bytes would be a waste of RAM, so the data is stored as 3 arrays:
		/// one of shorts, one of bytes, and one of ushorts (which point to the first element of the bytes array).
		/// Note that this isn't provided for in this struct but in the importer itself, which does the packing.
		/// </para><para>
		/// To ensure no alignment problems, no enough type is used. Bezier curves defined by importers are always
		/// one-dimensional and hence only the Time dimension is stored here (and its padded to 128, as explained
		/// above). Values are scaled to a comfortable range, usually 0~128.
		/// </para>
		/// </remarks>
		public struct BezierBlendInfo
		{
			/// <summary>
			/// The Y coordinate of the bezier curve's first point.
			/// </summary>
			public short V0;
			/// <summary>
			/// The Y coordinate of the bezier curve's second point.
			/// </summary>
			public short V1;

			/// <summary>
			/// The X coordinate of the bezier curve's first point.
			/// </summary>
			public byte T0;
			/// <summary>
			/// The X coordinate of the bezier curve's second point.
			/// </summary>
			public byte T1;
		}

		/// <summary>
		/// Defines the most-up-to-date current state of a Pose's Slot, per-frame.
		/// </summary>
		public struct SlotState
		{
			/// <summary>
			/// Read or write the current attachment of this slot's pose.
			/// Set to -1 to set the attachment to be <tt>null</tt> (unset).
			/// </summary>
			public int AttachmentIndex;
			/// <summary>
			/// Read or write the current color of this slot's pose.
			/// </summary>
			public Rgba Color;
			/// <summary>
			/// Read the current image name of this slot's pose.
			/// </summary>
			/// <remarks>
			/// This value is automatically updated whenever the attachment of this pose's slot changes.
			/// </remarks>
			public LString ImageName;
			/// <summary>
			/// Read the current global-space matrix of this slot's pose.
			/// </summary>
			/// <remarks>
			/// This value is only useful for the Cobalt sprite renderer and is only read when drawing.
			/// </remarks>
			public Matrix3x3A Matrix;
		}

		/// <summary>
		/// An class that defines a complete pose of a Skeleton2D.
		/// </summary>
		/// <remarks>
		/// <para>
		/// The primary reason behind this class's existance is to separate an internally immutable Skeleton2D object
		/// which have all the pose data it needs, from anything that can concurrently modify that data.
		/// </para><para>
		/// Unlike all the Resources used in cobalt, the Pose is mutable at any time during the frame.
		/// Therefore it is not recommended to draw with a pose while it is also being modified by an animation
		/// player or accessed in any other way. Additionally, a Pose instance can only be used with Skeleton2D
		/// instances it has been created with, and can not be used to animate any other Skeletons.
		/// </para><para>
		/// The comsumer of a Pose should always loop on the <tt>SlotStates</tt> via the <tt>DrawOrder</tt> entries,
		/// Querying active slots and their attachments and drawing either via the sprite renderer or custom code.  
		/// </para>
		/// </remarks>
		public class Pose
		{
			private Skeleton2D skeleton;
			internal Transform[] boneTransforms;
			internal Matrix3x3A[] boneMatrices;
			internal SlotState[] slotStates;
			internal int[] drawOrder;
			internal bool boneStateDirty; // Has anything that may have affected this pose's "boneMatrices" been modified?
			/// <summary>
			/// Pose members are written directly by animation players; these flags defer the matrix
			/// rebuild to UpdateDirtyValues.
			/// </summary>
			internal bool slotStateDirty; // Has an animation track that affected this pose's "slots" been modified?
			internal int[] reorderBuffer;

			internal Pose(Skeleton2D skel)
			{
				this.skeleton = skel;
				this.boneTransforms = new Transform[skel.BoneInfos.Length];
				this.boneMatrices = new Matrix3x3A[skel.BoneInfos.Length];
				this.slotStates = new SlotState[skel.SlotInfos.Length];
				this.drawOrder = new int[skel.SlotInfos.Length];

				LoadTPose();
			}

			/// <summary>
			/// The skeleton to which this pose belongs.
			/// </summary>
			public Skeleton2D Skeleton
			{ get  { return skeleton; } }

			/// <summary>
			/// The collection of global matrices used to draw the bones of this pose.
			/// </summary>
			/// <remarks>
			/// The returned array is concurrently modified by at least one animation player's internal state.
			/// The returned array is only guaranteed to be in a consistent state before and after this pose
			/// state has been modified by an animation player.  
			/// </remarks>
			public Matrix3x3A[] BoneMatrices
			{ get { return boneMatrices; } }

			/// <summary>
			/// The collection of slot states for this Pose.
			/// </summary>
			/// <remarks>
			/// This collection inherently includes every slot in the skeleton, even inactive ones. For that reason,
			/// this struct has special data members that indicate if a slot is active or not. That allows external
			/// consumers to iterate over inactive slots for debug-display-like purposes, or draw them with a different
			/// color or in a transparent way, whatever.
			/// </remarks>
			public SlotState[] SlotStates
			{ get { return slotStates; } }

			/// <summary>
			/// The order in which the <tt>Slots</tt> specified by <tt>Skeleton2D.SlotInfos</tt> should be drawn.
			/// </summary>
			/// <remarks>
			/// This struct is distinct from the slot array mainly so animation players do not need to zip up and copy
			/// all the contents of Slots just to create a new draw order, and so that new players are quickly able to
			/// create distinct states without modifying the common base Skeleton2D. Note that you can read a default
			/// 1:1 <tt>int[]</tt> mapping into slots by calling <tt>Pose.LoadTPose()</tt>.
			/// 
			/// The returned array is concurrently modified by at least one animation player's internal state.
			/// The returned array is only guaranteed to be in a consistent state before and after this pose
			/// state has been modified by an animation player.
			/// </remarks>
			/// <seealso cref="Pose.LoadTPose"/>
			public int[] DrawOrder 
			{ get { return drawOrder; } }

			/// <summary>
			/// Loads in a default, T pose into this pose.
			/// </summary>
			public void LoadTPose()
			{
				var bones = skeleton.BoneInfos;
				var slots = skeleton.SlotInfos;

				// reset bones
				for (int i=0; i<bones.Length; i++)
					this.boneTransforms[i] = bones[i].Transform;
				// Bone matrices must be rebuilt before UpdateSlotStates, which reads them.
				UpdateBoneMatrices();

				// reset slots
				for (int i=0; i<slots.Length; i++)
				{
					this.slotStates[i].Color = slots[i].Color;
					this.slotStates[i].AttachmentIndex = slots[i].DefaultAttachment;
					this.drawOrder[i] = i;
				}
				UpdateSlotStates();
			}

			/// <summary>
			/// Ensures that all the fields exposed to the outside world are in an up-to-date
			/// and complete state.
			/// </summary>
			public void UpdateDirtyValues()
			{
				if (this.boneStateDirty)
					UpdateBoneMatrices();
				// Slot matrices depend on bone matrices, so a bone change also needs the slots
				// recomputed.
				if (this.boneStateDirty || this.slotStateDirty)
					UpdateSlotStates();

				this.boneStateDirty = false;
				this.slotStateDirty = false;
			}

			internal void UpdateBoneMatrices()
			{
				var bones = skeleton.BoneInfos;

				// update bone matrices
				for (int i=0; i<bones.Length; i++)
				{
					// Bones are processed in index order and each parent index is lower, so a
					// parent's global matrix is always complete before its children use it.
					boneTransforms[i].ToMatrix(out boneMatrices[i]);
					int p = bones[i].ParentIndex;
					if (p != -1)
						Matrix3x3A.Premultiply(ref boneMatrices[i], ref boneMatrices[p]);
				}
			}

			internal void UpdateSlotStates()
			{
				var slots = skeleton.SlotInfos;
				var atts = skeleton.AttachmentInfos;

				// update slot matrices
				for (int i=0; i<slots.Length; i++)
				{
					// A slot with no attachment keeps its last Matrix; only ImageName is cleared.
					if (slotStates[i].AttachmentIndex == -1)
						slotStates[i].ImageName = default(LString);
					else
					{
						// Attachment indices are relative to the slot's own range in
						// AttachmentInfos.
						var att = atts[slots[i].FirstAttachment + slotStates[i].AttachmentIndex];
						slotStates[i].ImageName = att.ImageName;

						Matrix3x3A slotMtx;
						att.Transform.ToMatrix(out slotMtx);
						Matrix3x3A.Multiply(ref this.boneMatrices[slots[i].BoneIndex], ref slotMtx, out slotStates[i].Matrix);
					}
				}
			}
		}

		/// <summary>
		/// Callback invoked when an animation player hits animation event data.
		/// </summary>
		public delegate void AnimationEventCallback(AnimationPlayer sender, PropertySet eventData, TimeSpan timeDelta);

		/// <summary>
		/// A class for driving and animating the state of a Skeleton2D.
		/// </summary>
		public class AnimationPlayer
		{
			/// <summary>
			/// A struct type that keeps track of the min and max bounds of one of a skeleton's timelines' animation.
			/// </summary>
			private struct TimelineKeyPair
			{
				public TimelineKey Min;
				public TimelineKey Max;
			}

			private Skeleton2D skeleton;
			private Pose pose;
			private AnimationInfo currentAnim;
			private TimelineKeyPair[] keyPairs;
			private int ksPos;
			private uint maxValidCachedFrame;
			private TimeSpan targetTime;
			private uint lastLerpedFrame;
			private int minDirtyDrawOrderEntry;
			private int maxDirtyDrawOrderEntry;
			private AnimationEventCallback eventTriggered;

			internal AnimationPlayer(Skeleton2D skel, Pose pose, AnimationInfo? anim)
			{
				this.skeleton = skel;
				this.pose = pose;

				// An empty dirty range: min above max makes the restore loops do nothing.
				this.minDirtyDrawOrderEntry = Int32.MaxValue;
				this.maxDirtyDrawOrderEntry = Int32.MinValue;

				if (anim != null)
				{
					this.currentAnim = anim.Value;
					this.LoadInitialAnimationState();
					this.LerpKeys();

					this.pose.boneStateDirty = true;
					this.pose.slotStateDirty = true;
				}
				else
				{
					// will resize in LoadInitialAnimationState
					int length = 0;
					foreach (var a in skel.Animations)
						length = Math.Max(length, a.NumTimelines);
					this.keyPairs = new TimelineKeyPair[length];
				}
			}

			/// <summary>
			/// The skeleton on which this player is operating.
			/// </summary>
			public Skeleton2D Skeleton
			{ get { return skeleton; } }
			/// <summary>
			/// The pose on which this player is operating.
			/// </summary>
			public Pose Pose
			{ get { return pose; } }

			/// <summary>
			/// The current animation's name.
			/// </summary>
			public LString AnimationName
			{
				get { return currentAnim.Name; }
				set
				{
					if (currentAnim.Name != value)
						LoadAnimation(value);
				}
			}
			/// <summary>
			/// The current animation's length.
			/// </summary>
			public TimeSpan AnimationLength
			{
				get { return currentAnim.Length; }
			}
			/// <summary>
			/// The time in the animation at which this player is standing.
			/// </summary>
			public TimeSpan AnimationTime
			{
				get { return targetTime; }
				set
				{
					if (value < TimeSpan.Zero)
						throw new ArgumentOutOfRangeException("AnimatinoTime");
					if (targetTime == value)
						return;

					// ensure that we re-set the animation if traversing backwards; really
					// a debug hack in case an animation had events that beeped 'n booped.
					if (value < targetTime)
					{
						LoadTPose();
						LoadInitialAnimationState();
					}

					this.targetTime = value;
					UpdateKeyPairs();
					LerpKeys();

					this.pose.boneStateDirty = true;
					this.pose.slotStateDirty = true;
				}
			}

			/// <summary>
			/// Called each time this player hits animation event data.
			/// </summary>
			public event AnimationEventCallback EventTriggered
			{
				add
				{
					// Lock-free add: retries the compare-exchange until no other thread changed
					// the handler list in between.
					AnimationEventCallback oldValue, currentValue = eventTriggered;
					do
					{
						oldValue = currentValue;
						AnimationEventCallback newValue = (AnimationEventCallback)Delegate.Combine(oldValue, value);
						currentValue = System.Threading.Interlocked.CompareExchange(ref eventTriggered, newValue, oldValue);
					} while (currentValue != oldValue);
				}
				remove
				{
					// Lock-free remove, with the same retry as add.
					AnimationEventCallback oldValue, currentValue = eventTriggered;
					do
					{
						oldValue = currentValue;
						AnimationEventCallback newValue = (AnimationEventCallback)Delegate.Remove(oldValue, value);
						currentValue = System.Threading.Interlocked.CompareExchange(ref eventTriggered, newValue, oldValue);
					} while (currentValue != oldValue);
				}
			}

			/// <summary>
			/// Loads a named animation from the skeleton into the current state.
			/// Returns true if the animation was found and successfully loaded.
			/// </summary>
			/// <remarks>
			/// When an animation is loaded, it will always immediately load the first frame into the pose.
			/// As such, this will invalidate any current Pose state from <i>all</i> animation players if this
			/// call was succesfull. If this call was unsuccesfull, the pose state is guaranteed to be unchanged.
			/// Note that all argument validation checks (such as if animName is 'nil') occur before any
			/// data mutation.
			/// </remarks>
			/// <param name="animName">The name of the animation to load.</param>
			public bool LoadAnimation(LString animName)
			{
				// Undoes the previous animation's effects before searching; the pose is reset even
				// if the name is not found.
				this.LoadTPose();

				AnimationInfo[] anims = skeleton.Animations;
				int i;
				for (i=0; i<anims.Length; i++)
					if (anims[i].Name == animName)
						break;
				this.targetTime = TimeSpan.Zero;
				if (i == anims.Length)
				{
					// An unknown name leaves an empty animation, so later time changes touch no
					// timelines.
					this.currentAnim = new Skeleton2D.AnimationInfo();
					return false;
				}
				else
				{
					this.currentAnim = anims[i];

					LoadInitialAnimationState();
					LerpKeys();

					this.pose.boneStateDirty = true;
					this.pose.slotStateDirty = true;
				}

				return true;
			}
			private void LoadInitialAnimationState()
			{
				// resize buffer if too small
				if (this.keyPairs == null || this.keyPairs.Length < this.currentAnim.NumTimelines)
					this.keyPairs = new TimelineKeyPair[this.currentAnim.NumTimelines];

				TimelineKey[] keys = skeleton.TimelineKeys;

				// assume that the TimelineKeys array holds state sorted by (Timeline, then Frame) and fill in first frame of each keypair
				this.ksPos = currentAnim.FirstKey;
				for (int i=0; i<currentAnim.NumTimelines; i++)
				{
					this.keyPairs[i].Min = keys[ksPos];
					this.keyPairs[i].Max = keys[ksPos + 1];
					ksPos += 2;
				}

				// until the target frame reaches this, we don't have to update our key pairs.
				if (this.ksPos < currentAnim.FirstKey + currentAnim.NumKeys)
					this.maxValidCachedFrame = keyPairs[ keys[ksPos].TimelineIndex ].Max.Frame;
				else
					this.maxValidCachedFrame = UInt32.MaxValue;

				this.targetTime = TimeSpan.Zero;
				this.lastLerpedFrame = 0;
			}

			private void UpdateKeyPairs()
			{
				// Same 60-frames-per-second conversion as AnimationInfo.Length; for example 0.5
				// seconds gives frame 30.
				double frame = (double)targetTime.Ticks * 60d / TimeSpan.TicksPerSecond;

				// maxValidCachedFrame is the earliest end frame among the cached pairs, so below
				// it no pair needs to move on.
				if (maxValidCachedFrame > frame)
					return;

				TimelineKey[] keys = skeleton.TimelineKeys;
				int end = currentAnim.FirstKey + currentAnim.NumKeys;
				while (ksPos < end)
				{
					// read key
					var newMax = keys[ksPos];
					int kpIndex = newMax.TimelineIndex;
					
					// we can early out, since animations go in order of time in the skeleton object.
					// if the current key pair still covers the target frame, stop advancing.
					if (keyPairs[kpIndex].Max.Frame > frame)
					{
						this.maxValidCachedFrame = keyPairs[kpIndex].Max.Frame;
						break;
					}

					// else, get a new keypair and continue looping.
					keyPairs[kpIndex].Min = keyPairs[kpIndex].Max;
					keyPairs[kpIndex].Max = newMax;
					ksPos++;
				}
			}

			/// <summary>
			/// Removes all animation from all bones and slots. Because only one animation overlay can touch a property at a time,
			/// the general operation of adding animation overlay players to a skeleton will be hodgepodge and won't look
			/// very clean unless you remove the default animation.
			/// </summary>
			private void LoadTPose()
			{
				// With no animation loaded there are no timelines to undo; a default AnimationInfo
				// has a nil name.
				if (currentAnim.Name == (string)null)
					return; // no animation loaded, so don't do anything.

				var bones = skeleton.BoneInfos;
				var slots = skeleton.SlotInfos;
				var bTrans = pose.boneTransforms;
				var sStates = pose.slotStates;

				var ts = skeleton.Timelines;
				bool drawOrderChanged = false;

				// Only properties the current animation touches are reset, so other players
				// writing other properties of the same pose keep their values.
				for (int i=0; i<currentAnim.NumTimelines; i++)
				{
					var t = ts[currentAnim.FirstTimeline + i];
					switch (t.TargetType)
					{
					case TimelineTargetType.BoneScale:
						bTrans[t.TargetIndex].Scale = bones[t.TargetIndex].Transform.Scale;
						break;
					case TimelineTargetType.BoneRotation:
						bTrans[t.TargetIndex].Rotation = bones[t.TargetIndex].Transform.Rotation;
						break;
					case TimelineTargetType.BoneTranslation:
						bTrans[t.TargetIndex].Offset = bones[t.TargetIndex].Transform.Offset;
						break;
					case TimelineTargetType.SlotColor:
						sStates[t.TargetIndex].Color = slots[t.TargetIndex].Color;
						break;
					case TimelineTargetType.SlotAttachment:
						sStates[t.TargetIndex].AttachmentIndex = slots[t.TargetIndex].DefaultAttachment;
						break;
					case TimelineTargetType.DrawOrder:
						drawOrderChanged = true;
						break;
					}
				}

				// The dirty range covers every draw order entry the last reorder changed;
				// resetting it returns the order to identity and empties the range.
				if (drawOrderChanged)
				{
					int[] dord = this.pose.DrawOrder;
					for (int i=this.minDirtyDrawOrderEntry; i<=this.maxDirtyDrawOrderEntry; i++)
						dord[i] = i;
					this.minDirtyDrawOrderEntry = Int32.MaxValue;
					this.maxDirtyDrawOrderEntry = Int32.MinValue;
				}

				this.pose.boneStateDirty = true;
				this.pose.slotStateDirty = true;
			}

			private void LerpKeys()
			{
				// compute target frame, round down to next whole frame.
				double fracFrame = (double)targetTime.Ticks * 60d / TimeSpan.TicksPerSecond;
				uint frame = (UInt32)fracFrame;

				// local copies for a bit of extra speed
				var bTrans = pose.boneTransforms;
				var sStates = pose.slotStates;
				var ts = skeleton.Timelines;

				for (int i=0; i<currentAnim.NumTimelines; i++)
				{
					// only lerp keys on an interval of the current keyframe. This also gets called
					// on migrating a timeline to the next keyframe when the current one exhausts.
					if (frame >= keyPairs[i].Min.Frame && lastLerpedFrame <= keyPairs[i].Max.Frame)
					{
						var t = ts[currentAnim.FirstTimeline + i];
						switch (t.TargetType)
						{
						case TimelineTargetType.BoneScale:
							bTrans[t.TargetIndex].Scale = LerpVec2(ref keyPairs[i], fracFrame);
							break;
						case TimelineTargetType.BoneRotation:
							bTrans[t.TargetIndex].rotation = LerpAngle(ref keyPairs[i], fracFrame);
							break;
						case TimelineTargetType.BoneTranslation:
							bTrans[t.TargetIndex].Offset = LerpVec2(ref keyPairs[i], fracFrame);
							break;

						//----------------------------------------------------------
						// The following cases target slots, the draw order and events.

						case TimelineTargetType.SlotColor:
							sStates[t.TargetIndex].Color = LerpColor(ref keyPairs[i], fracFrame);
							break;
						case TimelineTargetType.SlotAttachment:
							TimelineKey attachmentKey;
							if (GetEventData(ref keyPairs[i], frame, out attachmentKey))
								sStates[t.TargetIndex].AttachmentIndex = attachmentKey.Value.AsInt;
							break;
						case TimelineTargetType.DrawOrder:
							TimelineKey drawOrderKey;
							if (GetEventData(ref keyPairs[i], frame, out drawOrderKey))
								AdjustDrawOrder(drawOrderKey.Value.AsUInt);
							break;
						case TimelineTargetType.Event:
							if (eventTriggered != null)
							{
								TimelineKey eventKey;
								if (GetEventData(ref keyPairs[i], frame, out eventKey))
								{
									// generate time offset from the key's frame time to the current frame time
									// so that users can clamp or scale it as they deem fit.
									var eventKeyTime = new TimeSpan(eventKey.Frame*TimeSpan.TicksPerSecond/60);
									DispatchEvents(eventKey.Value.AsUInt, targetTime - eventKeyTime);
								}
							}
							break;
						}
					}
				}

				// Records the frame so the next call can tell which intervals were crossed since
				// this one.
				this.lastLerpedFrame = frame;
			}

			private Vec2 LerpVec2(ref TimelineKeyPair kp, double targetFrame)
			{
				float blend = GetLerpFactor(ref kp, targetFrame);
				float iblend = 1f - blend;

				TimelineKeyValue[] kf = skeleton.TimelineKeyValues;
				Vec2 a, b;
				// For vector timelines the key value is an index into TimelineKeyValues where X
				// and Y are stored one after the other.
				a.X = kf[kp.Min.Value.AsInt + 0].AsFloat;
				a.Y = kf[kp.Min.Value.AsInt + 1].AsFloat;
				b.X = kf[kp.Max.Value.AsInt + 0].AsFloat;
				b.Y = kf[kp.Max.Value.AsInt + 1].AsFloat;
				Vec2 ret;
				ret.X = a.X*iblend + b.X*blend;
				ret.Y = a.Y*iblend + b.Y*blend;
				
				return ret;
			}

			private float LerpAngle(ref TimelineKeyPair kp, double targetFrame)
			{
				float blend = GetLerpFactor(ref kp, targetFrame);

				float a = kp.Min.Value.AsFloat;
				float b = kp.Max.Value.AsFloat;
				// Wraps the difference so rotation takes the shorter way round instead of spinning
				// through a full turn.
				float delta = MathHelper.FastFixAngle(b - a);
				return MathHelper.FastFixAngle(a + delta*blend);
			}

			private Rgba LerpColor(ref TimelineKeyPair kp, double targetFrame)
			{
				float blend = GetLerpFactor(ref kp, targetFrame);

				// no floats here alas >_<
				int blendInt = (Int32)(blend*255f);
				if (blendInt < 0)
					blendInt = 0;
				if (blendInt > 255)
					blendInt = 255;

				var a = kp.Min.Value.AsRgba;
				var b = kp.Max.Value.AsRgba;
				Rgba ret;
				// Per-channel lerp in int arithmetic before narrowing; for example 0 to 200 at
				// blendInt 128 gives 100.
				ret.R = (byte)(a.R + (b.R - a.R) * blendInt / 255);
				ret.G = (byte)(a.G + (b.G - a.G) * blendInt / 255);
				ret.B = (byte)(a.B + (b.B - a.B) * blendInt / 255);
				ret.A = (byte)(a.A + (b.A - a.A) * blendInt / 255);

				return ret;
			}

			private float GetLerpFactor(ref TimelineKeyPair kp, double targetFrame)
			{
				// if we've hit the max frame, (should - rounded down - we have anyway) so we can safely return 1.0f
				if (targetFrame >= kp.Max.Frame)
					return 1f;

				// check for a bezier curve to blend with
				UInt16 bi = kp.Min.BlendIndex;
				// A stepped key holds the start value until the end frame is reached.
				if (bi == TimelineKey.BlendIndex_Stepped)
					return 0f;
				// Linear fraction through the interval; for example keys at frames 10 and 30 with
				// target frame 15 give 0.25.
				float fact = (float)(targetFrame - kp.Min.Frame) / (kp.Max.Frame - kp.Min.Frame);
				// Near the ends of the interval the curve is skipped and the linear fraction used,
				// which also avoids the search when the fraction is almost 0 or 1.
				if (bi != TimelineKey.BlendIndex_Linear && fact > 0.01f && fact < 0.99f)
				{
					BezierBlendInfo bbi = skeleton.BlendCurves[bi];

					// Maps the 0..1 time fraction to the 0..65280 (0xFF00) fixed-point range that
					// the control points use, since T0 and T1 are bytes shifted left by 8.
					int targetUTime = (Int32)(fact*65280f + 0.5f);
					int pxA = 0, pxB = bbi.T0 << 8, pxC = bbi.T1 << 8, pxD = 0xFF00;
					int pyA = 0, pyB = 0xFF00, pyD = 0x7F80;
					// Ten halvings of the curve's parameter range narrow it to about 1/1024,
					// stopping early once the x of the split point is within one unit of the
					// target time.
					for (int i=0; i<10; i++)
					{
						// Binary subdivision of the bezier curve to find the parameter for the desired time.
						int ab = (pxA + pxB)/2, bc = (pxB + pxC)/2, cd = (pxC + pxD)/2;
						int abc = (ab + bc)/2, bcd = (bc + cd)/2;
						int abcd = (abc + bcd)/2;
						// pyD is the midpoint of the current parameter interval; pyA and pyB track
						// that interval's ends in the same 0..65280 scale.
						pyD = (pyA + pyB)/2;
						int delta = targetUTime - abcd;
						if (delta > -1 && delta < 1)
							break;
						else if (abcd < targetUTime)
						{
							pxB = bcd; pxC = cd; pxA = abcd;
							pyA = pyD;
						}
						else
						{
							pxB = ab; pxC = abc; pxD = abcd;
							pyB = pyD;
						}
					}
					pyD = (pyA + pyB)/2;

					// Evaluate cubic bezier curve.
					float u = bbi.V0 * 0.003906369f; // 1/(128*2)
					float v = bbi.V1 * 0.003906369f;
					float t = pyD / 65280f;
					float t2 = t*t;
					float t3 = t2*t;
					float it = 1f - t;
					float it2 = it*it;

					// Evaluate (still cubic) bezier curve, scaled to our desired range.
					fact = 3f*(u*it2*t + v*it*t2) + t3;
				}

				return fact;
			}

			/// <summary>
			/// Returns each discrete key at most once: the key returned is stamped
			/// BlendIndex_Invalid in the cached pair, so later frames inside the same interval get
			/// false. Because the stamp is on the cached copy, a reload of the key pairs re-arms
			/// it.
			/// </summary>
			private bool GetEventData(ref TimelineKeyPair kp, uint targetFrame, out TimelineKey key)
			{
				if (targetFrame < kp.Max.Frame)
				{
					key = kp.Min;
					kp.Min.BlendIndex = TimelineKey.BlendIndex_Invalid;
				}
				else
				{
					key = kp.Max;
					kp.Max.BlendIndex = TimelineKey.BlendIndex_Invalid;
				}
				// The returned copy was taken before stamping, so this is true only on the first
				// visit.
				return key.BlendIndex != TimelineKey.BlendIndex_Invalid;
			}

			private void AdjustDrawOrder(uint reorderKeyValue)
			{
				int[] dOrd = pose.drawOrder;

				// restore all active values to their default
				int i;
				// Undoes the previous reorder first: each key describes moves from the default
				// order, not from the current one. On the first call min > max, so the loop does
				// nothing.
				for (i=minDirtyDrawOrderEntry; i<=maxDirtyDrawOrderEntry; i++)
					dOrd[i] = i;
				minDirtyDrawOrderEntry = Int32.MaxValue;
				maxDirtyDrawOrderEntry = Int32.MinValue;

				// UInt32.MaxValue encodes a key that restores the default order and nothing else.
				if (reorderKeyValue == UInt32.MaxValue)
					return; // no modifications required

				int[] rBuf = pose.reorderBuffer;
				if (rBuf == null)
					pose.reorderBuffer = rBuf = new int[dOrd.Length];
				// -1 marks positions not yet claimed by a moved slot; the fill pass below relies
				// on it.
				for (i=0; i<rBuf.Length; i++)
					rBuf[i] = -1;

				// Unpack the reorder key value and place in target array. Don't do anything weird
				// (like modify 'rBuf' or 'dOrd' in nefarious and unexpected ways) in the event that
				// an animation traverses backwards in time across a reorder state: In that case,
				// the pose will always be reset to the T-Pose before applying animations anyway.
				if ((reorderKeyValue & 0x80000000) != 0)
				{
					// The flag bit set means this one packed word is the whole reorder; the low 16
					// bits are the slot's original draw index.
					int origIndex = (int)reorderKeyValue & 0x0000FFFF;
					// Bits 16..30 hold a signed 15-bit slot offset: the left shift drops the flag
					// bit and the arithmetic right shift sign-extends. For example, 0x8001_0003
					// packs slot 3 with a delta of +2, giving the new position 5; 0x80007FFF-style
					// values with bit 30 set give negative deltas.
					int indexDelta = (Int32)reorderKeyValue << 1 >> 17;
					int newIndex = origIndex + indexDelta;
					// don't need to signal to remove the changed index here, since right after this loop will discover it
					if (origIndex < minDirtyDrawOrderEntry)
						minDirtyDrawOrderEntry = origIndex;
					if (origIndex > maxDirtyDrawOrderEntry)
						maxDirtyDrawOrderEntry = origIndex;
					if (newIndex < minDirtyDrawOrderEntry)
						minDirtyDrawOrderEntry = newIndex;
					if (newIndex > maxDirtyDrawOrderEntry)
						maxDirtyDrawOrderEntry = newIndex;

					rBuf[ newIndex ] = origIndex;
					dOrd[ origIndex ] = -1;
				}
				else
				{
					var ksv = skeleton.TimelineKeyValues;
					// Otherwise the value is an index into TimelineKeyValues where a run of packed
					// moves starts; the run ends at the first entry with the top bit set.
					for (int ksp = (int)reorderKeyValue; ksp < ksv.Length; ksp++)
					{
						uint ksd = ksv[ksp].AsUInt;
						int origIndex = (int)ksd & 0x0000FFFF;
						int indexDelta = (Int32)ksd << 1 >> 17;
						int newIndex = origIndex + indexDelta;
						if (origIndex < minDirtyDrawOrderEntry)
							minDirtyDrawOrderEntry = origIndex;
						if (origIndex > maxDirtyDrawOrderEntry)
							maxDirtyDrawOrderEntry = origIndex;
						if (newIndex < minDirtyDrawOrderEntry)
							minDirtyDrawOrderEntry = newIndex;
						if (newIndex > maxDirtyDrawOrderEntry)
							maxDirtyDrawOrderEntry = newIndex;
						
						// just swap whatever was there, it really doesn't matter.
						rBuf[ newIndex ] = origIndex;
						dOrd[ origIndex ] = -1;

						if ((ksd & 0x80000000) != 0)
							break;
					}
				}

				// write new array, replacing all '-1' entries with active-flagged ones from the skeleton
				int nextUnmoved = 0;
				while (nextUnmoved < dOrd.Length && dOrd[nextUnmoved] == -1)
					nextUnmoved++;
				for (int drawPos=0; drawPos<rBuf.Length; drawPos++)
				{
					if (rBuf[drawPos] == -1)
					{
						rBuf[drawPos] = dOrd[nextUnmoved];
						nextUnmoved++;
						while (nextUnmoved < dOrd.Length && dOrd[nextUnmoved] == -1)
							nextUnmoved++;
					}
				}
				// The dirty range recorded above covers every index written here, so the next
				// AdjustDrawOrder or LoadTPose can restore just that span to identity.
				System.Array.Copy(rBuf, dOrd, dOrd.Length);
			}

			private void DispatchEvents(uint eventData, TimeSpan timeOffset)
			{
				PropertySets  ps = skeleton.MetadataSource;
				if (eventData == UInt32.MaxValue || ps == null || eventTriggered == null)
					return; // no modifications required

				if ((eventData & 0x80000000) != 0)
				{
					// The flag bit set means the low 31 bits directly index MetadataSource for a
					// single event.
					int i = (int)eventData & Int32.MaxValue;
					eventTriggered.Invoke(this, ps[i], timeOffset);
				}
				else
				{
					var ksv = skeleton.TimelineKeyValues;
					// Otherwise the value starts a run of event indices in TimelineKeyValues,
					// ended by the first entry with the top bit set.
					for (int ksp = (int)eventData; ksp < ksv.Length; ksp++)
					{
						UInt32 ksd = ksv[ksp].AsUInt;
						int i = (int)ksd & Int32.MaxValue;

						eventTriggered.Invoke(this, ps[i], timeOffset);

						if ((ksd & 0x80000000) != 0)
							break;
					}
				}
			}
		}

		/// <summary>
		/// The skeleton's per-object metadata, if any.
		/// </summary>
		public PropertySets MetadataSource;
		/// <summary>
		/// The skeleton's metadata, if any.
		/// </summary>
		public PropertySet Metadata;
		/// <summary>
		/// The skeleton's emitted animation events, if any.
		/// </summary>
		public PropertySet[] Events;

		/// <summary>
		/// The skeleton's immutable bone data.
		/// </summary>
		public BoneInfo[] BoneInfos;
		/// <summary>
		/// The skeleton's immutable slot data.
		/// </summary>
		public SlotInfo[] SlotInfos;
		/// <summary>
		/// The skeleton's immutable attachment data.
		/// </summary>
		public AttachmentInfo[] AttachmentInfos;
		/// <summary>
		/// The skeleton's immutable animation data.
		/// </summary>
		public AnimationInfo[] Animations;
		/// <summary>
		/// The skeleton's immutable timeline data.
		/// </summary>
		public TimelineInfo[] Timelines;
		/// <summary>
		/// The skeleton's immutable timeline key data.
		/// </summary>
		public TimelineKey[] TimelineKeys;
		/// <summary>
		/// The skeleton's immutable bezier blending stroke data.
		/// </summary>
		public BezierBlendInfo[] BlendCurves;
		/// <summary>
		/// The skeleton's immutable timeline key value data.
		/// </summary>
		public TimelineKeyValue[] TimelineKeyValues;

		/// <summary>
		/// Finds an animation on this skeleton.
		/// </summary>
		/// <remarks>
		/// Animations with corresponding names are considered to be in no particular order,
		/// so it is best practice to ensure that no animation names on a single skeleton match
		/// in trailing strings and digits.
		/// </remarks>
		/// <param name="name">The name of the animation to lookup.</param>
		/// <returns>
		/// The animation's information, if it exists. Check <tt>Nullable.HasValue</tt> of the return value.
		/// </returns>
		public AnimationInfo? FindAnimation(LString name)
		{
			foreach (var anim in this.Animations)
				if (anim.Name == name)
					return anim;
			return null;
		}

		/// <summary>
		/// Creates a previously configured copy of the deault skeleton pose.
		/// </summary>
		public Pose CreatePose()
		{
			return new Pose(this);
		}

		/// <summary>
		/// Creates a new animation player from the current skeleton and the specified pose.
		/// </summary>
		/// <remarks>
		/// An animation player is a writer-only object that drives the state of a passed pose,
		/// if <tt>animName</tt> isn't null and exists on the skeleton.
		/// </remarks>
		/// <param name="pose">The pose for the animation player to write to. Can't be <tt>null</tt>.</param>
		/// <returns>A created animation player, which isn't playing any animation in particular.
		/// The caller's pose data is guaranteed to be unmodified.</returns>
		public AnimationPlayer CreateAnimationPlayer(Pose pose)
		{
			if (pose == null)
				throw new ArgumentNullException("pose");
			if (pose.Skeleton != this)
				throw new ArgumentException("The pose must belong to this skeleton.");
			return new AnimationPlayer(this, pose, null);
		}

		/// <summary>
		/// Creates a new animation player from the current skeleton and the specified pose, played from the start.
		/// </summary>
		/// <remarks>
		/// An animation player is a writer-only object that drives the state of a passed pose,
		/// if <tt>animName</tt> isn't null and exists on the skeleton.
		/// </remarks>
		/// <param name="pose">The pose for the animation player to write to.</param>
		/// <param name="animName">The animation to play.</param>
		/// <returns>
		/// A created animation player which will animate the <tt>animName</tt> requested, if it exists.
		/// Check AnimationPlayer.AnimationName to see if it actually exists.
		/// </returns>
		/// <exception cref="ArgumentNullException">Thrown if the specified pose is null.</exception>
		/// <exception cref="ArgumentException">Thrown is the specified pose doesn't belong to this skeleton.</exception>
		public AnimationPlayer CreateAnimationPlayer(Pose pose, LString animName)
		{
			if (pose == null)
				throw new ArgumentNullException("pose");
			if (pose.Skeleton != this)
				throw new ArgumentException("The pose must belong to this skeleton.");
			if (animName.IsNil)
				throw new ArgumentNullException("animName");
			return new AnimationPlayer(this, pose, FindAnimation(animName));
		}
	}
}
