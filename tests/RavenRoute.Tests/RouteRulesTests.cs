/*
 * Tests input chord parsing and firing, route JSON reading and writing, file-name cleaning, atomic
 * file writes and the route queue's grave handling. Chord tests drive the frame counter, key state
 * and ZInput buttons by hand, and always restore them in finally blocks so later tests start
 * clean. The storage and queue tests build a RouteController over a fresh temporary config folder
 * for each test and tear it down in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RavenRoute.Input;
using RavenRoute.Navigation;
using UnityEngine;
using ValheimModShared;
using Xunit;

namespace RavenRoute.Tests
{
    public class InputChordTests
    {
        /// <summary>
        /// Renders a chord as its modifiers, each followed by a space, then "&gt; " and the
        /// trigger, so a chord with no modifiers reads "&gt; K:G".
        /// </summary>
        private static string Shape(InputChord c) =>
            string.Concat(c.Modifiers.Select(m => Token(m) + " ")) + "> " + Token(c.Trigger);

        /// <summary>
        /// Keyboard tokens print as "K:" plus the key, ZInput tokens as "Z:" plus the input name.
        /// </summary>
        private static string Token(BindingToken t) => t.IsZInput ? "Z:" + t.ZInputName : "K:" + t.Key;

        /// <summary>
        /// The "1" case shows that a bare digit becomes a ZInput name and not a keyboard key. The
        /// "ZInput:+G" case shows that an empty ZInput token is dropped with a note while the rest
        /// of the chord still binds.
        /// </summary>
        [Theory]
        [InlineData("LeftAlt+ZInput:Map+G", "K:LeftAlt Z:Map > K:G", false)]
        [InlineData("JoyButtonA", "> Z:JoyButtonA", false)]
        [InlineData("1", "> Z:1", false)]
        [InlineData("ZInput:+G", "> K:G", true)]
        public void ParseSortsTokensIntoModifiersAndTrigger(string raw, string shape, bool hasNote)
        {
            InputChord chord = InputChord.Parse(raw, out string note);

            Assert.True(chord.IsBound);
            Assert.Equal(shape, Shape(chord));
            Assert.Equal(hasNote, note != null);
        }

        /// <summary>
        /// Blank text and "None" give the shared Empty chord with no note, while an empty "ZInput:"
        /// token also gives Empty but reports a note.
        /// </summary>
        [Theory]
        [InlineData("   ", false)]
        [InlineData("None", false)]
        [InlineData("ZInput:", true)]
        public void ParseFallsBackToEmpty(string raw, bool hasNote)
        {
            InputChord chord = InputChord.Parse(raw, out string note);

            Assert.Same(InputChord.Empty, chord);
            Assert.Equal(hasNote, note != null);
        }

        /// <summary>
        /// G alone neither fires nor suppresses. Holding LeftAlt suppresses the vanilla action even
        /// before G is pressed. Pressing G at frame 101 fires, and at frame 102 the chord no longer
        /// fires although G is still held, while suppression continues because the modifier is
        /// down.
        /// </summary>
        [Fact]
        public void ModifierChordFiresOnlyOnTheTriggerFrameWhileModifierIsHeld()
        {
            int savedFrame = Time.frameCount;
            InputChord chord = InputChord.Parse("LeftAlt+G", out _);
            try
            {
                Time.frameCount = 100;
                UnityEngine.Input.SetKey(KeyCode.G, true);
                Assert.False(chord.IsTriggered());
                Assert.False(chord.IsSuppressingVanillaAction());
                UnityEngine.Input.SetKey(KeyCode.G, false);

                UnityEngine.Input.SetKey(KeyCode.LeftAlt, true);
                Assert.True(chord.IsSuppressingVanillaAction());
                Assert.False(chord.IsTriggered());

                Time.frameCount = 101;
                UnityEngine.Input.SetKey(KeyCode.G, true);
                Assert.True(chord.IsTriggered());

                Time.frameCount = 102;
                Assert.False(chord.IsTriggered());
                Assert.True(chord.IsSuppressingVanillaAction());
            }
            finally
            {
                UnityEngine.Input.SetKey(KeyCode.G, false);
                UnityEngine.Input.SetKey(KeyCode.LeftAlt, false);
                Time.frameCount = savedFrame;
            }
        }

        /// <summary>
        /// Unlike the modifier chord, a bare ZInput trigger suppresses the vanilla action only on
        /// the frame its button goes down, not while it stays held.
        /// </summary>
        [Fact]
        public void BareZInputTriggerFiresAndSuppressesOnlyOnItsDownFrame()
        {
            int savedFrame = Time.frameCount;
            ZInput savedInstance = ZInput.instance;
            InputChord chord = InputChord.Parse("ZInput:Map", out _);
            try
            {
                // A fresh ZInput instance keeps button state from other tests out of this one. The
                // saved instance is put back in finally.
                ZInput.instance = new ZInput();
                Time.frameCount = 200;
                ZInput.SetButton("Map", true);
                Assert.True(chord.IsTriggered());
                Assert.True(chord.IsSuppressingVanillaAction());

                Time.frameCount = 201;
                Assert.False(chord.IsTriggered());
                Assert.False(chord.IsSuppressingVanillaAction());
            }
            finally
            {
                ZInput.SetButton("Map", false);
                ZInput.instance = savedInstance;
                Time.frameCount = savedFrame;
            }
        }
    }

    public class RouteJsonTests
    {
        private static bool TryEntry(string json, out Waypoint wp) =>
            Waypoint.TryFromJsonObject(FileConfigIO.ParseJson(json), out wp);

        /// <summary>
        /// The x coordinate may be given as a quoted number string. A quoted "true" for isGrave is
        /// not taken as true, so the entry reads as a normal stop.
        /// </summary>
        [Theory]
        [InlineData("{\"x\":\"12.5\",\"z\":3}", 12.5f)]
        [InlineData("{\"x\":1,\"z\":2,\"isGrave\":\"true\"}", 1f)]
        public void EntryIsRead(string json, float x)
        {
            Assert.True(TryEntry(json, out Waypoint wp));
            Assert.Equal(x, wp.X);
            Assert.False(wp.IsGrave);
        }

        /// <summary>
        /// 1e300 is too large for a float, so the entry is rejected, and an entry with no z is
        /// rejected too.
        /// </summary>
        [Theory]
        [InlineData("{\"x\":1e300,\"z\":0}")]
        [InlineData("{\"z\":0}")]
        public void EntryIsRejected(string json)
        {
            Assert.False(TryEntry(json, out _));
        }

        [Fact]
        public void DocumentKeepsGoodEntriesAroundBadOnesAndReadsSchemaVersion()
        {
            // The string "junk" and waypoint B, which lacks z, are skipped. The good entries A and
            // C keep their order, and schemaVersion is read from the document and not from the
            // arguments.
            object raw = FileConfigIO.ParseJson(
                "{\"schemaVersion\":3,\"waypoints\":[{\"name\":\"A\",\"x\":1,\"z\":1},\"junk\",{\"name\":\"B\",\"x\":2},{\"name\":\"C\",\"x\":3,\"z\":3}]}");

            RouteDocument doc = RouteDocument.FromJsonObject(raw, 7, "Ragnar");

            Assert.Equal(3, doc.SchemaVersion);
            Assert.Equal(new[] { "A", "C" }, doc.Waypoints.Select(w => w.Name));
        }

        /// <summary>
        /// The cases cover a missing closing brace, a missing colon, an unclosed string, a
        /// malformed number and trailing content after a complete value.
        /// </summary>
        [Theory]
        [InlineData("{\"x\":1")]
        [InlineData("{\"x\" 1}")]
        [InlineData("\"abc")]
        [InlineData("1.2.3")]
        [InlineData("{} {}")]
        public void ParseJsonRejectsMalformedText(string text)
        {
            Assert.Throws<FormatException>(() => FileConfigIO.ParseJson(text));
        }

        [Fact]
        public void PrettyJsonRoundTripKeepsWaypoints()
        {
            // The first name holds a quote, a backslash and a tab so the writer's escaping is
            // round-tripped, and the coordinates cover negative and fractional values.
            var doc = new RouteDocument
            {
                Waypoints = { new Waypoint(12.25f, -3.5f, "Say \"hi\"\\\tthere"), new Waypoint(-7f, 40.75f, "Grave", isGrave: true) },
            };

            RouteDocument back = RouteDocument.FromJsonObject(FileConfigIO.ParseJson(FileConfigIO.ToPrettyJson(doc.ToJsonObject())), 0, "");

            Assert.Equal(doc.Waypoints.Select(w => (w.Name, w.X, w.Z, w.IsGrave)), back.Waypoints.Select(w => (w.Name, w.X, w.Z, w.IsGrave)));
        }

        /// <summary>
        /// Each invalid character becomes an underscore. A name made only of invalid characters
        /// gives the fallback instead of a string of underscores.
        /// </summary>
        [Theory]
        [InlineData("Rag/nar:1*", "Rag_nar_1_")]
        [InlineData("/:?", "fallback")]
        public void SanitizeFileNameReplacesInvalidCharacters(string name, string expected)
        {
            Assert.Equal(expected, FileConfigIO.SanitizeFileName(name, "fallback"));
        }
    }

    /// <summary>Tests that need a config folder and settings entries of their own.</summary>
    public class RouteStorageAndQueueTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own GUID-named folder
        /// and the saved Paths.ConfigPath is put back in Dispose.
        /// </summary>
        private readonly string _savedConfigPath = Paths.ConfigPath;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ravenroute-tests", Guid.NewGuid().ToString("N"));
        private readonly ConfigFile _config;
        private readonly RouteController _route;

        public RouteStorageAndQueueTests()
        {
            Directory.CreateDirectory(_dir);
            // Paths.ConfigPath is pointed at the temporary folder before anything is bound, so
            // RouteStorage works inside it.
            Paths.ConfigPath = _dir;
            _config = new ConfigFile(Path.Combine(_dir, "t.cfg"));
            var logger = new DiagnosticLogger(new ManualLogSource("test"), _config.Bind("S", "Debug", false, "desc"));
            ConfigEntry<bool> perCharacter = _config.Bind("S", "PerCharacter", false, "desc");
            _route = new RouteController(new RouteStorage("RavenRoute", perCharacter, logger), logger, perCharacter,
                _config.Bind("S", "Arrival", 5f, "desc"), _config.Bind("S", "Grave", true, "desc"),
                _config.Bind("S", "PinRetrieval", false, "desc"), _config.Bind("S", "PinEmpty", false, "desc"),
                _config.Bind("S", "Max", 10, "desc"));
        }

        public void Dispose()
        {
            // The route is disposed before the folder is deleted and the config path is restored.
            _route.Dispose();
            Paths.ConfigPath = _savedConfigPath;
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void AtomicWriteCreatesTheFolderAndReplacesAnExistingFile()
        {
            string path = Path.Combine(_dir, "a", "b", "f.json");

            Assert.True(FileConfigIO.TryWriteAllTextAtomic(path, "one", out _));
            Assert.True(FileConfigIO.TryWriteAllTextAtomic(path, "two", out _));

            Assert.Equal("two", File.ReadAllText(path));
            // Only the target file is left in the folder, so the atomic write leaves no extra
            // files after replacing the old content.
            Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));
        }

        [Fact]
        public void SetTargetReplacesTheWholeQueueIncludingGraves()
        {
            _route.AppendStop(Vector3.zero, "A");
            _route.HandleLocalPlayerDeath(Vector3.zero);

            // SetTarget drops the stop and the grave added by the death, leaving just the new
            // non-grave target.
            _route.SetTarget(new Vector3(5f, 0f, 6f), "T");

            Waypoint only = Assert.Single(_route.Queue);
            Assert.Equal(("T", false), (only.Name, only.IsGrave));
        }

        /// <summary>
        /// A retrieval 18 m from the grave clears it, while one at 18.5 m leaves it in the queue.
        /// </summary>
        [Theory]
        [InlineData(18f, false)]
        [InlineData(18.5f, true)]
        public void RetrievedTombstoneClearsAGraveWithinEighteenMetres(float distance, bool kept)
        {
            _route.HandleLocalPlayerDeath(Vector3.zero);

            _route.HandleOwnTombstoneRetrieved(new Vector3(distance, 0f, 0f));

            Assert.Equal(kept, _route.Queue.Any(w => w.IsGrave));
        }

        [Fact]
        public void RetrievedTombstoneClearsOnlyTheNearestGrave()
        {
            // Deaths at 16, 7 and 0 each add a grave. A retrieval at 8 is 1 m from the grave at 7,
            // which is the only one removed, and the stop at 8 stays because it is not a grave.
            _route.AppendStop(new Vector3(8f, 0f, 0f), "Stop");
            foreach (float x in new[] { 16f, 7f, 0f })
            {
                _route.HandleLocalPlayerDeath(new Vector3(x, 0f, 0f));
            }

            _route.HandleOwnTombstoneRetrieved(new Vector3(8f, 0f, 0f));

            // The expected order shows the newest grave (at 0) ahead of the older one (at 16),
            // with the stop after both graves.
            Assert.Equal(new[] { (0f, true), (16f, true), (8f, false) }, _route.Queue.Select(w => (w.X, w.IsGrave)));
        }
    }
}
