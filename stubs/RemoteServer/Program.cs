// Stand-in for the remote support server: accepts a support link from the program (a
// websocket), prints the password it came with, sends it the Modbus requests given on the
// command line, prints each answer, and keeps the link open until it is stopped.
//
// Usage: RemoteServer [http://localhost:8765/] [UNIT:FUNCTION:ADDRESS:ARG ...]
//   ARG is the register count for functions 3 and 4, the value for 6, and the values, split
//   by commas, for 16. Example: 1:4:0:8 1:6:103:45
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Threading;

List<string> requests = new List<string>(args);
string prefix = "http://localhost:8765/";
if (requests.Count > 0 && requests[0].StartsWith("http"))
{
    prefix = requests[0];
    requests.RemoveAt(0);
}
HttpListener listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("remote support server on " + prefix);
while (true)
{
    HttpListenerContext context = listener.GetContext();
    if (!context.Request.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        context.Response.Close();
        continue;
    }
    WebSocket socket = context.AcceptWebSocketAsync(null).Result.WebSocket;
    Console.WriteLine("slave connected, password " + context.Request.QueryString["password"]);
    try
    {
        // The slave opens its sensor port while its link comes up; give it a moment.
        Thread.Sleep(1000);
        foreach (string request in requests)
        {
            byte[] frame = Encode(request);
            socket.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
            byte[] buffer = new byte[1024];
            WebSocketReceiveResult result = socket.ReceiveAsync(buffer, CancellationToken.None).Result;
            Console.WriteLine(request + " -> " + Decode(buffer, result.Count));
        }
        byte[] rest = new byte[1024];
        while (socket.ReceiveAsync(rest, CancellationToken.None).Result.MessageType != WebSocketMessageType.Close)
        {
        }
        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
    }
    catch (Exception e)
    {
        Console.WriteLine("link lost: " + e.Message);
    }
    Console.WriteLine("slave disconnected");
}

static byte[] Encode(string request)
{
    string[] parts = request.Split(':');
    byte unit = byte.Parse(parts[0]);
    byte function = byte.Parse(parts[1]);
    ushort address = ushort.Parse(parts[2]);
    List<byte> frame = new List<byte> { unit, function, (byte)(address >> 8), (byte)address };
    if (function == 16)
    {
        string[] values = parts[3].Split(',');
        frame.AddRange(new byte[] { 0, (byte)values.Length, (byte)(values.Length * 2) });
        foreach (string value in values)
        {
            ushort v = ushort.Parse(value);
            frame.AddRange(new byte[] { (byte)(v >> 8), (byte)v });
        }
    }
    else
    {
        ushort arg = ushort.Parse(parts[3]);
        frame.AddRange(new byte[] { (byte)(arg >> 8), (byte)arg });
    }
    return frame.ToArray();
}

static string Decode(byte[] answer, int length)
{
    if ((answer[1] & 0x80) != 0)
    {
        return "exception code " + answer[2];
    }
    if (answer[1] == 3 || answer[1] == 4)
    {
        List<string> registers = new List<string>();
        for (int i = 0; i < answer[2] / 2; i++)
        {
            registers.Add(((answer[3 + i * 2] << 8) | answer[4 + i * 2]).ToString());
        }
        return "registers " + string.Join(" ", registers);
    }
    return "written";
}
