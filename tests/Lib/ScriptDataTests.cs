/*
 * Runs game.lua snippets through GameHarness and checks their records, one string per record call,
 * plus the raw bytes of one saved file. The first test round-trips a table graph with shared and
 * self references through data.saveData and data.loadData, and checks which saves are refused. The
 * second checks that rng.cng1 and rng.well512 repeat by seed and by saved state, keep their output
 * ranges, and reject bad arguments.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>data.saveData/loadData and the rng objects as game.lua uses them.</summary>
    public class ScriptDataTests
    {
        [Fact]
        public void SaveDataAndLoadDataRoundTripATableGraphUnderTheWriteTree()
        {
            // t mixes value kinds, an integer key, a subtable reached by two paths and a self
            // reference. This checks that loading rebuilds shared structure instead of copying it.
            using (var h = new GameHarness("game.lua", @"
                    local shared = { 'x' }
                    local t = { name = 'bug', n = 2.5, zero = 0, one = 1, neg = -3, yes = true, no = false, empty = '',
                        nested = { a = shared, b = shared, deep = { s = 'bug' } }, [7] = 'seven' }
                    t.self = t
                    record(data.saveData('~/save/p.dat', t))
                    local u = data.loadData('~/save/p.dat')
                    record(u.name, u.n, u.zero, u.one, u.neg, u.yes, u.no, '[' .. u.empty .. ']', u.nested.deep.s, u[7], u.nested.a[1])
                    record(u.nested.a == u.nested.b, u.self == u)
                    record(data.saveData('~/save/hi.dat', { 'hi' }), data.loadData('~/save/none.dat'))
                    record(data.saveData('~/save/hi.dat', { print }), data.loadData('~/save/hi.dat')[1])
                    record(data.saveData('p.dat', t), data.saveData('~/save/f.dat', { print }), data.saveData('~/save/r.dat', { rng.cng1(1) }))").Start())
            {
                Assert.Equal(new[]
                {
                    "true",
                    "bug 2.5 0 1 -3 true false [] bug seven x",
                    "true true",
                    "true nil",
                    "nil hi",
                    "nil nil nil",
                }, h.Calls);
                // §5.10: magic, version, objects (table, string "hi"), the table's pairs, the root reference.
                Assert.Equal(new byte[] { 0x42, 0xEF, 0xBE, 0x42, 2, 0, 0, 0, 8, 7, 2, (byte)'h', (byte)'i', 0, 4, 9, 1, 0, 9, 0 },
                    File.ReadAllBytes(Path.Combine(h.Root, "Save", "hi.dat")));
            }
        }

        [Fact]
        public void RngObjectsRepeatBySeedAndStateAndKeepTheirRanges()
        {
            using (var h = new GameHarness("game.lua", @"
                    local function seq(r) return { r:next(), r:next(1000), r:next(-5, 5) } end
                    local function same(x, y) return x[1] == y[1] and x[2] == y[2] and x[3] == y[3] end
                    for _, make in ipairs({ rng.cng1, rng.well512 }) do
                        local a, b = make(42), make(42)
                        local first = seq(a)
                        local s = a:saveState()
                        local later = seq(a)
                        a:loadState(s)
                        local again = seq(a)
                        a:reset(42)
                        record(same(first, seq(b)), same(later, again), same(first, seq(a)), same(first, later), same(seq(make(43)), first))
                        local ok, lo, hi, ints = true, 99, -99, true
                        for i = 1, 500 do
                            local x, y, z = a:next(), a:next(6), a:next(-2, 2)
                            ok = ok and x >= 0 and x < 1
                            lo, hi = math.min(lo, y, z), math.max(hi, y, z)
                            ints = ints and y == math.floor(y) and z == math.floor(z) and y >= 1 and z <= 2
                        end
                        record(ok, lo, hi, ints)
                    end
                    local c = rng.cng1(1)
                    record(math.floor(c:next() * 32767 + 0.5), math.floor(c:next() * 32767 + 0.5), rng.cng1('ab'):next() == rng.cng1(25185):next())").Start())
            {
                // For each generator: the same seed gives the same sequence, a loaded state
                // repeats what followed it, reset(42) restarts, and the later draws and seed 43
                // differ. Over 500 draws next() stays in [0, 1), next(6) gives integers 1 to 6 and
                // next(-2, 2) integers -2 to 2, hence lo -2 and hi 6. The last line pins cng1(1)'s
                // first two outputs scaled by 32767, and shows that seed 'ab' gives the same first
                // value as seed 25185.
                Assert.Equal(new[] { "true true true false false", "true -2 6 true", "true true true false false", "true -2 6 true", "41 18467 true" }, h.Calls);
                // An empty interval and a state of the wrong length raise errors.
                foreach (var make in new[] { "cng1", "well512" })
                    foreach (var call in new[] { "r:next(0)", "r:next(3, 2)", "r:loadState('abc')", "r:loadState(r:saveState() .. 'abcd')" })
                        Assert.ThrowsAny<Exception>(() => h.Script.Call(h.Script.LoadFunction(new MemoryStream(Encoding.UTF8.GetBytes("local r = rng." + make + "(1) " + call)))));
            }
        }
    }
}
