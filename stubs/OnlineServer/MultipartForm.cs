// Part of the online servers' stand-in: reads a multipart/form-data request body into its fields, as the crash
// upload endpoint and ComfyUI's /upload/image receive them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

class MultipartForm
{
    public readonly Dictionary<string, byte[]> fields = new Dictionary<string, byte[]>();
    public readonly Dictionary<string, string> fileNames = new Dictionary<string, string>();

    public string Text(string name)
    {
        byte[] value;
        return fields.TryGetValue(name, out value) ? Encoding.UTF8.GetString(value) : "";
    }

    /// <summary>
    /// Only the boundary is taken from the Content-Type; a part's own Content-Type and
    /// Content-Transfer-Encoding headers are not read, so its bytes are kept exactly as sent, and a
    /// field name that repeats keeps only its last part.
    /// </summary>
    public static MultipartForm Read(HttpListenerRequest request)
    {
        MultipartForm form = new MultipartForm();
        string type = request.ContentType ?? "";
        int at = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return form;
        string boundary = type.Substring(at + 9).Split(';')[0].Trim().Trim('"');
        byte[] body;
        using (MemoryStream copy = new MemoryStream())
        {
            request.InputStream.CopyTo(copy);
            body = copy.ToArray();
        }
        byte[] marker = Encoding.ASCII.GetBytes("--" + boundary);
        int start = IndexOf(body, marker, 0);
        while (start >= 0)
        {
            int headStart = start + marker.Length + 2;
            int next = IndexOf(body, marker, headStart);
            if (next < 0 || headStart >= body.Length) break;
            int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headStart);
            if (headEnd < 0 || headEnd > next) break;
            string head = Encoding.UTF8.GetString(body, headStart, headEnd - headStart);
            int dataStart = headEnd + 4;
            int dataEnd = next - 2;
            byte[] data = new byte[Math.Max(0, dataEnd - dataStart)];
            Array.Copy(body, dataStart, data, 0, data.Length);
            string name = Quoted(head, "name=\"");
            if (name != null)
            {
                form.fields[name] = data;
                string file = Quoted(head, "filename=\"");
                if (file != null) form.fileNames[name] = file;
            }
            start = next;
        }
        return form;
    }

    static string Quoted(string head, string key)
    {
        int at = head.IndexOf(key, StringComparison.Ordinal);
        while (at > 0 && head[at - 1] != ' ' && head[at - 1] != ';') at = head.IndexOf(key, at + 1, StringComparison.Ordinal);
        if (at < 0) return null;
        int from = at + key.Length;
        int end = head.IndexOf('"', from);
        return end < 0 ? null : head.Substring(from, end - from);
    }

    static int IndexOf(byte[] data, byte[] what, int from)
    {
        for (int i = Math.Max(0, from); i <= data.Length - what.Length; i++)
        {
            int k = 0;
            while (k < what.Length && data[i + k] == what[k]) k++;
            if (k == what.Length) return i;
        }
        return -1;
    }
}
