/*
 * Builds a Skeleton2D from a packed resource in two phases. ConstructResource reads element counts
 * from the resource header and allocates each array at its final size. LoadResource then fills
 * those arrays from the stream in a fixed section order. Sections carry no length prefix and are
 * sized only by the header counts, so the read order must match the stream layout exactly. Names
 * are resolved last, because they are stored as offsets into a string block placed after all other
 * sections.
 */
using Cobalt.Data;

namespace Cobalt.Render
{
	public class Skeleton2DLoader : ResourceLoader
	{
		public override Resource ConstructResource( ResourceInfo info )
		{
			// Most header fields are 16-bit counts, but the key count at 0x0C and the value count
			// at 0x12 are 32-bit, so each field after them starts four bytes later (0x10 and
			// 0x16).
			int numBones = info.Header.GetUInt16( 0x00 );
			int numSlots = info.Header.GetUInt16( 0x02 );
			int numAttachments = info.Header.GetUInt16( 0x04 );
			int numEvents = info.Header.GetUInt16( 0x06 );
			int numAnimations = info.Header.GetUInt16( 0x08 );
			int numTimelines = info.Header.GetUInt16( 0x0A );
			int numKeys = info.Header.GetInt32( 0x0C );
			int numBlends = info.Header.GetUInt16( 0x10 );
			int numValues = info.Header.GetInt32( 0x12 );

			// LoadResource casts this object back to Skeleton2D and uses these array lengths to
			// decide how many records to read per section.
			return new Skeleton2D
			{
				BoneInfos			= new Skeleton2D.BoneInfo[ numBones ],
				SlotInfos			= new Skeleton2D.SlotInfo[ numSlots ],
				AttachmentInfos		= new Skeleton2D.AttachmentInfo[ numAttachments ],
				Animations			= new Skeleton2D.AnimationInfo[ numAnimations ],
				Timelines			= new Skeleton2D.TimelineInfo[ numTimelines ],
				TimelineKeys		= new Skeleton2D.TimelineKey[ numKeys ],
				BlendCurves			= new Skeleton2D.BezierBlendInfo[ numBlends ],
				TimelineKeyValues	= new Skeleton2D.TimelineKeyValue[ numValues ],
				Events				= new PropertySet[ numEvents ],
			};
		}
		
