/*
 * Shared data-layer enums and interfaces: resource classes, property value types, pack flags,
 * loader registration and closable handles.
 */
using System;

namespace Cobalt.Data
{
	public enum ResourceClass
	{
		Invalid,// exists only to make uninitialized fields detectable
		Blob,
		Index,

		EntitySet,

		Texture,
		Sampler,
		Buffer,
		Shader,
		Material,
		SpriteSet,
		Font,
		Skeleton2D,
		Mesh,

		SoundEffect,
		Music,

		/// <summary>
		/// Equals the count of members above it, 15 including Invalid, so it can size per-class
		/// tables; new classes belong above it.
		/// </summary>
		NumResourceClasses
	};

	public enum PropertyType
	{
		Nil,
		Bool,
		String,
		Int1,
		Int2,
		Int3,
		Int4,
		IntArray,
		Float,
		/// <summary>
		/// Aliases share numbers with the preceding name, e.g. Vec3 equals Float3, so a switch
		/// cannot list both.
		/// </summary>
		Float1 = Float,
		Float2,
		Vec2 = Float2,
		Float3,
		Vec3 = Float3,
		Float4,
		Vec4 = Float4,
		FloatArray,
		Rgb,
		Rgba,
		Angle,
		Quaternion,
		Matrix3x3A,
		Matrix4x4,
		Matrix4x4A,
		Srt,
		Sphere,
		Point,
		PointF,
		Size,
		SizeF,
		Rect,
		RectF,
		PropertySet,
		PropertySetArray,
		Resource,
		ResourceArray
	}

	// Specifies what a resource package is for. The engine may optimize the storage
	// of resources depending on the intended use.
	[Flags]
	enum PackFlags : uint
	{
		None =					0x00000000,
	};

	public interface IResourceLoaderRegistry
	{
		void RegisterResourceLoader(ResourceClass resClass, ResourceLoader loader);
	}

	public interface IDataHandle : IDisposable
	{
		void Close();
		bool IsClosed { get; }
	}
}
