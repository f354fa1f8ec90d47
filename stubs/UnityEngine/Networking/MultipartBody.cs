// Builds multipart/form-data bodies for UnityWebRequest.Post and WWWForm (stand-in helper, Unity engine not available here).
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    internal static class MultipartBody
    {
        public static byte[] Build(IEnumerable<IMultipartFormSection> sections, byte[] boundary)
        {
            MemoryStream body = new MemoryStream();
            string b = Encoding.ASCII.GetString(boundary);
            foreach (IMultipartFormSection s in sections)
            {
                StringBuilder head = new StringBuilder();
                head.Append("--").Append(b).Append("\r\n");
                head.Append("Content-Disposition: form-data; name=\"").Append(s.sectionName).Append('"');
                if (s.fileName != null)
                {
                    head.Append("; filename=\"").Append(s.fileName).Append('"');
                }
                head.Append("\r\n");
                if (s.contentType != null)
                {
                    head.Append("Content-Type: ").Append(s.contentType).Append("\r\n");
                }
                head.Append("\r\n");
                Write(body, head.ToString());
                byte[] data = s.sectionData ?? new byte[0];
                body.Write(data, 0, data.Length);
                Write(body, "\r\n");
            }
            Write(body, "--" + b + "--\r\n");
            return body.ToArray();
        }

        static void Write(MemoryStream s, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
        }
    }
}
