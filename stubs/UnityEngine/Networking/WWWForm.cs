// Stand-in for UnityEngine.WWWForm (Unity engine, not available here): url-encoded fields, or multipart once binary data is added.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<IMultipartFormSection> sections = new List<IMultipartFormSection>();
        readonly byte[] boundary = UnityWebRequest.GenerateBoundary();
        bool multipart;

        public void AddField(string fieldName, string value)
        {
            sections.Add(new MultipartFormDataSection(fieldName, value));
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            multipart = true;
            sections.Add(new MultipartFormFileSection(fieldName, contents, fileName, mimeType));
        }

        public Dictionary<string, string> headers
        {
            get
            {
                Dictionary<string, string> h = new Dictionary<string, string>();
                h["Content-Type"] = multipart
                    ? "multipart/form-data; boundary=\"" + Encoding.ASCII.GetString(boundary) + "\""
                    : "application/x-www-form-urlencoded";
                return h;
            }
        }

        public byte[] data
        {
            get
            {
                if (multipart)
                {
                    return MultipartBody.Build(sections, boundary);
                }
                StringBuilder sb = new StringBuilder();
                foreach (IMultipartFormSection s in sections)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append('&');
                    }
                    // Uri.EscapeDataString writes a space as %20, whereas Unity's form encoding
                    // writes it as +.
                    sb.Append(Uri.EscapeDataString(s.sectionName)).Append('=')
                      .Append(Uri.EscapeDataString(Encoding.UTF8.GetString(s.sectionData)));
                }
                return Encoding.ASCII.GetBytes(sb.ToString());
            }
        }
    }
}
