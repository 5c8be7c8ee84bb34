/*
 * Checks Cobalt library pieces called directly from C#. JsonSerializer loads from streams and
 * readers and writes through Save. SList grows from zero capacity. FileSystem resolves paths
 * against an ordered list of mount points. The FileSystem test builds its own folders under the
 * temp path and deletes them at the end.
 */
using System;
using System.IO;
using System.Text;
using Cobalt.Base;
using Cobalt.Net;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>The JSON serializer, FileSystem's mount rules and SList, as a C# caller uses them.</summary>
    public class LibraryTests
    {
        /// <summary>
        /// Saves v into memory and decodes the bytes as UTF-8, so tests can compare the exact text
        /// the serializer wrote.
        /// </summary>
        static string Save(JsonStructuredValue v)
        {
            var ms = new MemoryStream();
            JsonSerializer.Save(v, ms);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        [Fact]
        public void JsonParsesAndWritesBackCompactUtf8()
        {
            string doc = " {\"s\" : \"a\\\"b\\/\\u00e9\\n\", \"e\":\"\\ud83d\\ude00\",\"n\":[-1.5e2, 0.25,true,false,null],\"o\":{},\"l\":[]} ";
            var obj = (JsonObject)JsonSerializer.Load(new MemoryStream(Encoding.UTF8.GetBytes(doc)));
            Assert.Equal("a\"b/\u00e9\n", (string)obj["s"]);
            var list = (JsonList)obj["n"];
            // -1.5e2 reads back as -150.
            Assert.Equal(-150, (double)list[0]);
            Assert.True(list[2] == true && list[3] == false && list[4] == null);
            // GetValueOrDefault returns the default for a missing key and, as checked below, also
            // for a key that holds null.
            Assert.Equal(2.5, obj.GetValueOrDefault("missing", 2.5));
            var withNull = (JsonObject)JsonSerializer.Load(new StringReader("{\"a\":null}"));
            Assert.Equal(2.5, withNull.GetValueOrDefault("a", 2.5));

            string written = Save(obj);
            // The output is compact: no whitespace, and -150 has no exponent. Quote, slash and
            // newline stay escaped, but é and the surrogate pair come out as raw UTF-8 characters.
            Assert.Equal("{\"s\":\"a\\\"b\\/\u00e9\\n\",\"e\":\"\U0001F600\",\"n\":[-150,0.25,true,false,null],\"o\":{},\"l\":[]}", written);
            // Loading and saving the written text again gives identical output, so the format is
            // stable after one round trip.
            Assert.Equal(written, Save((JsonStructuredValue)JsonSerializer.Load(new StringReader(written))));
        }

        [Fact]
        public void JsonRejectsATopLevelScalarAndInvalidDocuments()
        {
            // Each of these must fail: top-level scalars, trailing text, trailing commas, a
            // leading zero, a bare decimal point, a truncated literal and an unescaped tab inside
            // a string.
            foreach (var doc in new[] { "5", "\"s\"", "null", "{} x", "[1,]", "{\"a\":1,}", "[01]", "[1.]", "[tru]", "[\"\t\"]" })
                Assert.ThrowsAny<FormatException>(() => JsonSerializer.Load(new StringReader(doc)));
        }

        [Fact]
        public void AnSListMadeWithNoCapacityGrowsOnAddAndInsert()
        {
            // Capacity 0 is the edge case here: both Add and Insert at index 0 must grow storage
            // before they write.
            var list = new Cobalt.SList<int>(0);
            list.Add(2);
            var front = new Cobalt.SList<int>(0);
            front.Insert(0, 1);
            Assert.Equal(new[] { 2 }, list);
            Assert.Equal(new[] { 1 }, front);
        }

        [Fact]
        public void FileSystemMountRules()
        {
            // A fresh folder per run keeps runs from seeing each other's files.
            string root = Path.Combine(Path.GetTempPath(), "fs-" + Guid.NewGuid().ToString("N"));
            string a = Path.Combine(root, "a"), b = Path.Combine(root, "b"), w = Path.Combine(root, "w");
            Directory.CreateDirectory(a);
            Directory.CreateDirectory(b);
            File.WriteAllText(Path.Combine(a, "both.txt"), "a");
            File.WriteAllText(Path.Combine(b, "both.txt"), "b");
            File.WriteAllText(Path.Combine(b, "only-b.txt"), "b");
            // Three mounts: a under "/", b under the empty name, and w under ~save as the writable
            // one. Their order decides which copy of both.txt wins.
            var fs = new FileSystem(new FileSystem.MountPoint("/", a + "/"), new FileSystem.MountPoint("", b + "/"),
                new FileSystem.MountPoint("~save", w + "/"));
            // A not-found path makes Open return null; using accepts a null stream, so read maps
            // that case to null.
            Func<string, string> read = p => { using (var s = fs.Open(p)) return s == null ? null : new StreamReader(s).ReadToEnd(); };

            // Read mounts are tried in order; a leading '/' is ignored; a missing file or folder gives null.
            Assert.Equal("a", read("/both.txt"));
            Assert.Equal("b", read("only-b.txt"));
            // GetSystemPath gives the real path from the first mount that holds the file, here b.
            Assert.Equal(Path.Combine(b + "/", "only-b.txt"), fs.GetSystemPath("/only-b.txt"));
            Assert.Null(read("missing.txt"));
            Assert.Null(read("no/such.txt"));
            Assert.Null(fs.GetSystemPath("missing.txt"));

            // '~' paths reach only the writable mount, whose folder the constructor made.
            using (var s = fs.Open("~save/x.txt", FileAccess.Write, FileMode.Create))
                s.WriteByte((byte)'w');
            Assert.Equal("w", File.ReadAllText(Path.Combine(w, "x.txt")));
            Assert.Equal("w", read("~save/x.txt"));
            Assert.Null(read("~both.txt"));
            Assert.Null(read("save/x.txt"));

            // Any write intent outside '~' throws, even read access with a creating mode.
            Assert.Throws<ArgumentException>(() => fs.Open("new.txt", FileAccess.Write, FileMode.Create));
            Assert.Throws<ArgumentException>(() => fs.Open("both.txt", FileAccess.Read, FileMode.OpenOrCreate));
            // The refused open left no file behind in a.
            Assert.False(File.Exists(Path.Combine(a, "new.txt")));
            Directory.Delete(root, true);
        }
    }
}
