/*
 * Checks that FbxWriteBackPlanner.Build keeps only the link a written material still needs when a
 * single texture feeds two properties of that material.
 */
using System.Collections.Generic;
using JalnoNor.Export;
using TriLibCore.Fbx;
using Xunit;

public class FbxWriteBackPlannerTests
{
    [Fact]
    public void OneTextureOnTwoRolesKeepsTheLinkOfTheRoleNotWritten()
    {
        var raw = new FBXRawCapture();
        raw.Objects.Add(new FBXRawObject { Id = 10, Kind = "Texture", Name = "Texture::leaf" });
        raw.ObjectNames[20] = "Material::Leaf";
        raw.Connections.Add(new FBXRawConnection { Type = "OP", Source = 10, Destination = 20, Property = "DiffuseColor" });
        raw.Connections.Add(new FBXRawConnection { Type = "OP", Source = 10, Destination = 20, Property = "TransparentColor" });
        var leaf = new FbxWriteBackMaterial { Id = 200, Name = "Leaf" };
        // Marks only diffuse as written, so the DiffuseColor connection should drop out of the
        // plan and the TransparentColor one should remain.
        leaf.WrittenCanonical.Add("diffuse");

        FbxWriteBackPlan plan = FbxWriteBackPlanner.Build(raw, new List<FbxWriteBackMaterial> { leaf }, false, "leaf.fbx");

        Assert.Single(plan.Links);
        Assert.Equal("TransparentColor", plan.Links[0].Property);
        Assert.Same(leaf, plan.Links[0].Material);
        Assert.Equal(1, plan.TextureCount);
        Assert.Equal(0, plan.ReplacedTextures);
    }
}
