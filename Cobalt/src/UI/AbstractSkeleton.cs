/*
 * Base for UI items drawn from a 2D skeleton and sprite set. It holds the source skeleton and the
 * resource handle that owns its sprites, builds a pose lazily, and lets script code insert child
 * groups between the skeleton's slots in draw order. SetSource, or the script "source" call,
 * replaces the source: it closes any held handle and resets the pose, the sprite remappings and
 * the animation state. Each playback update creates the pose if needed. When the group list is
 * marked dirty, the update also resolves each group's slot name to a slot index, sorts the groups
 * by it and appends a trailing group that sits above the whole skeleton. Animation players created
 * on the pose report events to OnAnimPlayerEventTriggered, which turns a playSound event into a
 * script callback.
 */
using System;


using System.Collections.Generic;

using Henchmen.Lua;

using Cobalt.Base;
using Cobalt.Data;
using Cobalt.Lua;
using Cobalt.Render;

namespace Cobalt.UI
{
	public abstract class AbstractSkeleton : Animatable
	{
		public AbstractSkeleton(Context context) : base(context) {}
		
		public SpriteSet SourceSprites      { get; private set; }
		public Skeleton2D SourceSkeleton    { get; private set; }
		
		/// <summary>
		/// Sets the source without a resource handle, so a later ReleaseSpriteRes closes nothing
		/// for it. Unlike the handle overload, it stores null arguments as given.
		/// </summary>
		public void SetSource(SpriteSet sourceSprites, Skeleton2D sourceSkeleton)
		{
			FlushCachedAnimationData();
			ReleaseSpriteRes();

			this.SourceSprites = sourceSprites;
			this.SourceSkeleton = sourceSkeleton;

			ResetAnimState();
		}

		/// <summary>
		/// Takes ownership of spriteSetHandle, which ReleaseSpriteRes closes on the next source
		/// change or on final release. When either source is null, the method returns right after
		/// the release without storing the handle, so the caller still owns it.
		/// </summary>
		public void SetSource(ResourceHandle spriteSetHandle,
							  SpriteSet sourceSprites, Skeleton2D sourceSkeleton)
		{
			FlushCachedAnimationData();
			ReleaseSpriteRes();

			if (sourceSprites == null || sourceSkeleton == null)
				return;

			this.SourceSprites		= sourceSprites;
			this.SourceSkeleton		= sourceSkeleton;
			this.spriteRes			= spriteSetHandle;

			ResetAnimState();
		}

		/// <summary>
		/// Does nothing unless a handle is held. Otherwise it closes the handle and clears both
		/// sources and the animation state, since they were set together with it.
		/// </summary>
		private void ReleaseSpriteRes()
		{
			if (spriteRes != null)
			{
				spriteRes.Close();
				spriteRes           = null;
				SourceSprites       = null;
				SourceSkeleton      = null;
				ResetAnimState();
			}
		}
		
		/// <summary>
		/// Created on first access from SourceSkeleton and stays null while no skeleton is set.
		/// ResetAnimState drops it, so the next access builds a pose for the current skeleton.
		/// </summary>
		protected Skeleton2D.Pose Pose
		{
			get
			{
				if (pose == null)
				{
					if (SourceSkeleton != null)
						pose = SourceSkeleton.CreatePose();
				}
				
				return pose;
			}
		}

		protected internal override void UpdatePlaybackState ()
		{
			base.UpdatePlaybackState ();
			
			if (SourceSkeleton == null)
				return;

			// Lazy pose create; should only happen if some script code accesses the pose
			// PRIOR to the ScriptCallback_Enter which calls this function.
			if (pose == null)
				pose = SourceSkeleton.CreatePose();
			
			// Re-resolves group slot indexes only when InterjectGroupOnSlot or ResetAnimState has
			// marked the order dirty.
			UpdateInterjectionOrder();
		}

		/// <summary>
		/// Reads the pose field directly, so the pose must already exist, as it does after
		/// UpdatePlaybackState with a skeleton set. Only groups whose SlotIndex names a real slot
		/// get a transform. Groups at -1 (no slot name) and at Int32.MaxValue (unmatched or final)
		/// are skipped.
		/// </summary>
		internal void UpdateInterjectedGroupTransforms()
		{
			// Copy skeleton bone-space transforms to interjected draw-groups
			Skeleton2D.SlotInfo[] slotInfos = pose.Skeleton.SlotInfos;
			Matrix3x3A[] boneMatrices = pose.BoneMatrices;

			for (int i = 0; i < interjectedGroups.Count; i++)
			{
				InterjectedGroup group = interjectedGroups[i];

				if (group.SlotIndex >= 0 && group.SlotIndex < slotInfos.Length)
				{
					Skeleton2D.SlotInfo slotInfo = slotInfos[group.SlotIndex];
					Matrix3x3A transform = boneMatrices[slotInfo.BoneIndex];
					// Negates the matrix's second row, flipping the y axis, before the transform
					// is split into scale, rotation and offset for the group.
					transform.M21 = -transform.M21;
					transform.M22 = -transform.M22;
					transform.M23 = -transform.M23;

					Vec2 scale, offset; Angle rotation;
					transform.ToSrt(out scale, out rotation, out offset);
					
					group.Scale = scale;
					group.Rotation = rotation;
					group.Offset = offset;
				}
			}
		}

