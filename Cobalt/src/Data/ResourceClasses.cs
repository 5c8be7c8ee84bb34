namespace Cobalt.Data
{
	/// <summary>
	/// The resource classes the game registers loaders for, by the names it uses. Property sets are
	/// stored as EntitySet and audio clips as SoundEffect.
	/// </summary>
	public static class ResourceClasses
	{
		public const ResourceClass Blob = ResourceClass.Blob;
		public const ResourceClass Index = ResourceClass.Index;
		public const ResourceClass PropertySets = ResourceClass.EntitySet;
		public const ResourceClass Texture = ResourceClass.Texture;
		public const ResourceClass SpriteSet = ResourceClass.SpriteSet;
		public const ResourceClass Font = ResourceClass.Font;
		public const ResourceClass Skeleton2D = ResourceClass.Skeleton2D;
		public const ResourceClass AudioClip = ResourceClass.SoundEffect;
	}
}
