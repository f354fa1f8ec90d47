// Cuts the subject of a photo out of a plain background.
using System;
using System.Collections.Generic;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// "auto": the background colour is the per-channel median of the border pixels; pixels
    /// within tolerance of it that are connected to the border are background. Holes inside the
    /// subject stay subject. The edge is softened over feather pixels. "off" returns null (no matte).
    /// </summary>
    public static class PhotoMatte
    {
        public static PhotoImageGray SubjectMatte(PhotoImageRGBA img, PhotoMatteParams p)
        {
            if (img == null || p == null || p.mode == "off") return null;
            int w = img.w, h = img.h;
            float[] bg = BorderMedian(img);
            float tol = Math.Max(1e-4f, p.tolerance);
            bool[] near = new bool[w * h];
            for (int i = 0; i < near.Length; i++)
            {
                float dr = img.data[i * 4] - bg[0], dg = img.data[i * 4 + 1] - bg[1], db = img.data[i * 4 + 2] - bg[2];
                near[i] = (float)Math.Sqrt(dr * dr + dg * dg + db * db) <= tol;
            }
            bool[] back = new bool[w * h];
            Queue<int> q = new Queue<int>();
            for (int x = 0; x < w; x++) { Seed(x, near, back, q); Seed((h - 1) * w + x, near, back, q); }
            for (int y = 0; y < h; y++) { Seed(y * w, near, back, q); Seed(y * w + w - 1, near, back, q); }
            while (q.Count > 0)
            {
                int i = q.Dequeue();
                int x = i % w, y = i / w;
                if (x > 0) Seed(i - 1, near, back, q);
                if (x < w - 1) Seed(i + 1, near, back, q);
                if (y > 0) Seed(i - w, near, back, q);
                if (y < h - 1) Seed(i + w, near, back, q);
            }
            PhotoImageGray m = new PhotoImageGray(w, h);
            int inside = 0;
            for (int i = 0; i < back.Length; i++)
            {
                m.data[i] = back[i] ? 0f : 1f;
                if (!back[i]) inside++;
            }
            // Nothing told apart from the background: the whole frame is the subject.
            if (inside == 0) return null;
            if (p.feather > 0) m = PhotoBlur.Gaussian(m, p.feather * 0.5f);
            return m;
        }

        private static void Seed(int i, bool[] near, bool[] back, Queue<int> q)
        {
            if (!near[i] || back[i]) return;
            back[i] = true;
            q.Enqueue(i);
        }

        private static float[] BorderMedian(PhotoImageRGBA img)
        {
            int w = img.w, h = img.h;
            List<float>[] ch = { new List<float>(), new List<float>(), new List<float>() };
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (y != 0 && y != h - 1 && x != 0 && x != w - 1) continue;
                    int i = (y * w + x) * 4;
                    for (int c = 0; c < 3; c++) ch[c].Add(img.data[i + c]);
                }
            }
            float[] m = new float[3];
            for (int c = 0; c < 3; c++)
            {
                ch[c].Sort();
                m[c] = ch[c].Count > 0 ? ch[c][ch[c].Count / 2] : 0f;
            }
            return m;
        }
    }
}