		public override void LoadResource( Resource res, PackLoader.ResourceStream data )
		{
			var instance = (Skeleton2D)res;

			var boneInfos		= instance.BoneInfos;
			var slotInfos		= instance.SlotInfos;
			var attachInfos		= instance.AttachmentInfos;
			var animInfos		= instance.Animations;
			var timelineInfos	= instance.Timelines;
			var timelineKeys	= instance.TimelineKeys;
			var blendCurves		= instance.BlendCurves;
			var timelineValues	= instance.TimelineKeyValues;

			for( int i = 0; i < boneInfos.Length; ++i )
			{
				// A 16-bit read cannot yield -1, so the stored value 0xFFFF marks a root bone with
				// no parent.
				boneInfos[ i ].ParentIndex = data.ReadUInt16();
				if( boneInfos[ i ].ParentIndex == 0xFFFF )
					boneInfos[ i ].ParentIndex = -1;
				boneInfos[ i ].Transform = ReadTransform( data );
			}

			// Each slot's attachments occupy a contiguous range, so a slot's first index is the
			// running total of earlier counts; for example, counts 2, 0, 3 give starts 0, 2, 2.
			int attachStart = 0;
			for( int i = 0; i < slotInfos.Length; ++i )
			{
				slotInfos[ i ].BoneIndex         = data.ReadUInt16();
				slotInfos[ i ].FirstAttachment   = attachStart;
				slotInfos[ i ].NumAttachments    = data.ReadUInt16();
				attachStart += slotInfos[ i ].NumAttachments;
				// This uses the same 0xFFFF convention as bone parents, here meaning no default
				// attachment.
				slotInfos[ i ].DefaultAttachment = data.ReadUInt16();
				if( slotInfos[ i ].DefaultAttachment == 0xFFFF )
					slotInfos[ i ].DefaultAttachment = -1;
				slotInfos[ i ].Color.R           = (byte) data.ReadByte();
				slotInfos[ i ].Color.G           = (byte) data.ReadByte();
				slotInfos[ i ].Color.B           = (byte) data.ReadByte();
				slotInfos[ i ].Color.A           = (byte) data.ReadByte();
			}

			// Name offsets are held here because the string block sits at the end of the stream
			// and cannot be read yet.
			var attachImgNameOffsets = new int[ attachInfos.Length ];
			for( int i = 0; i < attachInfos.Length; ++i )
			{
				attachInfos[ i ].Transform          = ReadTransform( data );
				attachInfos[ i ].ImageSize.Width    = data.ReadUInt16();
				attachInfos[ i ].ImageSize.Height   = data.ReadUInt16();
				attachImgNameOffsets[ i ]           = data.ReadInt32();
			}

			// The reference and index are always read to keep the stream position right, but
			// metadata is set only when a source exists and the index is not -1.
			var metaProps		= (PropertySets) data.ReadReference();
			int metaPropsIndex	= data.ReadInt32();
			if( metaProps != null && metaPropsIndex != -1 )
			{
				instance.MetadataSource = metaProps;
				instance.Metadata       = metaProps[ metaPropsIndex ];
			}

			var events = instance.Events;
			if( metaProps != null )
			{
				for( int j = 0; j < events.Length; ++j )
					events[ j ] = metaProps[ data.ReadInt32() ];
			}
			else
			{
				// Without a property-set source, the event indices still occupy the stream and
				// must be consumed so that later sections start at the right position.
				for( int j = 0; j < events.Length; ++j )
					data.ReadInt32();
			}
			
			var animNameOffsets	= new int[ animInfos.Length ];
			// This follows the same running-total scheme as slot attachments: each animation owns
			// a consecutive range of timelines and a consecutive range of keys.
			int firstTimeline	= 0;
			int firstKey		= 0;
			for( int i = 0; i < animInfos.Length; ++i )
			{
				animNameOffsets[ i ]					= data.ReadInt32();
				animInfos[ i ].FirstTimeline			= firstTimeline;
				animInfos[ i ].NumTimelines				= data.ReadInt32();
				firstTimeline							+= animInfos[ i ].NumTimelines;
				animInfos[ i ].FirstKey					= firstKey;
				animInfos[ i ].NumKeys					= data.ReadInt32();
				firstKey								+= animInfos[ i ].NumKeys;
				animInfos[ i ].LengthInFrames			= data.ReadUInt32();
			}

			for( int i = 0; i < timelineInfos.Length; ++i )
			{
				timelineInfos[ i ].TargetType			= (Skeleton2D.TimelineTargetType) data.ReadByte();
				timelineInfos[ i ].TargetIndex			= data.ReadUInt16();
			}

			for( int i = 0; i < timelineKeys.Length; ++i )
			{
				timelineKeys[ i ].Frame					= data.ReadUInt32();
				timelineKeys[ i ].TimelineIndex			= data.ReadUInt16();
				timelineKeys[ i ].BlendIndex			= data.ReadUInt16();
				// The value is copied as raw 32 bits without interpreting its type.
				timelineKeys[ i ].Value.AsUInt			= data.ReadUInt32();
			}

			for( int i = 0; i < blendCurves.Length; ++i )
			{
				blendCurves[ i ].V0						= data.ReadInt16();
				blendCurves[ i ].V1						= data.ReadInt16();
				blendCurves[ i ].T0						= (byte) data.ReadByte();
				blendCurves[ i ].T1						= (byte) data.ReadByte();
			}

			for( int i = 0; i < timelineValues.Length; ++i )
				timelineValues[ i ].AsUInt              = data.ReadUInt32();

			// The string block size is read from the header field that follows the 32-bit value
			// count.
			int stringDataSize	= data.ResourceHeader.GetInt32( 0x16 );
			var stringData		= data.ReadBytes( stringDataSize );
			var stringLoader	= new LStrLoader( stringData );

			for( int i = 0; i < attachInfos.Length; ++i )
				attachInfos[ i ].ImageName = stringLoader.LoadString( attachImgNameOffsets[ i ] );
			for( int i = 0; i < animInfos.Length; ++i )
				animInfos[ i ].Name = stringLoader.LoadString( animNameOffsets[ i ] );
		}

		/// <summary>
		/// Reads the five consecutive floats shared by bone and attachment records. This field
		/// order defines the on-disk layout of a transform.
		/// </summary>
		private static Skeleton2D.Transform ReadTransform( PackLoader.ResourceStream data )
		{
			Skeleton2D.Transform t = default( Skeleton2D.Transform );

			t.Offset.X		= data.ReadSingle();
			t.Offset.Y		= data.ReadSingle();
			t.Scale.X		= data.ReadSingle();
			t.Scale.Y		= data.ReadSingle();
			t.rotation		= MathHelper.FastFixAngle( data.ReadSingle() );

			return t;
		}
	}
}
