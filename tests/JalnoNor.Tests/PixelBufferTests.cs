/*
 * Pins PixelBuffer's contract. The constructors check sizes and array length. Pixels are stored
 * row-major as four RGBA bytes each. A wrapped array stays shared with the caller, so writes on
 * either side show on the other. Clone gives a copy of the same size that changes independently.
 */
using System;
using JalnoNor.Sdk;
using Xunit;

public class PixelBufferTests
{
    [Fact]
    public void ConstructorsCheckSizesAndLength()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new PixelBuffer(-1, 2));
        Assert.Empty(new PixelBuffer(0, 5).data);
        Assert.Throws<ArgumentNullException>(() => new PixelBuffer(1, 1, null));
        // A 2 by 2 buffer needs 2 * 2 * 4 = 16 bytes, so 15 is refused.
        Assert.Throws<ArgumentException>(() => new PixelBuffer(2, 2, new byte[15]));
    }

    [Fact]
    public void PixelsAreRowMajorRgbaAndWrappedArrayIsShared()
    {
        byte[] rgba = new byte[3 * 2 * 4];
        var buffer = new PixelBuffer(3, 2, rgba);
        buffer.Set(2, 1, 10, 20, 30, 40);

        // (y * width + x) * 4 = (1 * 3 + 2) * 4 = 20.
        Assert.Equal(20, buffer.IndexOf(2, 1));
        Assert.Equal(new byte[] { 10, 20, 30, 40 }, new[] { rgba[20], rgba[21], rgba[22], rgba[23] });
        // Writing the caller's array shows up through Get, proving the array was wrapped rather
        // than copied.
        rgba[0] = 99;
        byte r, g, b, a;
        buffer.Get(0, 0, out r, out g, out b, out a);
        Assert.Equal(99, r);
    }

    [Fact]
    public void CloneIsIndependentAndSameSize()
    {
        var buffer = new PixelBuffer(2, 2);
        buffer.Set(1, 1, 1, 2, 3, 4);
        PixelBuffer clone = buffer.Clone();
        clone.Set(1, 1, 9, 9, 9, 9);

        Assert.True(clone.SameSizeAs(buffer));
        Assert.False(buffer.SameSizeAs(new PixelBuffer(2, 3)));
        // SameSizeAs treats null as not the same size instead of throwing.
        Assert.False(buffer.SameSizeAs(null));
        byte r, g, b, a;
        buffer.Get(1, 1, out r, out g, out b, out a);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, new[] { r, g, b, a });
    }
}
