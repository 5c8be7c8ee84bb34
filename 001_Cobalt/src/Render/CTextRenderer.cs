namespace Cobalt.Render
{
	public enum TextPlacement
	{
		Near,
		Center,
		Far,
		Justified
	}

	public enum WrapMode
	{
		Clamp,
		Wrap
	}
}
