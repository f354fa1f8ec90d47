/*
 * Checks that an eased follow brush seeded at the origin and pulled to (500, 0) in a single Apply
 * stays within the 200-unit follow distance of the target, allowing 0.001 for float error.
 */
using UnityEngine;
using Xunit;

public class SmoothFollowBrushTests
{
    [Fact]
    public void AnEasedBrushNeverLagsFartherThanTheFollowDistance()
    {
        var app = new GameObject("follow test");
        var follow = app.AddComponent<SmoothFollowBrush>();
        follow.followEnabled = true;
        follow.followDistance = 200f;
        follow.followEase = 0.4f;
        follow.Seed(Vector2.zero);

        Vector2 brush = follow.Apply(new Vector2(500f, 0f));

        Assert.True(Vector2.Distance(new Vector2(500f, 0f), brush) <= 200f + 1e-3f);
        Object.DestroyImmediate(app);
    }
}
