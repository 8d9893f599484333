/*
 * Round-trips repetitive text through Lzms, checks it shrinks well, then corrupts it.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

public class LzmsTests
{
    [Fact]
    public void PackShrinksDataThatUnpackRestoresAndDamageThrows()
    {
        var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 2000).Select(i => "line " + i % 37 + "\n")));
        var packed = Lzms.Pack(data);
        Assert.True(packed.Length < data.Length / 4);
        Assert.Equal(data, Lzms.Unpack(packed));
        // Keeps the first four bytes and overwrites the rest; Unpack must throw exactly Exception.
        for (int i = 4; i < packed.Length; i++) packed[i] = 0xFF;
        Assert.Throws<Exception>(() => Lzms.Unpack(packed));
    }
}
