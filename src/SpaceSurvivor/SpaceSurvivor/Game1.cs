/*
 * A side-scrolling survival game where the player falls under gravity, jumps with Space, and
 * dodges meteors that scroll in from the right, scoring the seconds survived. Each frame, Update
 * handles muting, physics, collision, restarting and scrolling. Draw then shows either the live
 * run or the title screen with score lists. Initialize starts a background worker that loops for
 * the life of the game, sending scores and fetching the top-ten and personal-best lists over HTTP.
 * The game thread and the worker share plain fields: submitScore sets the pending score and the
 * submit flag, and the worker clears getscores once both lists are rebuilt.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Globalization;

namespace HoverTest
{
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        /// <summary>
        /// Starting at x -1000 keeps the player and blood sprites off-screen until the first run
        /// begins.
        /// </summary>
        Vector2 playerPos = new Vector2(-1000, 0);

        DateTime start;
        /// <summary>
        /// Vertical velocity in pixels per frame, where positive values move the player down the
        /// screen.
        /// </summary>
        float accel = 0;

        Texture2D texPlayer;
        Texture2D blood;
        Texture2D pixel;
        Texture2D meteor;
        List<Vector2> stars = new List<Vector2>();
        List<Vector2> meteors = new List<Vector2>();
        SoundEffect music;
        SoundEffect jump;
        SoundEffect crash;
        SoundEffectInstance musicI;
        /// <summary>
        /// Update compares kb with kbLast so that M and Space act only on the frame the key goes
        /// down, and holding the key does not repeat the action.
        /// </summary>
        KeyboardState kb = new KeyboardState();
        KeyboardState kbLast;
        bool running = false;
        SpriteFont font;
        string title = "";
        string highscores = "";
        string highscorespersonal = "";
        bool mute = false;
        /// <summary>
        /// The base URL must end with a slash, because "index.php" is appended to it directly.
        /// </summary>
        static readonly string highscoreUrl = Environment.GetEnvironmentVariable("HIGHSCORE_URL") ?? "http://highscores.example/games/highscores/";
        const string gamename = "spacesurvivor";
        Random rnd = new  Random();
        BackgroundWorker bw = new BackgroundWorker();

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
        }

        protected override void Initialize()
        {
            base.Initialize();
            // The handler is attached after base.Initialize, which loads content. The worker is
            // started once, and its loop never returns.
            bw.DoWork += new DoWorkEventHandler(updScores);
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// These fields are shared with the worker thread. getscores starts true so both lists are
        /// fetched at startup.
        /// </summary>
        bool submit = false;
        string subName;
        float subScore;
        bool getscores = true;

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);

            texPlayer = Content.Load<Texture2D>("player");
            blood = Content.Load<Texture2D>("blood");
            meteor = Content.Load<Texture2D>("meteor");
            font = Content.Load<SpriteFont>("font");
            music = Content.Load<SoundEffect>("DeepMangrove");
            jump = Content.Load<SoundEffect>("jump");
            crash = Content.Load<SoundEffect>("crash");

            musicI = music.CreateInstance();
            musicI.Play();

            pixel = new Texture2D(graphics.GraphicsDevice, 1, 1);
            pixel.SetData(new[] { Color.White });

            for (int i = 0; i < 300; i++)
                stars.Add(new Vector2(rnd.Next(graphics.GraphicsDevice.Viewport.Width), rnd.Next(graphics.GraphicsDevice.Viewport.Height)));

            // Each meteor starts up to 2000 px past the right edge, so they arrive staggered
            // rather than all at once.
            for (int i = 0; i < 30; i++)
                meteors.Add(new Vector2(graphics.GraphicsDevice.Viewport.Width + rnd.Next(2000), rnd.Next(graphics.GraphicsDevice.Viewport.Height)));
        }

        protected override void Update(GameTime gameTime)
        {
            kbLast = kb;
            kb = Keyboard.GetState();

            if (kb.IsKeyDown(Keys.M) && kbLast.IsKeyUp(Keys.M))
                mute = !mute;
            // When the music is unmuted or the instance has finished, a fresh instance is created
            // and played, which also makes the track loop.
            if (mute && musicI.State == SoundState.Playing)
                musicI.Stop();
            if (!mute && musicI.State != SoundState.Playing)
            {
                musicI = music.CreateInstance();
                musicI.Play();
            }

            if (running)
            {
                // Gravity adds 0.2 per frame. After a jump sets accel to -7, the player rises for
                // 35 frames before starting to fall.
                accel += 0.2f;
                playerPos.Y += accel;

                if (kb.IsKeyDown(Keys.Space) && kbLast.IsKeyUp(Keys.Space))
                {
                    accel = -7;
                    jump.Play();
                }

                bool col = false;
                // The hit radius is half the summed texture widths minus 5 px of slack, using
                // integer division. For example, widths 32 and 48 give 40 - 5 = 35, so disSq is
                // 1225.
                double disSq = Math.Pow((texPlayer.Width + meteor.Width) / 2 - 5, 2);
                foreach(Vector2 m in meteors)
                    if (Vector2.DistanceSquared(playerPos, m) < disSq)
                        col = true;

                // A run also ends once the player is more than 15 px below the bottom edge or
                // above y -5.
                if (col || playerPos.Y > graphics.GraphicsDevice.Viewport.Height + 15 || playerPos.Y < -5)
                {
                    crash.Play();
                    running = false;
                    // The score is wall-clock seconds since the run started, not accumulated game
                    // time.
                    float time = (float)(DateTime.Now - start).TotalSeconds;
                    title = "Latest Score: " + time.ToString("0.00");
                    // playerPos is left unchanged, so the blood sprite is drawn where the run
                    // ended.
                    submitScore(Environment.MachineName, time);
                }
            }

            // Space starts a run only while stopped, and R restarts at any time without submitting
            // a score. If Space is held on the frame a run ends, a new run starts in that same
            // frame.
            if ((kb.IsKeyDown(Keys.Space) && !running) || kb.IsKeyDown(Keys.R))
            {
                playerPos = new Vector2(300, 300);
                accel = -7;
                start = DateTime.Now;
                running = true;
                // All meteors are pushed back beyond the right edge so each new run begins with a
                // clear screen.
                for (int i = 0; i < meteors.Count; i++)
                    meteors[i] = new Vector2(graphics.GraphicsDevice.Viewport.Width + rnd.Next(2000), rnd.Next(graphics.GraphicsDevice.Viewport.Height));
            }

            for (int i = 0; i < stars.Count; i++)
            {
                // Stars move 2.2, 3.2 or 4.2 px per frame depending on index mod 3, giving three
                // speeds of parallax. Each star wraps back to the right edge at a new random
                // height.
                stars[i] = new Vector2(stars[i].X - (2.2f + i % 3), stars[i].Y);
                if (stars[i].X < 0)
                    stars[i] = new Vector2(graphics.GraphicsDevice.Viewport.Width, rnd.Next(graphics.GraphicsDevice.Viewport.Height));
            }

            // Stars and meteors keep scrolling on the title screen as well as during a run.
            for (int i = 0; i < meteors.Count; i++)
            {
                meteors[i] = new Vector2(meteors[i].X - 3, meteors[i].Y);
                if (meteors[i].X < -30)
                    meteors[i] = new Vector2(graphics.GraphicsDevice.Viewport.Width + rnd.Next(2000), rnd.Next(graphics.GraphicsDevice.Viewport.Height));
            }

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);

            // PointClamp sampling draws textures without filtering.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);

            // The blood sprite uses the player texture's centre as its origin, so it lands where
            // the player was.
            if (running)
                spriteBatch.Draw(texPlayer, playerPos, null, Color.White, 0, new Vector2(texPlayer.Width / 2, texPlayer.Height / 2), 1.0f, SpriteEffects.None, 1.0f);
            else
                spriteBatch.Draw(blood, playerPos, null, Color.White, 0, new Vector2(texPlayer.Width / 2, texPlayer.Height / 2), 1.0f, SpriteEffects.None, 1.0f);

            foreach (Vector2 star in stars)
                spriteBatch.Draw(pixel, star, Color.White);

            // Rotation adds a fixed per-meteor offset of i * 0.1 to X / 400, so each meteor turns
            // about one radian per 400 px it scrolls.
            for (int i = 0; i < meteors.Count; i++)
                spriteBatch.Draw(meteor, meteors[i], null, Color.White, i * 0.1f + meteors[i].X / 400f, new Vector2(meteor.Width / 2, meteor.Height / 2), 1.0f, SpriteEffects.None, 1.0f);

            if (running)
                spriteBatch.DrawString(font, "Time: " + (DateTime.Now - start).TotalSeconds.ToString("0.00"),
                    new Vector2(20, graphics.GraphicsDevice.Viewport.Height - 35), Color.White);
            else
            {
                spriteBatch.DrawString(font, "Version: 0.1  Name: " + Environment.MachineName , new Vector2(20, graphics.GraphicsDevice.Viewport.Height - 35), Color.White);
                spriteBatch.DrawString(font, "SPACE SURVIVOR", new Vector2(50, 50), Color.White, 0, Vector2.Zero, 5.0f, SpriteEffects.None, 1.0f);
                spriteBatch.DrawString(font, "Press Space to start\n" + title, new Vector2(300, 200), Color.White);
                spriteBatch.DrawString(font, "Highscores\n" + (getscores ? " (fetching...)" : "") + highscores, new Vector2(300, 250), Color.White);
                spriteBatch.DrawString(font, "Personal best:\n" + highscorespersonal, new Vector2(550, 250), Color.White);
            }

            spriteBatch.End();

            base.Draw(gameTime);
        }


        /* highscore */

        void submitScore(string name, float score)
        {
            // The score is only handed to the worker, so the game loop never waits on the network.
            // A second call before the worker reads these values replaces them.
            submit = true;
            subScore = score;
            subName = name;
        }

        void updScores(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                try
                {
                    if (submit)
                    {
                        // The flag is cleared before the request, so a failed request is not
                        // retried for this score.
                        submit = false;
                        string url = highscoreUrl + "index.php?insertscore=" + gamename + "&version=" + 1 + "&mode=" + 0 + "&name=" + Uri.EscapeDataString(subName ?? "") +
                            "&score=" + subScore.ToString("0.0000", CultureInfo.InvariantCulture);
                        GetWebResponse(url);
                        // Setting getscores makes the same pass refetch the lists, so the new
                        // score can show up.
                        getscores = true;
                    }
                    if (getscores)
                    {
                        string url = highscoreUrl + "index.php?showscores=" + gamename + "&getlist&limit=" + 10 + "&max";
                        string resp = GetWebResponse(url);
                        // Only lines with at least six tab-separated fields count, and just the
                        // first two fields are shown. Ranks are numbered from 1, counting only the
                        // accepted lines.
                        string[] lines = resp.Split('\n');
                        highscores = "";
                        int i = 1;
                        foreach (string s in lines)
                        {
                            string[] a = s.Split('\t');
                            if (a.Length > 5)
                                highscores += (i++) + ": " + a[0] + "  " + a[1] + "\n";
                        }

                        highscorespersonal = "";
                        // For the personal best, only the first accepted line is kept, and the
                        // loop breaks after it.
                        url = highscoreUrl + "index.php?showscores=" + gamename + "&getlist&best=" + Uri.EscapeDataString(Environment.MachineName);
                        resp = GetWebResponse(url);
                        lines = resp.Split('\n');
                        foreach (string s in lines)
                        {
                            string[] a = s.Split('\t');
                            if (a.Length > 5)
                            {
                                highscorespersonal += a[0] + "  " + a[1] + "\n";
                                break;
                            }
                        }

                        // getscores is cleared only after both requests succeed. A WebException
                        // leaves it set, so the next pass tries again.
                        getscores = false;
                    }
                }
                catch (WebException)
                {
                    // The server can't be reached or answered with an error: the worker goes on, and a fetch left undone is tried again.
                }
                // Sleeping here makes the worker poll the flags about ten times a second.
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// GetWebResponse sends a blocking GET and returns the whole body as a string. Error
        /// statuses surface as a WebException from GetResponse, which updScores catches.
        /// </summary>
        public string GetWebResponse(string url)
        {
            WebRequest req = HttpWebRequest.Create(url);
            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
            Stream stream = resp.GetResponseStream();
            StreamReader sr = new StreamReader(stream);
            string Out = sr.ReadToEnd();
            sr.Close();
            stream.Close();
            resp.Close();

            return Out;
        }
    }
}
