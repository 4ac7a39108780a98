// Stand-in for Space Survivor's online highscore server, which can't be had here.
// Listens on http://localhost:PORT/ (PORT the first argument, 8080 when none is given), keeps the
// scores in memory while it runs and answers the index.php queries that Game1 sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace HighscoreServer
{
    class Score
    {
        public string Name, Version, Mode, Game;
        public float Value;
        public DateTime Time;

        // One line of a list: name, score, version, mode, time stored, game.
        public override string ToString()
        {
            return Name + "\t" + Value.ToString("0.0000", CultureInfo.InvariantCulture) + "\t" + Version + "\t" + Mode + "\t" +
                Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + Game;
        }
    }

    static class Program
    {
        static List<Score> scores = new List<Score>();

        static void Main(string[] args)
        {
            string prefix = "http://localhost:" + (args.Length > 0 ? args[0] : "8080") + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Highscore stand-in listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string answer = context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath.EndsWith("index.php")
                    ? Answer(context.Request.Url.Query) : null;
                context.Response.StatusCode = answer == null ? 404 : 200;
                byte[] body = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        // The answer to a query of Game1's, or null for any other query.
        static string Answer(string query)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                string[] kv = pair.Split('=', 2);
                q.TryAdd(Uri.UnescapeDataString(kv[0]), kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "");
            }

            float value;
            int limit;
            if (q.ContainsKey("insertscore") && q.ContainsKey("name") && q.ContainsKey("score") &&
                float.TryParse(q["score"], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                scores.Add(new Score { Game = q["insertscore"], Name = q["name"], Value = value, Time = DateTime.Now,
                    Version = q.GetValueOrDefault("version", ""), Mode = q.GetValueOrDefault("mode", "") });
                return "";
            }
            if (!q.ContainsKey("showscores") || !q.ContainsKey("getlist"))
                return null;
            IEnumerable<Score> list = scores.Where(s => s.Game == q["showscores"]).OrderByDescending(s => s.Value);
            if (q.ContainsKey("best"))
                list = list.Where(s => s.Name == q["best"]);
            else if (q.ContainsKey("max") && int.TryParse(q.GetValueOrDefault("limit"), out limit))
                list = list.Take(limit);
            else
                return null;
            return string.Concat(list.Select(s => s + "\n"));
        }
    }
}
