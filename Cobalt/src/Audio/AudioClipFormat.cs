/*
 * Encodings an audio clip can use; Pcm is zero, the default.
 */
namespace Cobalt.Audio
{
	public enum AudioClipFormat
	{
		Pcm,
		Adpcm,
		Xwma,
		Speex
	}
}
