// Stand-in for MultiDesk's licence server, which can't be had here. It always refuses: it accepts
// no key and makes none. Per computer it counts refused attempts against a limit of 3 and, past
// the limit, answers rate_limited with the seconds left until the 60-second wait has passed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public sealed class LicenseServer
{
    private const int AttemptsLimit = 3;
    private const int WaitSeconds = 60;
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, int> refusals = new Dictionary<string, int>();
    private readonly Dictionary<string, DateTime> waitUntil = new Dictionary<string, DateTime>();

    public LicenseServer(string prefix)
    {
        listener.Prefixes.Add(prefix);
    }

    public static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
        new LicenseServer(prefix).Start();
        Console.WriteLine("Licence server stand-in listening on " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        listener.BeginGetContext(OnRequest, null);
    }

    public void Stop()
    {
        listener.Close();
    }

    private void OnRequest(IAsyncResult asyncResult)
    {
        HttpListenerContext context;
        try
        {
            context = listener.EndGetContext(asyncResult);
        }
        catch (Exception)
        {
            return; // stopped
        }
        listener.BeginGetContext(OnRequest, null);

        string body;
        using (StreamReader reader = new StreamReader(context.Request.InputStream))
            body = reader.ReadToEnd();
        string machine = "";
        foreach (string pair in body.Split('&'))
            if (pair.StartsWith("machine="))
                machine = Uri.UnescapeDataString(pair.Substring(8).Replace('+', ' '));
        byte[] reply = Encoding.UTF8.GetBytes(Answer(machine));
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(reply, 0, reply.Length);
        context.Response.Close();
    }

    private string Answer(string machine)
    {
        DateTime now = DateTime.UtcNow;
        lock (refusals)
        {
            DateTime until;
            if (waitUntil.TryGetValue(machine, out until))
            {
                if (now < until)
                    return "{\"success\":false,\"status\":\"rate_limited\",\"retry_after_seconds\":" + (int)Math.Ceiling((until - now).TotalSeconds) + "}";
                waitUntil.Remove(machine);
                refusals.Remove(machine);
            }

            int count;
            refusals.TryGetValue(machine, out count);
            refusals[machine] = ++count;
            if (count >= AttemptsLimit)
                waitUntil[machine] = now.AddSeconds(WaitSeconds);
            return "{\"success\":false,\"status\":\"refused\",\"message\":\"Chave de licença inválida.\",\"attempts_remaining\":" + (AttemptsLimit - count) + ",\"attempts_limit\":" + AttemptsLimit + "}";
        }
    }
}
