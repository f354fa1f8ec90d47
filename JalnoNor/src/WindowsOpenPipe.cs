using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

/// <summary>
/// The per-user named pipe "JalnoNor.OpenFiles.&lt;user&gt;" that hands "Open with" files to
/// the copy already running (Windows only; the launcher speaks the same protocol). A message is
/// the UTF-16 paths joined by newlines; the listener answers "OK" (UTF-16) and posts the paths
/// to OSOpenInbox. Elsewhere nothing listens and TrySend reports false.
/// </summary>
public static class WindowsOpenPipe
{
    public static bool serverRunning;
    public static int messagesReceived;
    public static string lastError = "";

    static Thread worker;
    static volatile bool stopping;

    static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>The pipe name without the \\.\pipe\ prefix; non-ASCII-alphanumerics of the user name become '_'.</summary>
    public static string PipeName()
    {
        string user = "";
        try { user = Environment.UserName ?? ""; } catch (Exception) { user = ""; }
        var sb = new StringBuilder();
        foreach (char c in user) sb.Append(c < 128 && char.IsLetterOrDigit(c) ? c : '_');
        return "JalnoNor.OpenFiles." + sb;
    }

    /// <summary>Sends files to a running copy; true only when it answered OK within timeoutMs.</summary>
    public static bool TrySend(string[] files, int timeoutMs)
    {
        if (!IsWindows || files == null || files.Length == 0) return false;
        try
        {
            using (var client = new NamedPipeClientStream(".", PipeName(), PipeDirection.InOut))
            {
                client.Connect(timeoutMs);
                client.ReadMode = PipeTransmissionMode.Message;
                byte[] payload = Encoding.Unicode.GetBytes(string.Join("\n", files));
                client.Write(payload, 0, payload.Length);
                client.Flush();
                var reply = new byte[16];
                int read = client.Read(reply, 0, reply.Length);
                return read >= 4 && reply[0] == (byte)'O' && reply[2] == (byte)'K';
            }
        }
        catch (Exception e)
        {
            lastError = e.Message;
            return false;
        }
    }

    /// <summary>Starts listening on a background thread (once).</summary>
    public static void StartServer()
    {
        if (serverRunning) return;
        if (!IsWindows)
        {
            lastError = "the open-files pipe is Windows only";
            return;
        }
        stopping = false;
        serverRunning = true;
        worker = new Thread(Listen) { IsBackground = true, Name = "WindowsOpenPipe" };
        worker.Start();
    }

    public static void StopServer()
    {
        if (!serverRunning) return;
        stopping = true;
        // A throwaway connection wakes the listener out of WaitForConnection.
        try
        {
            using (var c = new NamedPipeClientStream(".", PipeName(), PipeDirection.InOut)) c.Connect(200);
        }
        catch (Exception) { }
        serverRunning = false;
    }

    static void Listen()
    {
        while (!stopping)
        {
            try
            {
                using (var server = new NamedPipeServerStream(PipeName(), PipeDirection.InOut, 1,
                    PipeTransmissionMode.Message, PipeOptions.None))
                {
                    server.WaitForConnection();
                    if (stopping) break;
                    var ms = new MemoryStream();
                    var buf = new byte[4096];
                    do
                    {
                        int n = server.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        ms.Write(buf, 0, n);
                    } while (!server.IsMessageComplete);
                    string text = Encoding.Unicode.GetString(ms.ToArray());
                    string[] paths = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (paths.Length > 0)
                    {
                        OSOpenInbox.Post(paths, OSFileOpenReceiver.SourceOtherInstance);
                        Interlocked.Increment(ref messagesReceived);
                    }
                    byte[] ok = Encoding.Unicode.GetBytes("OK");
                    server.Write(ok, 0, ok.Length);
                    server.Flush();
                    server.WaitForPipeDrain();
                }
            }
            catch (Exception e)
            {
                lastError = e.Message;
                if (stopping) break;
                Thread.Sleep(250);
            }
        }
        serverRunning = false;
    }
}
