// Stand-in for the crash report upload endpoint: takes the chunked multipart posts (id, offset, total, name,
// chunk, with an X-Upload-Token header), appends each chunk to the file of its id, and answers with
// "received", the bytes held. A chunk that does not start where the held bytes end gets 409 and the count,
// so the sender resumes there. A finished file is kept in the folder under the name sent.
using System;
using System.IO;
using System.Net;

class CrashUploads
{
    readonly string folder;
    readonly object gate = new object();

    public CrashUploads(string folder)
    {
        this.folder = folder;
    }

    public void Receive(HttpListenerContext context)
    {
        if (string.IsNullOrEmpty(context.Request.Headers["X-Upload-Token"]))
        {
            OnlineServer.Status(context, 401, "{\"ok\":false,\"error\":\"no upload token\"}");
            return;
        }
        MultipartForm form = MultipartForm.Read(context.Request);
        string id = form.Text("id");
        string name = Path.GetFileName(form.Text("name"));
        long offset, total;
        byte[] chunk;
        if (id.Length != 32 || !IsHex(id) || name.Length == 0 || !long.TryParse(form.Text("offset"), out offset)
            || !long.TryParse(form.Text("total"), out total) || !form.fields.TryGetValue("chunk", out chunk))
        {
            OnlineServer.Status(context, 400, "{\"ok\":false,\"error\":\"id, offset, total, name and chunk are needed\"}");
            return;
        }
        lock (gate)
        {
            Directory.CreateDirectory(folder);
            string part = Path.Combine(folder, id + ".part");
            long held = File.Exists(part) ? new FileInfo(part).Length : 0L;
            if (offset != held)
            {
                OnlineServer.Status(context, 409, "{\"ok\":false,\"received\":" + held + "}");
                return;
            }
            using (FileStream file = new FileStream(part, FileMode.Append)) file.Write(chunk, 0, chunk.Length);
            held += chunk.Length;
            bool complete = held >= total;
            if (complete)
            {
                string kept = Path.Combine(folder, name);
                if (File.Exists(kept)) File.Delete(kept);
                File.Move(part, kept);
                Console.WriteLine("crash upload: " + kept + " (" + held + " bytes)");
            }
            OnlineServer.Status(context, 200, "{\"ok\":true,\"complete\":" + (complete ? "true" : "false") + ",\"received\":" + held + "}");
        }
    }

    static bool IsHex(string s)
    {
        foreach (char c in s) if (!Uri.IsHexDigit(c)) return false;
        return true;
    }
}
