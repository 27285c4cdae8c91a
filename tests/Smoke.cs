namespace Dalnetix.WinClientInstaller.Tests;

public class Smoke
{
    [Fact]
    public void Cipher_round_trip() => Assert.Equal("x", Services.Cipher.Decode(Services.Cipher.Encode("x")));
}
