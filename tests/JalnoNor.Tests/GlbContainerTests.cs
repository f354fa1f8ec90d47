/*
 * Packs three arrays into one binary buffer with GltfBufferBuilder and checks each view's offset
 * and the total length. It then wraps a minimal JSON string and that buffer with
 * GlbContainerWriter, and reads the header and both chunk headers back by byte offset.
 */
using System;
using System.Text;
using JalnoNor.Gltf;
using Xunit;

public class GlbContainerTests
{
    [Fact]
    public void GlbContainerHoldsAlignedJsonAndBinChunks()
    {
        var buffer = new GltfBufferBuilder();
        int positions = buffer.AddFloats(new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f }, 34962);
        int indices = buffer.AddUInts(new uint[] { 0, 1, 2 }, 34963);
        int image = buffer.AddBytes(new byte[] { 1, 2, 3, 4, 5 });
        byte[] bin = buffer.ToArray();

        // The 9 position floats take 36 bytes from 0 and the 3 indices 12 bytes from 36. The 5
        // image bytes start at 48, so the buffer ends at 53 with no trailing pad.
        Assert.Equal(new[] { 0, 36, 48 }, new[] { buffer.Views[positions].byteOffset, buffer.Views[indices].byteOffset, buffer.Views[image].byteOffset });
        Assert.Equal(0, buffer.Views[image].target);
        Assert.Equal(53, bin.Length);

        byte[] glb = GlbContainerWriter.Build("{\"asset\":{\"version\":\"2.0\"}}", bin);
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
        Assert.Equal(2, BitConverter.ToInt32(glb, 4));
        Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
        int jsonLength = BitConverter.ToInt32(glb, 12);
        Assert.Equal(0, jsonLength % 4);
        Assert.Equal("JSON", Encoding.ASCII.GetString(glb, 16, 4));
        Assert.Equal(' ', (char)glb[20 + jsonLength - 1]);
        int binAt = 20 + jsonLength;
        // The BIN chunk pads the 53 bytes to 56, the next multiple of four, and its data starts 8
        // bytes after its header.
        Assert.Equal(56, BitConverter.ToInt32(glb, binAt));
        Assert.Equal("BIN\0", Encoding.ASCII.GetString(glb, binAt + 4, 4));
        Assert.Equal(1f, BitConverter.ToSingle(glb, binAt + 8 + 12));
        Assert.Equal(5, glb[binAt + 8 + 48 + 4]);
    }
}
