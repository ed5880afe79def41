using libPCSC.DesFire;
using Xunit;

namespace PrintCode.Tests;

/// <summary>
/// The session MAC and the ChangeKey checksum against their published vectors.
/// </summary>
public class DesFireCryptoTests
{
    private static readonly byte[] NistKey = Convert.FromHexString("2B7E151628AED2A6ABF7158809CF4F3C");

    // NIST SP 800-38B, AES-128 examples 1 to 3: empty, one whole block, and a partial last block.
    [Theory]
    [InlineData("", "BB1D6929E95937287FA37D129B756746")]
    [InlineData("6BC1BEE22E409F96E93D7E117393172A", "070A16B46B4D4144F79BDD9DD04A287C")]
    [InlineData("6BC1BEE22E409F96E93D7E117393172AAE2D8A571E03AC9C9EB76FAC45AF8E5130C81C46A35CE411",
        "DFA66747DE9AE63030CA32611497C827")]
    public void CmacFromZeroIvMatchesNist(string message, string mac)
    {
        Assert.Equal(mac, Convert.ToHexString(DesFireCrypto.Cmac(NistKey, new byte[16], Convert.FromHexString(message))));
    }

    [Fact]
    public void Crc32IsTheStandardOneWithoutFinalInversion()
    {
        // The standard CRC-32 of "123456789" is CBF43926; DESFire leaves out the final inversion.
        Assert.Equal(~0xCBF43926u, DesFireCrypto.Crc32("123456789"u8.ToArray()));
    }
}
