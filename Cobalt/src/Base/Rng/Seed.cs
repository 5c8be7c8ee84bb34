/*
 * Produces seed vectors. Generate() folds the high 32 bits of the stopwatch timestamp into the low
 * bits to make one word. Generate(length, seed) puts that word first and fills each later slot
 * with the next Cng1 output stepped from it.
 */
using System;
using Cobalt.Base;

namespace Cobalt.Base.Rng
{
  public static class Seed
  {
    static public UInt32[] Generate(int length, UInt32 seed)
    {
      if (length < 0)
      {
        throw new ArgumentOutOfRangeException("length");
      }

      uint[]  seedVector = new UInt32[length];
      // A length of 0 returns an empty array, and the seed is ignored.
      if (length != 0)
      {
        seedVector[0] = seed;
      }
      // Slots after the first hold 15-bit Cng1 outputs in 0..32767, not full 32-bit words.
      for (int i = 1; i < seedVector.Length; ++i)
      {
        seedVector[i] = Cng1.GetNext(ref seed);
      }

      return seedVector;
    }

    public static UInt32[] Generate(int length)
    {
      UInt32 seed = Generate();
      return Generate(length, seed);
    }

    public static UInt32 Generate()
    {
      long   ticks = Cobalt.Base.TimeStamp.Now().Ticks;
      return (UInt32)(ticks ^ (ticks >> 32));
    }
  }
}
