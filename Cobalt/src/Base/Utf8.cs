/*
 * Decodes single UTF-8 characters and compares UTF-8 byte ranges with ranges of a .NET string.
 * Both public methods take a fast path for ASCII bytes, which map one-to-one onto characters, and
 * hand anything else to a private slow path. DecodeWide builds a multi-byte sequence bit by bit,
 * while Equals_Full decodes the whole byte range with Encoding.UTF8 and compares UTF-16 code
 * units.
 */
using System;
using System.Text;

namespace Cobalt.Base {

   /// <summary>UTF-8 decoding and comparison helpers.</summary>
   public static class Utf8 {

      /// <summary>
      /// Reads a single character from a UTF-8 buffer, 
      /// returning the number of bytes consumed while decoding
      /// the character.
      /// </summary>
      /// <param name="text">
      /// The byte array that contains the characters.
      /// </param>
      /// <param name="index">
      /// Offset of the first byte in the character.
      /// </param>
      /// <param name="count">
      /// Number of readable bytes in the buffer after <paramref name="index"/>.
      /// </param>
      /// <param name="character">
      /// Final character code this byte array decodes into.
      /// </param>
      /// <example>
      /// The snippet
      /// <code>
      /// byte[] text = { 0xe2, 0x98, 0xba };
      /// int character, size = Utf8.Decode(text, 0, text.Length, out character);
      /// Console.WriteLine("U+{0:X4} '{1}' over {2} bytes", character, (char)character, size);
      /// </code>
      /// will print <c>U+263A '☺' over 3 bytes</c> to the console.
      /// </example>
      public static int Decode(byte[] text, int index, int count, out int character) {
         // An empty range yields character 0 and a size of 0, which differs from the size of 1 or
         // more that any decoded character returns.
         if (count == 0) {
            character = 0;
            return 0;
         } else if (text[index] < 0x80) {
            character = text[index];
            return 1;
         } else return DecodeWide(text, index, count, out character);
      }

      // Slow-path implementation is seperated out
      private static int DecodeWide(
          byte[] text, int index, int count, out int character) {
         int remaining;
         // The lead byte sets how many continuation bytes follow and which of its low bits start
         // the code point. A byte matching none of the three patterns (a continuation byte, or
         // 0xf8 and above) sets remaining to int.MaxValue, so the length check below rejects it.
         int value = text[index];
         if ((value & 0xe0) == 0xc0) {
            // 0b 110x xxxx
            remaining = 1;
            value &= 0x1f;
         } else if ((value & 0xf0) == 0xe0) {
            // 0b 1110 xxxx
            remaining = 2;
            value &= 0x0f;
         } else if ((value & 0xf8) == 0xf0) {
            // 0b 1111 0xxx
            remaining = 3;
            value &= 0x07;
         } else remaining = int.MaxValue;

         // The lead byte and all of its continuation bytes must fit in count, so remaining >=
         // count returns -1; for example, a three-byte lead with count 2 fails.
         if (remaining >= count) {
            // Malformed UTF-8 sequence!
            character = 0; return -1;
         }

         int i = remaining;
         // Each following byte appends its low six bits below the bits gathered so far; for 0xe2
         // 0x98 0xba the value goes from 0x02 to 0x98 and then to 0x263A.
         while (i-- != 0) {
            var nextByte = text[++index];
            value = (value << 6) | (nextByte & 0x3f);
         }

         character = value;
         return remaining + 1;
      }

      /// <summary>
      /// Compares UTF-8 encoded data to a managed string.
      /// </summary>
      /// <param name="uText">A UTF-8 encoded buffer.</param>
      /// <param name="uIndex">Index of the startof the UTF-8 data inside the buffer.</param>
      /// <param name="uLen">Number of UTF-8 bytes to compare.</param>
      /// <param name="sText">A managed string to compare to.</param>
      /// <param name="sIndex">Index into the starting character to start the comparison.</param>
      /// <param name="sLen">Number of characters to compare.</param>
      /// <returns>
      /// <c>true</c> if the buffer encodes the same sequence of characters 
      /// as the provided string.
      /// </returns>
      /// <exception cref="System.ArgumentNullException">
      /// An argument was <c>null</c>.
      /// </exception>
      /// <exception cref="System.ArgumentOutOfRangeException">
      /// An index was negative, or too large for the given length.
      /// </exception>
      /// <remarks>
      /// ASCII-only data is compared directly; as soon as a non-ASCII byte
      /// or character is met, the buffer is decoded and compared in full.
      /// </remarks>
      public static bool Equals(
          byte[] uText, int uIndex, int uLen,
          string sText, int sIndex, int sLen) {
         if (uText == null) throw new ArgumentNullException("uText");
         if (sText == null) throw new ArgumentNullException("sText");
         if (uIndex < 0) throw new ArgumentOutOfRangeException("uIndex");
         if (sIndex < 0) throw new ArgumentOutOfRangeException("sIndex");
         // Subtracting instead of adding keeps these range checks free of overflow when an index
         // is near int.MaxValue.
         if (uText.Length - uIndex < uLen) throw new ArgumentOutOfRangeException("uIndex");
         if (sText.Length - sIndex < sLen) throw new ArgumentOutOfRangeException("sIndex");

         if (uLen != sLen) {
            // Lengths differ, so only non-ASCII data can still match
            bool isAsciiOnly = true;
            for (int i = 0; i < uLen; ++i) {
               if (uText[uIndex + i] >= 0x80) {
                  isAsciiOnly = false;
                  break;
               }
            }
            // An all-ASCII byte range decodes to exactly uLen characters, so it can never equal
            // sLen characters when the two counts differ.
            if (isAsciiOnly) return false;
            return Equals_Full(uText, uIndex, uLen, sText, sIndex, sLen);
         }

         // With equal lengths, byte i is compared to character i while both are below 0x80. The
         // first byte or character at 0x80 or above sends the whole range, including the prefix
         // that already matched, to Equals_Full.
         for (int i = 0; i < uLen; ++i) {
            int uByte = uText[uIndex + i];
            int sByte = sText[sIndex + i];

            if (uByte >= 0x80 || sByte >= 0x80)
               return Equals_Full(uText, uIndex, uLen, sText, sIndex, sLen);
            else if (sByte != uByte) return false;
         }
         return true;
      }
      
      /// <summary>
      /// Slow-path comparison that decodes the UTF-8 data in full.
      /// </summary>
      private static bool Equals_Full(
          byte[] uText, int uIndex, int uLen,
          string sText, int sIndex, int sLen) {
         // A four-byte sequence decodes to a surrogate pair, just as sText stores that character,
         // so comparing lengths and then code units in ordinal order decides equality.
         var uString = Encoding.UTF8.GetString(uText, uIndex, uLen);
         if (uString.Length != sLen)
            return false;
         for (int i = 0; i < uString.Length; ++i)
            if (uString[i] != sText[sIndex + i])
               return false;
         return true;
      }
   }
}
