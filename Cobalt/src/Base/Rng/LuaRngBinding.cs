/*
 * Exposes IRng generators to Lua. SetRngMethods sets the global "rng" to a table of constructors,
 * one for Cng1 and one for Well512. Each constructor wraps a new generator in a binding that
 * carries the shared method table as its metatable, and that table is also stored under its own
 * index tag-method key. The Script_ callbacks read the binding from stack slot 1 and any further
 * arguments from the slots after it. Seeds may be nil, a number or a string. Saved state travels
 * as a byte string with each word stored least significant byte first.
 */
using System;
using Henchmen.Lua;

namespace Cobalt.Base.Rng
{
  public class LuaRngBinding : IHasMetatable
  {
    IRng  rng;
    Table metatable;

    LuaRngBinding(IRng rng, Table metatable)
    {
      this.rng = rng;
      this.metatable = metatable;
    }

    public IRng Rng
    {
      get { return rng; }
    }

    public Table Metatable
    {
      get { return metatable; }
    }

    /// <summary>
    /// Builds a seed vector of rng.SeedLength words. Nil gives a clock-derived vector, and a number
    /// is expanded through Seed.Generate. A string is packed little-endian into zero-filled words,
    /// so "ab" gives word 0 = 0x6261, and bytes beyond SeedLength*4 are ignored.
    /// </summary>
    uint[] ToSeed(Value v)
    {
      int   seedLength = rng.SeedLength;

      if (v.IsNil)
      {
        return Seed.Generate(seedLength);
      }
      else if (v.IsLString)
      {
        // Pack the string bytes into the seed.
        uint[]  seed = new uint[seedLength];
        LString s = v.ToLString();
        for (int i = 0, end = Math.Min(s.Length, seedLength * 4); i < end; ++i)
        {
          seed[i / 4] |= (uint)s[i] << ((i % 4) * 8);
        }
        return seed;
      }
      else if (v.IsNumber)
      {
        return Seed.Generate(seedLength, v.ToUInt32());
      }

      throw new ArgumentException("Invalid seed type.");
    }

    static int Script_Reset(Thread l)
    {
      var     self = l[1].ToUserData() as LuaRngBinding;
      // The seed argument is optional; without it the generator gets a fresh clock-derived seed.
      Value   seedHint = (l.StackTop >= 2 ? l[2] : Value.Nil);

      uint[] seed = self.ToSeed(seedHint);
      self.rng.Reset(seed);

      return 0;
    }

    static int Script_SaveState(Thread l)
    {
      var     self = l[1].ToUserData() as LuaRngBinding;
      var     rng = self.rng;

      uint[]  state = rng.SaveState();
      // Four bytes per state word, so a Well512 state of 17 words becomes a 68-byte string.
      byte[]  data = new byte[state.Length * 4];
      for (int i = 0; i < state.Length; ++i)
      {
        data[i * 4 + 0] = (byte)(state[i] >>  0);
        data[i * 4 + 1] = (byte)(state[i] >>  8);
        data[i * 4 + 2] = (byte)(state[i] >> 16);
        data[i * 4 + 3] = (byte)(state[i] >> 24);
      }
      return l.SetStack(new LString(data));
    }

    static int Script_LoadState(Thread l)
    {
      var     self = l[1].ToUserData() as LuaRngBinding;
      var     rng = self.rng;
      LString data = (LString)l[2];

      // Only the byte count is checked here; the generator's LoadState then checks the word count.
      if (data.Length % 4 != 0)
      {
        throw new ArgumentException("Invalid state vector.");
      }
      uint[]  state = new uint[data.Length / 4];
      for (int i = 0; i < state.Length; ++i)
      {
        state[i] = (uint)(  data[i * 4 + 0]
                          | data[i * 4 + 1] <<  8
                          | data[i * 4 + 2] << 16
                          | data[i * 4 + 3] << 24);
      }
      rng.LoadState(state);

      return 0;
    }

    static int Script_Next(Thread l)
    {
      var   self = l[1].ToUserData() as LuaRngBinding;
      var   rng  = self.rng;
      uint  maxValue = rng.MaxValue;
      // Scales the raw output into [0, 1); an output equal to maxValue wraps to 0. With one bound
      // a, the result is an integer in 1..a; with a and b, it lies in a..b. For example, value 0.5
      // with a = 1 and b = 6 gives floor(0.5 * 6) + 1 = 4.
      double value = (double)(rng.GetNext() % maxValue) / maxValue;

      switch (l.StackTop)
      {
      case 1:
        break;
      case 2:
        {
          double a = (double)l[2];
          if (a < 1)
          {
            throw new ArgumentException("interval is empty");
          }
          value = Math.Floor(value * a) + 1;
          break;
        }
      case 3:
        {
          double a = (double)l[2];
          double b = (double)l[3];
          if (b < a)
          {
            throw new ArgumentException("interval is empty");
          }
          value = Math.Floor(value * (b - a + 1)) + a;
          break;
        }
      default:
        throw new ArgumentException("wrong number of arguments");
      }

      return l.SetStack(value);
    }

    /// <summary>
    /// Each generator is first seeded by its parameterless constructor and is reseeded through
    /// ToSeed only if a seed argument was passed.
    /// </summary>
    static Callable MakeCtor<T>(Table metatable) where T : IRng, new()
    {
      return new UserCallback(
        delegate(Thread l)
        {
          var     rng = new T();
          var     binding = new LuaRngBinding(rng, metatable);
          uint[]  seed;

          if (l.StackTop >= 1)
          {
            seed = binding.ToSeed(l[1]);
            rng.Reset(seed);
          }

          return l.SetStack(new Value(binding));
        });
    }

    public static void SetRngMethods(Table globals)
    {
      Table rngMethods
      = new Table
      {
        { "next",       new UserCallback(Script_Next) },
        { "reset",      new UserCallback(Script_Reset) },
        { "saveState",  new UserCallback(Script_SaveState) },
        { "loadState",  new UserCallback(Script_LoadState) },
      };

      rngMethods.Add(Literals.TagMethod_Index, rngMethods);

      Table rngClass
      = new Table
      {
        { "cng1",     MakeCtor<Cng1>(rngMethods) },
        { "well512",  MakeCtor<Well512>(rngMethods) },
      };

      globals["rng"] = rngClass;
    }
  }
}