		/// <summary>
		/// Counts interjected groups, including the trailing final group once
		/// UpdateInterjectionOrder has added it.
		/// </summary>
		public int          ChildCount
		{
			get { return interjectedGroups.Count; }
		}

		/// <summary>
		/// Indexes the groups in their sorted draw order. TopDown counts from the end, so with
		/// three groups index 0 maps to 2. Indexes out of range return null.
		/// </summary>
		protected internal override Item GetChild(int index, StackOrder order)
		{
			if (order == StackOrder.TopDown)
				index = interjectedGroups.Count - index - 1;
			
			if (index < 0 || index >= interjectedGroups.Count)
				return null;

			return interjectedGroups.Items[index];
		}


		/// <summary>
		/// Adds a group for a slot name and marks the order dirty. The slot index stays unresolved
		/// until the next UpdateInterjectionOrder, which matches the name against each slot's
		/// default attachment image name.
		/// </summary>
		public Group    InterjectGroupOnSlot(LString slotName)
		{
			InterjectedGroup group = new InterjectedGroup(this.Context) {
				SlotName             = slotName,
			};
			interjectedGroups.Add(group);
			AdoptChild(group);
			HasChildren = true;

			isInterjectionOrderDirty = true;
			
			return group;
		}

		/// <summary>
		/// Needs SourceSkeleton. Without it the dirty flag stays set, so the work is retried on a
		/// later call. An empty list only clears the flag.
		/// </summary>
		protected void UpdateInterjectionOrder()
		{
			if (!isInterjectionOrderDirty)
				return;

			if (interjectedGroups.Count == 0)
			{
				isInterjectionOrderDirty = false;
				return;
			}

			Skeleton2D skeleton = SourceSkeleton;
			if (skeleton == null)
				return;

			FinalInterjection finalInterjection = null;

			// Resolve slot names to indexes
			foreach (InterjectedGroup group in interjectedGroups)
			{
				if (group is FinalInterjection)
				{
					finalInterjection = (FinalInterjection) group;
					continue;
				}

				// A group without a slot name gets -1 and so sorts before every slot.
				if (group.SlotName.IsNil)
				{
					group.SlotIndex = -1;
					continue;
				}

				int index;
				// The name is matched against the image of each slot's default attachment, not
				// against a slot name. Slots without a default attachment never match.
				for (index = 0; index < skeleton.SlotInfos.Length; index++)
				{
					Skeleton2D.SlotInfo slotInfo = skeleton.SlotInfos[index];

					int attachmentIndex = slotInfo.DefaultAttachment;
					if (attachmentIndex == -1)
						continue;   // The slot has no default attachment.
					
					LString attachmentImageName = skeleton.AttachmentInfos[
						slotInfo.FirstAttachment + attachmentIndex].ImageName;
					if (group.SlotName.Equals(attachmentImageName))
						break;
				}

				// An unmatched name gets Int32.MaxValue, sorting it after every slot.
				group.SlotIndex = index < skeleton.SlotInfos.Length ? index : Int32.MaxValue;
			}

			// After parsing out the final interjection, which always goes after the skeleton,
			if (finalInterjection != null)
				interjectedGroups.Remove(finalInterjection);
			
			// sort the list by resolved index.
			interjectedGroups.Sort(InterjectedGroupComparer.Instance);

			// Last group goes on top of the child skeleton
			if (interjectedGroups.Count > 0 &&
				interjectedGroups[interjectedGroups.Count - 1].SlotIndex < skeleton.SlotInfos.Length)
			{
				// Reached when the last group's index is below the slot count, meaning a matched
				// slot or -1. The final group is reused if one was found; otherwise a new one is
				// created with Int32.MaxValue so it sorts last.
				if (finalInterjection == null)
				{
					finalInterjection = new FinalInterjection(this.Context) {
						SlotIndex = Int32.MaxValue
					};
					AdoptChild(finalInterjection);
				}

				interjectedGroups.Add(finalInterjection);
			}
			else if (finalInterjection != null)
			{
				// The last group is unmatched and already sits after the skeleton, so an existing
				// final group is released. It was already removed from the list above.
				ReleaseChild(finalInterjection);
			}

			// Set prev-index based on preceding child.
			interjectedGroups[0].PrevSlotIndex = 0;
			// PrevSlotIndex is one past the previous group's index, and the first group gets 0.
			// For sorted indexes -1, 3, 7 and a final Int32.MaxValue this gives 0, 0, 4, 8.
			for (int i = 1; i < interjectedGroups.Count; i++)
				interjectedGroups[i].PrevSlotIndex = interjectedGroups[i-1].SlotIndex + 1;

			isInterjectionOrderDirty = false;
		}

