/*
 * Runs each public call of CipherWrapper through Cipher and the native module that the build
 * places beside this assembly.
 */
using System.Text;

namespace CipherWrapperLib.Tests;

public class CipherWrapperTests
{
    /// <summary>
    /// Shared input for the hash, sign and cipher tests. The shorter "hello" used in the hash test
    /// is a prefix of it, so that test compares two close inputs.
    /// </summary>
    private static readonly byte[] Message = Encoding.UTF8.GetBytes("hello there");

    [Fact]
    public void GenerateRSAKeys_SizesKeysForGetKeySize()
    {
        Assert.Equal(0, CipherWrapper.GenerateRSAKeys(out var privKey, out var pubKey));
        Assert.Equal(512, privKey.Length);
        // FindLastIndex finds the last non-zero byte, so the public key is checked by where its
        // data ends, not by its buffer length. With 3072 bits the private key is 768 = 3072/4
        // bytes and the data ends at 384. The default call's 512 and 256 scale the same way.
        Assert.Equal(256, Array.FindLastIndex(pubKey, static b => b != 0));

        Assert.Equal(0, CipherWrapper.GenerateRSAKeys(out privKey, out pubKey, 3072));
        Assert.Equal(768, privKey.Length);
        Assert.Equal(384, Array.FindLastIndex(pubKey, static b => b != 0));
    }

    [Theory]
    [InlineData(3000)]
    [InlineData(1024)]
    public void GenerateRSAKeys_RefusesBadSizes(int keySize)
    {
        // A refused size must both return non-zero and leave both keys null, not partly filled.
        Assert.NotEqual(0, CipherWrapper.GenerateRSAKeys(out var privKey, out var pubKey, keySize));
        Assert.Null(privKey);
        Assert.Null(pubKey);
    }

    [Fact]
    public void ComputeHash_DependsOnlyOnTheMessage()
    {
        CipherWrapper.GenerateRSAKeys(out var privKey, out _);

        Assert.Equal(0, CipherWrapper.ComputeHash(Message, out var hash, privKey));
        Assert.Equal(0, CipherWrapper.ComputeHash(Message, out var again, privKey));
        Assert.Equal(0, CipherWrapper.ComputeHash(Encoding.UTF8.GetBytes("hello"), out var other, privKey));
        Assert.Equal(hash, again);
        Assert.NotEqual(hash, other);
    }

    [Fact]
    public void VerifySign_AcceptsOnlyTheSignedHash()
    {
        CipherWrapper.GenerateRSAKeys(out var privKey, out var pubKey);
        CipherWrapper.ComputeHash(Message, out var hash, privKey);

        Assert.Equal(0, CipherWrapper.CreateSign(privKey, hash, out var signature));
        Assert.True(CipherWrapper.VerifySign(pubKey, hash, signature));

        // The signature was made over the original hash, so flipping one bit after signing must
        // make verification fail.
        hash[0] ^= 1;
        Assert.False(CipherWrapper.VerifySign(pubKey, hash, signature));
    }

    [Fact]
    public void Dstu7624256_RoundTripsAndRefusesAWrongKey()
    {
        var key = Enumerable.Range(1, 32).Select(static i => (byte)i).ToArray();

        Assert.Equal(0, CipherWrapper.Dstu7624256Encrypt(key, Message, out var encMessage));
        // Latin1 maps each byte to one char, so any run of plaintext bytes left in the output
        // would show up as the literal text.
        Assert.DoesNotContain("hello there", Encoding.Latin1.GetString(encMessage));
        Assert.Equal(0, CipherWrapper.Dstu7624256Decrypt(key, encMessage, out var message));
        Assert.Equal(Message, message);

        key[0] ^= 1;
        Assert.NotEqual(0, CipherWrapper.Dstu7624256Decrypt(key, encMessage, out message));
        // A failed decrypt yields an empty array rather than null.
        Assert.Empty(message);
    }

    [Fact]
    public void Dispose_LeavesTheSharedModuleLoaded()
    {
        // Cipher is internal; a second instance, disposed twice, must not break the wrapper's.
        var type = typeof(CipherWrapper).Assembly.GetType("CipherWrapperLib.Cipher");
        // nonPublic: true lets Activator use a non-public parameterless constructor.
        var cipher = (IDisposable)Activator.CreateInstance(type, nonPublic: true);
        cipher.Dispose();
        cipher.Dispose();

        // Only a zero return is checked here; the hash itself is discarded.
        Assert.Equal(0, CipherWrapper.ComputeHash(Message, out _, new byte[512]));
    }
}
