/*
 * A WELL512 generator over 16 state words and an index that rotates through them. Reset(uint)
 * expands one word into 16 through Seed.Generate. SaveState and LoadState use 17 words: the 16
 * state words followed by the index.
 */
using System;

namespace Cobalt.Base.Rng
{
  /// <summary>
  /// A WELL512 RNG.
  /// </summary>
  public class Well512
    : IRng
  {
    UInt32    index;
    UInt32[]  state = new UInt32[16];

    public Well512()         { Reset(Seed.Generate()); }
    public Well512(UInt32 seed)     { Reset(seed); }
    public Well512(UInt32[] seed) { Reset(seed); }

    public Int32 SeedLength { get { return 16; } }

    public void Reset(UInt32 seed)
    {
      Reset(Seed.Generate(16, seed));
    }

    public void Reset(UInt32[] seed)
    {
      if (seed == null)
      {
        throw new ArgumentNullException("seed");
      }
      if (seed.Length < 16)
      {
        throw new ArgumentException("Seed is too short.", "seed");
      }

      // Only the first 16 words are copied, and the index restarts at 0.
      Array.Copy(seed, state, 16);
      index     = 0;
    }

    public uint MaxValue
    {
      get { return UInt32.MaxValue; }
    }

    /// <summary>
    /// Each call rewrites two slots: the slot at index, and the slot at index-1 mod 16, which
    /// becomes the new index and holds the returned value. Starting from index 0, it reads slots 13
    /// and 9, writes slot 0, and then moves to slot 15.
    /// </summary>
    public uint GetNext()
    {
      uint  a, b, c;

      a = state[index];

      c = state[(index + 13) & 15];
      b = a ^ c ^ (a << 16) ^ (c << 15);

      c = state[(index + 9) & 15];
      c ^= (c >> 11);

      a = state [index] = b ^ c;

      uint d = a ^ ((a << 5) & 0xda442d24U);
      index  = (index + 15) & 15;

      a = state [index];
      unchecked
      {
        state[index] = a ^ b ^ d ^ (a << 2) ^ (b << 18) ^ (c << 28);
      }

      return state[index];
    }

    public uint[] SaveState ()
    {
      var state = new uint[16 + 1];
      Array.Copy (this.state, state, 16);
      state[16] = this.index;

      return state;
    }

    public void LoadState (uint[] state)
    {
      if (state == null)
      {
        throw new ArgumentNullException ("state");
      }
      if (state.Length != 17)
      {
        throw new ArgumentException ("Invalid state vector.", "state");
      }

      Array.Copy (state, this.state, 16);
      this.index = state[16];
    }
  }
}