		/// <summary>
		/// A nil oldName throws, and a nil newName removes the mapping for oldName. ResetAnimState
		/// clears all mappings, so any set before a source change are lost.
		/// </summary>
		public void         RemapSprite(LString oldName, LString newName)
		{
			if (oldName.IsNil)
				throw new ArgumentNullException();
			
			if (spriteRemappings == null)
			{
				spriteRemappings = new Dictionary<LString, LString>();
			}
			
			if (newName.IsNotNil)
			{
				spriteRemappings[oldName] = newName;
			}
			else
			{
				spriteRemappings.Remove(oldName);
			}
		}

		/// <summary>
		/// Runs on every source change and release. It drops the pose so it is rebuilt for the new
		/// skeleton and marks the group order dirty so slot names are resolved again. It also
		/// clears sprite remappings and resets the base animation state. Overrides call this first
		/// and then drop their players, which were bound to the old pose.
		/// </summary>
		protected virtual void ResetAnimState()
		{
			pose = null;
			isInterjectionOrderDirty = true;

			if (spriteRemappings != null)
				spriteRemappings.Clear();
			
			ResetAnimationState();
		}
		
		protected override void OnFinalRelease()
		{
			// Should be done by drawable.OnFinalRelease, but do it anyway just to be sure.
			for (int i = interjectedGroups.Count - 1; i >= 0; i--)
				ReleaseChild(interjectedGroups[i]);

			interjectedGroups.Clear();
			
			// ReleaseSpriteRes resets animation state only when a handle was held, so the explicit
			// reset below covers a source set without one.
			ReleaseSpriteRes();
			ResetAnimState();
			
			base.OnFinalRelease();
		}
		
		/// <summary>
		/// Returns -1 tick when no skeleton is set or the named animation is not in it.
		/// </summary>
		protected override TimeSpan GetAnimationLength(LString name)
		{
			if (SourceSkeleton == null) return new TimeSpan(-1);

			Skeleton2D.AnimationInfo? animInfo = SourceSkeleton.FindAnimation(name);
			if (!animInfo.HasValue) return new TimeSpan(-1);
			
			return animInfo.Value.Length;
		}

		/// <summary>
		/// Acts only on events whose Target is a property set named "playSound" and whose "string"
		/// entry is a string; anything else returns quietly. The sound name and the delay in
		/// seconds are pushed on the context's script thread. The OnPlaySoundEvent callback then
		/// runs with the count 2 for those two values.
		/// </summary>
		protected void OnAnimPlayerEventTriggered(Skeleton2D.AnimationPlayer sender,
												  PropertySet eventData, TimeSpan delay)
		{
			PropertyValue targetProperty = eventData["Target"];
			if (targetProperty.PropertyType != PropertyType.PropertySet)
				return;

			PropertySet target = targetProperty.AsPropertySet(0);
			var eventNameValue = target["Name"];
			if (eventNameValue.PropertyType != PropertyType.String)
				return;

			switch (eventNameValue.AsString())
			{
				case "playSound":
					var param0Value = eventData["string"];
					if (param0Value.PropertyType != PropertyType.String)
						return;

					Thread ct = this.Context.scriptThread;
					ct.SetStack((LString) param0Value.AsString(), delay.TotalSeconds);
					RunCallback(ScriptHelpers.Name_OnPlaySoundEvent, 2, 0, ct);
					break;
					
			}
		}

		public bool             EnablePieceCulling { get; set; }

		/// <summary>
		/// Each entry maps a script method name to a static callback that reads self from stack
		/// slot 1.
		/// </summary>
		internal static Table   ConstructMethodTable()
		{
			Table methods = new Table();

			methods.Add(ScriptHelpers.Name_Source,              new UserCallback(Script_Source));
			methods.Add(ScriptHelpers.Name_AttachGroup,         new UserCallback(Script_AttachGroup));
			methods.Add(ScriptHelpers.Name_RemapSprite,         new UserCallback(Script_RemapSprite));
			methods.Add(ScriptHelpers.Name_CullMode,            new UserCallback(Script_CullMode));

			return methods;
		}

