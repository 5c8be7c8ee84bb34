/*
 * Turns a packed audio resource into a PSM Sound by rebuilding a complete RIFF/WAVE file in
 * memory. ConstructResource reads format, channel count, sample rate and sample count from the
 * resource header and returns an AudioClip holding them. LoadResource then reads those fields back
 * from the clip and reads any ADPCM format fields from the stream. It writes the RIFF, fmt and
 * data chunk headers, copies the remaining stream bytes in as sample data and hands the buffer to
 * Sound. Only mono PCM or ADPCM clips get past ConstructResource.
 */
using System.IO;
using Cobalt.Data;
using PackLoader = Cobalt.Data.PackLoader;
using Sce.PlayStation.Core.Audio;

namespace Cobalt.Audio
{
    public class AudioClipLoader : ResourceLoader
    {
        /// <summary>
        /// Chunk tags, written by BinaryWriter as little-endian uints.
        /// </summary>
        public const uint FourCC_Riff = 0x46464952;
        public const uint FourCC_Wave = 0x45564157;
        public const uint FourCC_Fmt = 0x20746D66;
        public const uint FourCC_Data = 0x61746164;

        public override Resource ConstructResource(ResourceInfo info)
        {
            // Header layout: byte 0 format, byte 1 channel count, bytes 2–3 sample rate, bytes 4–7
            // sample count.
            AudioClipFormat format = (AudioClipFormat)info.Header.GetByte(0);
            if (format != AudioClipFormat.Pcm && format != AudioClipFormat.Adpcm) {
                throw new InvalidDataException("Non-PCM audio clips are not supported on PSM.");
            }

            int channelCount = info.Header.GetByte(1);
            if (channelCount != 1) {
                throw new InvalidDataException("Multichannel audio clips are not supported on PSM.");
            }

            int sampleRate = info.Header.GetUInt16(2);
            int numSamples = (int)info.Header.GetUInt32(4);

            return new AudioClip() {
                Format     = format,
                SampleRate = sampleRate,
                NumSamples = numSamples
            };
        }
        
        public override void LoadResource(Resource res, PackLoader.ResourceStream data)
        {
            var clip = (AudioClip)res;

            // ConstructResource rejects anything but one channel, so mono is fixed here.
            int channelCount = 1;
            ushort blockAlign, bitsPerSample;
            uint byteRate;
            short[] extraData = null;

            // For ADPCM the stream starts with byte rate, block align, bits per sample and a
            // coefficient count, followed by two shorts per coefficient. These must be read before
            // the sample data, because the data size below is whatever remains in the stream.
            if (clip.Format == AudioClipFormat.Adpcm) {
                byteRate = data.ReadUInt32();
                blockAlign = data.ReadUInt16();
                bitsPerSample = data.ReadUInt16();
                int coefCount = data.ReadInt32();
                extraData = new short[coefCount * 2];
                for (int i = 0; i < extraData.Length; i++) {
                    extraData[i] = data.ReadInt16();
                }
            } else {
                // PCM is taken as 16-bit mono: block align 2 and a byte rate of twice the sample
                // rate, so 22050 Hz gives 44100.
                bitsPerSample = 16;
                blockAlign = (ushort)(channelCount * bitsPerSample / 8);
                byteRate = (uint)(clip.SampleRate * channelCount * bitsPerSample / 8);
            }

            uint chunkSizeFmt = 16;
            uint chunkSizeData = (uint)(data.Length - data.Position);
            // The ADPCM fmt chunk adds the 2-byte extra-size field plus the 4 + 2·n extension
            // bytes. With 7 coefficients (14 shorts) it grows from 16 to 50 bytes.
            if (clip.Format == AudioClipFormat.Adpcm) {
                chunkSizeFmt += (uint)(6 + 2 * extraData.Length);
            }

            // 12 covers the WAVE tag and the fmt chunk header, 8 the data chunk header, and both
            // chunk bodies are rounded up to even sizes. PCM with 1001 data bytes gives 12 + 16 +
            // 8 + 1002 = 1038. The buffer adds 8 for the RIFF header itself, making 1046 bytes.
            uint chunkSizeRiff = 12 + 2 * ((chunkSizeFmt + 1) / 2) + 8 + 2 * ((chunkSizeData + 1) / 2);

            byte[] buf = new byte[chunkSizeRiff + 8];
            var ms = new MemoryStream(buf);
            var writer = new BinaryWriter(ms);
            
            writer.Write(FourCC_Riff);
            writer.Write(chunkSizeRiff);
            writer.Write(FourCC_Wave);

            writer.Write(FourCC_Fmt);
            writer.Write(chunkSizeFmt);

            writer.Write(clip.Format == AudioClipFormat.Adpcm ? (ushort)0x0002 : (ushort)0x0001);
            writer.Write((ushort)channelCount);
            writer.Write((uint)clip.SampleRate);
            writer.Write(byteRate);
            writer.Write(blockAlign);
            writer.Write(bitsPerSample);
            if (clip.Format == AudioClipFormat.Adpcm) {
                writer.Write((ushort)(4 + 2 * extraData.Length));
                // The samples-per-block field for mono; a block align of 256 gives 500.
                writer.Write((ushort)((blockAlign * 2 / channelCount - 12)));
                writer.Write((ushort)(extraData.Length / 2));
                for (int i = 0; i < extraData.Length; i++) {
                    writer.Write(extraData[i]);
                }
            }

            if (chunkSizeFmt % 2 != 0) {
                writer.Write((byte)0);
            }

            writer.Write(FourCC_Data);
            writer.Write(chunkSizeData);
            writer.Flush();
            
            // Sample bytes are read straight into buf after the header. The loop is needed because
            // Read may return fewer bytes than asked, and a zero return before all data has
            // arrived throws.
            int start = (int)writer.BaseStream.Position;
            long got = 0;
            while (got < chunkSizeData) {
                int thisGot = data.Read(buf, (int)(start + got), (int)chunkSizeData - (int)got);
                if (thisGot == 0) {
                    throw new EndOfStreamException("Wave data was smaller than expected.");
                }
                got += thisGot;
            }
            // Moves the writer past the bytes filled by Read, so the pad byte lands after the
            // data.
            writer.BaseStream.Seek(chunkSizeData, SeekOrigin.Current);

            if (chunkSizeData % 2 != 0) {
                writer.Write((byte)0);
            }
            writer.Flush();

            clip.snd = new Sound(buf);
        }
    }
}
