// Stand-in for the record web server: bikegame/index.php (t=addQXRecord posts, t=getMessage= notices).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

public class RecordWebServer
{
    private readonly HttpListener listener = new HttpListener();
    private readonly List<Dictionary<string, string>> records = new List<Dictionary<string, string>>();

    public List<Dictionary<string, string>> Records { get { lock (records) return new List<Dictionary<string, string>>(records); } }

    public void Start(int port = 8090)
    {
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        Console.WriteLine("[web] on http://127.0.0.1:" + port + "/");
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            string query = ctx.Request.Url.Query;
            string answer = "";
            if (query.Contains("t=addQXRecord"))
            {
                NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                Dictionary<string, string> record = form.AllKeys.ToDictionary(k => k, k => form[k]);
                Console.WriteLine("[web] addQXRecord " + string.Join(" ", record.Select(f => f.Key + "=" + f.Value)));
                lock (records)
                {
                    records.Add(record);
                }
                answer = "ok";
            }
            else if (query.Contains("t=getMessage="))
            {
                string id = query.Substring(query.IndexOf("getMessage=") + "getMessage=".Length);
                Console.WriteLine("[web] getMessage " + id);
                answer = "Notice for match " + id + ": ride fair";
            }
            byte[] body = Encoding.UTF8.GetBytes(answer);
            try
            {
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                // The game went away before the answer.
            }
        }
    }
}