		/// <summary>
		/// Expects exactly three stack values: self, a name, and a third argument passed on to
		/// Drawable.LocateSkelAnim. Any other count throws.
		/// </summary>
		private static int Script_Source(Thread l)
		{
			AbstractSkeleton    self	= (AbstractSkeleton) (Table) l[1];

			if (l.StackTop != 3)
				throw new ArgumentException("source expects three arguments");

			var info = Drawable.LocateSkelAnim(self, (LString) l[2], l[3]);
			self.SetSource(info.Source.Handle, info.Source.Value, info.Value);
			// A skeleton that is not found leaves the handle untaken, so it is closed here.
			if (info.Value == null && info.Source.Handle != null)
				info.ReleaseReference();

			return 0;
		}

		/// <summary>
		/// Returns the new group to the script. Its slot position is resolved at the next playback
		/// update.
		/// </summary>
		private static int Script_AttachGroup(Thread l)
		{
			AbstractSkeleton	self	= (AbstractSkeleton) (Table) l[1];
			Group newChild = self.InterjectGroupOnSlot((LString)l[2]);

			return l.SetReturnValues(newChild);
		}
		
		/// <summary>
		/// A nil new name removes the remapping.
		/// </summary>
		private static int Script_RemapSprite(Thread l)
		{
			AbstractSkeleton	self	= (AbstractSkeleton) (Table) l[1];
			LString			oldSpriteName = (LString) l[2], newSpriteName = (LString) l[3];
			self.RemapSprite(oldSpriteName, newSpriteName);
			
			return 0;
		}

		/// <summary>
		/// Sets EnablePieceCulling when a second value is given. Either way it returns the current
		/// value.
		/// </summary>
		private static int Script_CullMode(Thread l)
		{
			AbstractSkeleton self = (AbstractSkeleton) (Table) l[1];
			bool cullParts;

			if (l.StackTop >= 2)
			{
				cullParts = l[2].ToBool();
				self.EnablePieceCulling = cullParts;
			}
			else
			{
				cullParts = self.EnablePieceCulling;
			}

			return l.SetReturnValues(cullParts);
		}


		
		#region Fields
		
		/// <summary>
		/// Owned sprite handle. Only the handle overload of SetSource sets it, and ReleaseSpriteRes
		/// closes it.
		/// </summary>
		private ResourceHandle spriteRes;

		internal Skeleton2D.Pose                    pose;

		/// <summary>
		/// Kept sorted by SlotIndex after UpdateInterjectionOrder, with any final group last.
		/// GetChild indexes into this order.
		/// </summary>
		internal SList<InterjectedGroup>            interjectedGroups;
		/// <summary>
		/// Set when a group is added or the source changes, and cleared once the order is resolved.
		/// </summary>
		private bool                                isInterjectionOrderDirty;

		/// <summary>
		/// Created on the first RemapSprite call; maps old sprite names to new ones.
		/// </summary>
		internal Dictionary<LString, LString>       spriteRemappings;
		
		#endregion

		#region Fields: Utility Classes

		/// <summary>
		/// SlotIndex is -1 for no slot name, a slot index when matched, or Int32.MaxValue when
		/// unmatched or final. PrevSlotIndex is derived from the previous group in sorted order.
		/// </summary>
		internal class InterjectedGroup : Group
		{
			public InterjectedGroup(Context context) : base(context)
			{
				this.IsDrawable = true;
			}

			public LString SlotName;
			public int     SlotIndex;
			public int     PrevSlotIndex;
		}

		/// <summary>
		/// Marker type for the group placed after every slot. UpdateInterjectionOrder finds it by
		/// type and keeps it last.
		/// </summary>
		class FinalInterjection : InterjectedGroup
		{
			public FinalInterjection(Context context) : base(context) {}
		}

		private sealed class InterjectedGroupComparer : IComparer<InterjectedGroup>
		{
			private InterjectedGroupComparer() {}

			public int Compare(InterjectedGroup x, InterjectedGroup y)
			{
				// CompareTo, since indexes range from -1 to MaxValue and their difference can overflow.
				return x.SlotIndex.CompareTo(y.SlotIndex);
			}

			/// <summary>
			/// Shared stateless instance used by the sort.
			/// </summary>
			public static readonly InterjectedGroupComparer Instance = new InterjectedGroupComparer();
		}

		#endregion
	}
} // end of namespace
