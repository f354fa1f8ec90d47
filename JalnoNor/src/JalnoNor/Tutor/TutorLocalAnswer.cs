// The Tutor's answers from the local manual, when the online tutor is off.

using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Tutor
{
    /// <summary>
    /// Answers a question from the shipped manual (TutorCorpus): the few best-matching passages. When the
    /// manual could not be read, Passages is empty and Note says why.
    /// </summary>
    public class TutorLocalAnswer : MonoBehaviour
    {
        public TutorCorpus corpus;
        public int maxPassages = 3;

        public string Note
        {
            get { return corpus != null ? corpus.loadNote : "The Tutor's manual is not available in this build."; }
        }

        public List<TutorChunk> Passages(string question)
        {
            if (corpus == null) corpus = FindObjectOfType<TutorCorpus>(true);
            return corpus != null ? corpus.Search(question, maxPassages) : new List<TutorChunk>();
        }
    }
}
