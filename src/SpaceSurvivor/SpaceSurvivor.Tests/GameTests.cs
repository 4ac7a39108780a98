/*
 * Drives one shared Game1 frame by frame to check the title screen, jumping, falling, meteor hits,
 * restarting, the music toggle and score sending. The fixture binds a local HTTP listener to a
 * free port, points HIGHSCORE_URL at it, builds the game and runs its first frame. The listener
 * records every query string and answers with fixed score lines. Tests fake held keys by writing
 * into Keyboard's private key list for a single RunOneFrame, and read game state from private
 * fields by reflection. State carries over between tests, so ByName runs them by name and each
 * test starts where the one before left the game.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HoverTest;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCaseOrderer("SpaceSurvivor.Tests.ByName", "SpaceSurvivor.Tests")]

namespace SpaceSurvivor.Tests
{
    // The tests share one Game1, so they run in the order of their names.
    public class ByName : ITestCaseOrderer
    {
        /// <summary>
        /// Sorting by method name alone makes the A_ to G_ prefixes the run order.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name);
    }

    // MonoGame's audio can't start a second Game in one process: one Game1 for the class,
    // pointed at a highscore listener of the test's own that records every query.
    public class GameFixture : IDisposable
    {
        public readonly Game1 Game;
        public readonly List<string> Queries = new List<string>();
        /// <summary>
        /// Set on the test thread and read on Serve's thread. When true, every query is still
        /// recorded and answered, but with status 500.
        /// </summary>
        public volatile bool Fail;
        readonly HttpListener listener = new HttpListener();

        public GameFixture()
        {
            // Binding port 0 lets the system pick an unused port. The port is read and released so
            // HttpListener can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(Serve);
            // Set before Game1 is built and runs its first frame.
            Environment.SetEnvironmentVariable("HIGHSCORE_URL", url + "games/highscores/");
            // With fixed time steps off, each RunOneFrame advances the game by the real time
            // elapsed.
            Game = new Game1 { IsFixedTimeStep = false };
            Game.RunOneFrame();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.StatusCode = Fail ? 500 : 200;
                string query = context.Request.Url.Query;
                lock (Queries)
                    Queries.Add(query);
                // A query with best= is checked first and gets one personal line. A showscores=
                // query gets three lines, the middle one with only two fields; test G expects only
                // alice and bob to appear. Any other query gets an empty body.
                string answer = query.Contains("best=") ? "me\t9.5000\t1\t0\tnow\tspacesurvivor\n"
                    : query.Contains("showscores=") ? "alice\t12.5000\t1\t0\tnow\tspacesurvivor\nshort\t1.0000\nbob\t3.2500\t1\t0\tnow\tspacesurvivor\n" : "";
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            Game.Dispose();
            listener.Stop();
        }
    }

    public class GameTests : IClassFixture<GameFixture>
    {
        /// <summary>
        /// Taken once by reflection. Keys put in this list count as held without a window or real
        /// keyboard.
        /// </summary>
        static readonly List<Keys> keys = (List<Keys>)typeof(Keyboard)
            .GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        readonly GameFixture fixture;
        readonly Game1 game;

        public GameTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
        }

        // One Update and Draw with exactly these keys held.
        void Frame(params Keys[] down)
        {
            keys.AddRange(down);
            game.RunOneFrame();
            // Clearing after the frame means keys are held for exactly one Update.
            keys.Clear();
        }

        void Press(Keys key)
        {
            Frame(key);
            // The empty frame releases the key, so two Press calls in a row count as two separate
            // presses.
            Frame();
        }

        /// <summary>
        /// Reads a private instance field by its exact name. A renamed field makes GetField return
        /// null, and the call throws.
        /// </summary>
        T Get<T>(string name) => (T)typeof(Game1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
        Vector2 Player => Get<Vector2>("playerPos");
        bool Running => Get<bool>("running");

        void StartRun(Keys key = Keys.R)
        {
            Frame(key);
            Assert.True(Running);
            Assert.Equal(new Vector2(300, 300), Player);
        }

        [Fact]
        public void A_StartShowsTitleScreenWithMusic()
        {
            Assert.NotNull(Get<object>("font"));
            Assert.False(Running);
            Assert.Equal(300, Get<List<Vector2>>("stars").Count);
            Assert.Equal(30, Get<List<Vector2>>("meteors").Count);
            Assert.Equal(SoundState.Playing, Get<SoundEffectInstance>("musicI").State);
        }

        [Fact]
        public void B_SpaceStartsRunAndJumps()
        {
            Assert.False(Running);
            StartRun(Keys.Space);
            // Forty frames with no key let accel turn positive before Space is pressed. Space must
            // then set it to -7, an upward jump.
            for (int i = 0; i < 40; i++)
                Frame();
            Assert.True(Get<float>("accel") > 0);
            Frame(Keys.Space);
            Assert.Equal(-7, Get<float>("accel"));
            float y = Player.Y;
            Frame();
            Assert.True(Player.Y < y);
        }

        [Fact]
        public void C_FallingOffTheScreenEndsRunWithScore()
        {
            DateTime started = DateTime.Now;
            StartRun();
            // The 300-frame cap ends the loop even if the player never leaves the screen.
            for (int i = 0; i < 300 && Running; i++)
                Frame();
            Assert.False(Running);
            float score = Get<float>("subScore");
            // The score can't be larger than the wall-clock seconds since the test began.
            Assert.InRange(score, 0.01f, (float)(DateTime.Now - started).TotalSeconds);
            Assert.Equal("Latest Score: " + score.ToString("0.00"), Get<string>("title"));
            Assert.Equal(Environment.MachineName, Get<string>("subName"));
        }

        [Fact]
        public void D_MeteorOnPlayerEndsRun()
        {
            StartRun();
            // Putting meteor 0 exactly on the player forces a hit on the next frame.
            Get<List<Vector2>>("meteors")[0] = Player;
            Frame();
            Assert.False(Running);
        }

        [Fact]
        public void E_RRestartsRun()
        {
            StartRun();
            for (int i = 0; i < 10; i++)
                Frame();
            Assert.NotEqual(300, Player.Y);
            Frame(Keys.R);
            Assert.True(Running);
            Assert.Equal(new Vector2(300, 300), Player);
        }

        [Fact]
        public void F_MTogglesMusic()
        {
            Press(Keys.M);
            Assert.Equal(SoundState.Stopped, Get<SoundEffectInstance>("musicI").State);
            Press(Keys.M);
            Assert.Equal(SoundState.Playing, Get<SoundEffectInstance>("musicI").State);
        }

        // Ends a run on a meteor and waits until its score has been sent and, where the server answers, the scores are fetched again.
        bool SendRun()
        {
            int before;
            lock (fixture.Queries)
                before = fixture.Queries.Count;
            StartRun();
            Get<List<Vector2>>("meteors")[0] = Player;
            Frame();
            // The exact query the game should send; a score of 1.23456 appears as score=1.2346.
            string insert = "?insertscore=spacesurvivor&version=1&mode=0&name=" + Uri.EscapeDataString(Environment.MachineName) +
                "&score=" + Get<float>("subScore").ToString("0.0000", CultureInfo.InvariantCulture);
            Func<bool> done = () =>
            {
                lock (fixture.Queries)
                {
                    // Drops queries until this run's insert, so earlier runs' queries can't
                    // satisfy the check.
                    List<string> since = fixture.Queries.Skip(before).SkipWhile(q => q != insert).ToList();
                    // On failure any query from the insert on is enough. Otherwise a personal-best
                    // fetch must have been made and getscores must be false again.
                    return fixture.Fail ? since.Count > 0 : since.Any(q => q.Contains("best=")) && !Get<bool>("getscores");
                }
            };
            // Polls at most 50 times, 100 ms apart, about five seconds.
            for (int i = 0; i < 50 && !done(); i++)
                Thread.Sleep(100);
            return done();
        }

        [Fact]
        public void G_FinishedRunIsSentAndScoresAreShown()
        {
            // A server error on one run leaves the worker running for the next.
            fixture.Fail = true;
            Assert.True(SendRun());
            fixture.Fail = false;
            Assert.True(SendRun());
            // Ranks come from line order, and the two-field line is missing from the list.
            Assert.Equal("1: alice  12.5000\n2: bob  3.2500\n", Get<string>("highscores"));
            Assert.Equal("me  9.5000\n", Get<string>("highscorespersonal"));
        }
    }
}
