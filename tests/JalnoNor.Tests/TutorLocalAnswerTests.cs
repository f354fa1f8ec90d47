/*
 * Checks that with the tutor service off the client answers "off", and that the local corpus alone
 * finds the Paint List passage.
 */
using JalnoNor.Tutor;
using UnityEngine;
using Xunit;

public class TutorLocalAnswerTests
{
    [Fact]
    public void WithTheServiceOffTheShippedManualAnswersWithTheFeatureAndItsReveal()
    {
        GameObject go = new GameObject("tutor");
        TutorClient client = go.AddComponent<TutorClient>();
        TutorLocalAnswer local = go.AddComponent<TutorLocalAnswer>();
        local.corpus = go.AddComponent<TutorCorpus>();

        TutorResponse reply = null;
        // The callback runs before Ask returns in this case, since reply is read on the next line.
        client.Ask("where is the paint list", "", "", r => reply = r);
        Assert.Equal("off", reply.status);

        var passages = local.Passages("where is the paint list");
        // Note is the failure message, so a miss shows why the corpus gave nothing.
        Assert.True(passages.Count > 0, local.Note);
        Assert.Equal("Paint List", passages[0].title);
        Assert.Equal("Paint List", passages[0].reveal);
        Assert.Contains("Real Paints", passages[0].section);
        // A query matching no passage yields an empty list, not null.
        Assert.Empty(local.Passages("zzqx"));
    }
}
