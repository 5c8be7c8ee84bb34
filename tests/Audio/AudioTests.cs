/*
 * Drives the engine's audio end to end. Each test builds a GameHarness around Lua script text,
 * writes the sound data the script asks for, starts the game and steps frames, then compares what
 * the script recorded with h.Calls. The byte builders make small, valid sound files in memory.
 * Players and Device reach into private fields by reflection to count the players AudioDevice
 * keeps. Data must be written before Start, because the scripts' top-level code loads it.
 */
using System.IO;
using System.Reflection;
using System.Text;
using Cobalt.Audio;
using Sce.PlayStation.Core.Audio;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>
    /// Music from a WAVE or MP3 file and sound effects from AudioClip resources, as scripts play them
    /// through GameState's AudioDevice. Sounds and songs last about 0.2 s; frames come at 60/s at most,
    /// so 20 frames outlast one.
    /// </summary>
    public class AudioTests
    {
        /// <summary>
        /// Prefixed to each level script so that it defines beforeMove, afterMove and afterUpdate
        /// as empty functions.
        /// </summary>
        const string Idle = "function beforeMove() end function afterMove() end function afterUpdate() end ";

        // A mono 16-bit 8000 Hz WAVE file of 0.2 s.
        static byte[] Wave()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The RIFF size counts everything after its own field: 36 header bytes plus 3200 data
            // bytes, which is the file length minus 8.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 3200); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk gives size 16, PCM, one channel, 8000 samples a second, 16000 bytes a
            // second (8000 × 2), 2-byte blocks and 16 bits. So the 3200 data bytes last 3200 /
            // 16000 = 0.2 s.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(3200); w.Write(new byte[3200]);
            return ms.ToArray();
        }

        // A mono 32 kbps 48000 Hz MPEG-1 Layer III file of 9 silent frames of 96 bytes (zeroed side
        // information and data), 0.216 s.
        static byte[] Mp3()
        {
            var file = new byte[9 * 96];
            // A Layer III frame holds 1152 samples, and 1152 / 48000 = 0.024 s, so 9 frames give
            // the 0.216 s the music test expects. At 32 kbps a frame takes 144 × 32000 / 48000 =
            // 96 bytes, which is the stride here.
            for (int at = 0; at < file.Length; at += 96) { file[at] = 0xFF; file[at + 1] = 0xFB; file[at + 2] = 0x14; file[at + 3] = 0xC0; }
            return file;
        }

        // A pack exporting a 0.2 s clip as "snd".
        static byte[] SoundPack()
        {
            var pack = new PackWriter();
            // Scripts reach the clip as the pack's registered prefix plus "snd", so it is
            // "lvl/snd" or "ui/snd".
            pack.Add("snd", TestData.AudioClip(1600));
            return pack.Build();
        }

        // The players the AudioDevice holds (a finished fire-and-forget player is swept at the next
        // tick), and how many of them are playing.
        static string Players(GameHarness h)
        {
            // Walks the linked list from activeList through each node's Next field until it
            // reaches null. If either private field is renamed, GetField returns null and the next
            // call throws NullReferenceException.
            object device = Device(h);
            object p = device.GetType().GetField("activeList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);
            int held = 0, playing = 0;
            for (; p != null; p = p.GetType().GetField("Next", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p))
            {
                held++;
                if ((bool)p.GetType().GetProperty("IsPlaying").GetValue(p)) playing++;
            }
            return held + " held " + playing + " playing";
        }

        static AudioDevice Device(GameHarness h)
        {
            // Reads GameState's private audioDevice field by reflection.
            return (AudioDevice)typeof(GameState).GetField("audioDevice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.Game);
        }

        [Theory]
        [InlineData("song.wav", 0.2)]
        [InlineData("song.mp3", 0.216)]
        public void MusicLoadsPlaysPausesStopsAndLoops(string song, double length)
        {
            // The script records "false 0.5" because a missing file loads as false while the
            // volume it set is kept. After the last play the track runs out before tick 20. It
            // then loops from 20 to 40 and, with looping off, has stopped again by 60, when
            // loading a missing file also unloads the current track.
            using (var h = new GameHarness("game.lua", @"
                local function r(tag) record(tag, tostring(music.isLoaded()), tostring(music.isPlaying())) end
                record(tostring(music.load('none.wav')), music.volume(0.5))
                record(tostring(music.load('" + song + @"')), music.volume())
                music.setLoop(true, 0.05, 99) music.setLoop(false)
                music.play() r('play')
                music.pause() r('pause')
                music.play() music.stop() r('stop')
                music.play()
                local n = 0
                function level.onTick()
                    n = n + 1
                    if n == 20 then r('ended') music.setLoop(true) music.play() end
                    if n == 40 then r('looping') music.setLoop(false) end
                    if n == 60 then r('loop cleared') record(tostring(music.load('none.wav'))) r('unloaded') end
                end"))
            {
                // Mp3 bytes go under .mp3 names and Wave bytes under all others, stored under the
                // name the script loads.
                h.WriteData(song, song.EndsWith(".mp3") ? Mp3() : Wave());
                h.Start();
                // The volume set before the track was loaded reaches its player; loop points are held to the track.
                var music = Device(h).BackgroundMusic;
                var player = (BgmPlayer)music.GetType().GetField("player", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(music);
                // The 99 the script asked for becomes the track length, 0.2 or 0.216. The 0.05
                // start survives the later setLoop(false), which only turns looping off.
                Assert.Equal((0.5f, 0.05, length), (player.Volume, player.LoopStart, player.LoopEnd));
                // Sixty frames reach ticks 20, 40 and 60. At no more than 60 frames a second, each
                // 20-frame gap lasts at least a third of a second, which is longer than either
                // track.
                h.Frames(60);
                Assert.Equal(new[]
                {
                    "false 0.5", "true 0.5", "play true true", "pause true false", "stop true false",
                    "ended true false", "looping true true", "loop cleared true false", "false", "unloaded false false",
                }, h.Calls);
            }
        }

        [Fact]
        public void LevelSoundsPlayAndPlayersKeepVolumeAndPositionUntilReleased()
        {
            using (var h = new GameHarness(
                "game.lua", "level.callbacks.r = record level.begin('l.lua') function release() level.callIn('release') end",
                "game/l.lua", Idle + @"
                    registerDataPack('snd.pack', 'lvl/')
                    local function pos(p, tag) local t, playing = p:playPos() callOut('r', tag, t, tostring(playing)) end
                    sound.play('lvl/snd', 0.3)
                    sound.play('lvl/none')
                    local p = sound.newPlayer('lvl/snd')
                    callOut('r', tostring(sound.newPlayer('lvl/none')), p:volume(0.5), p:volume())
                    p:playPos(0.15) pos(p, 'set')
                    p:play() local t, playing = p:playPos() callOut('r', 'resumed', tostring(t >= 0.15), tostring(playing))
                    p:stop() pos(p, 'stop')
                    p:play()
                    callbacks.release = function() pos(p, 'ended') p:release() callOut('r', p:volume()) end"))
            {
                h.WriteData("snd.pack", SoundPack());
                h.Start();
                // After one frame both the fire-and-forget sound and p are playing; the two
                // missing clips produced no player at all.
                h.Frame();
                Assert.Equal("2 held 2 playing", Players(h));
                h.Frames(20);
                // Both 0.2 s sounds have now finished. The one-shot has been swept, while p is
                // kept until the script releases it.
                Assert.Equal("1 held 0 playing", Players(h));
                // Calls the global release from game.lua, which forwards to the level's release
                // callback through level.callIn.
                h.Script.Call(h.Script.Globals["release"].ToCallable(), 0, 0);
                // A released player leaves the list only at the next tick, so one more frame is
                // needed before counting.
                h.Frame();
                Assert.Equal("0 held 0 playing", Players(h));
                // "stop 0 false" shows that stop rewinds to 0, and "ended 0.2 false" shows that a
                // finished player rests at its end. After release, p:volume() reads 1 rather than
                // 0.5.
                Assert.Equal(new[] { "nil 0.5 0.5", "set 0.15 false", "resumed true true", "stop 0 false", "ended 0.2 false", "1" }, h.Calls);
            }
        }

        [Fact]
        public void ACopiedHandleReadsAsNullOnceItsPlayerServesAnotherClip()
        {
            using (var h = new GameHarness("game.lua", "data.registerPack('snd.pack', 'ui/')"))
            {
                h.WriteData("snd.pack", SoundPack());
                h.Start();
                var clip = PackTests.Find<AudioClip>(h, "ui/snd");
                var first = Device(h).CreatePlayer(clip);
                ClipPlayer copy = first, other = first; // copies hold no reference of their own
                // Release followed by Tick frees the player, so the next CreatePlayer can hand it
                // out again while both copies still carry the old handle.
                first.Release();
                Device(h).Tick();
                var second = Device(h).CreatePlayer(clip);
                second.Play();
                // The stale copy must not report the new player's playing state, and cloning it
                // must give a null handle.
                Assert.False(copy.IsPlaying);
                Assert.True(other.CloneHandle().IsNullHandle);
            }
        }

        [Fact]
        public void UiSoundsPlayAndSoundPlayersHaveTheirMethods()
        {
            using (var h = new GameHarness("game.lua", @"
                data.registerPack('snd.pack', 'ui/')
                ui.playSound('ui/snd', 0.3)
                local p = ui.soundPlayer('ui/snd')
                record(tostring(ui.soundPlayer('ui/none')), p:volume(0.5), p:volume())
                p:play()
                function stop() p:stop() end
                function release() p:release() record(p:volume()) end"))
            {
                h.WriteData("snd.pack", SoundPack());
                h.Start();
                h.Frame();
                Assert.Equal("2 held 2 playing", Players(h));
                h.Script.Call(h.Script.Globals["stop"].ToCallable(), 0, 0);
                h.Frame();
                // A stopped player stays in the list; only finished one-shots and released players
                // leave it.
                Assert.Equal("2 held 1 playing", Players(h));
                h.Frames(20);
                Assert.Equal("1 held 0 playing", Players(h));
                h.Script.Call(h.Script.Globals["release"].ToCallable(), 0, 0);
                h.Frame();
                Assert.Equal("0 held 0 playing", Players(h));
                // As in the level test, a missing clip gives nil, and the volume read after
                // release is 1.
                Assert.Equal(new[] { "nil 0.5 0.5", "1" }, h.Calls);
            }
        }
    }
}
