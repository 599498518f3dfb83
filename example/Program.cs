/*
 * The library's example: runs every public call of CipherWrapper on the message given as the first
 * argument, with an optional RSA key size as the second. Stops at the first call that fails.
 */
using System.Text;
using CipherWrapperLib;

if (args.Length == 0)
{
    Console.WriteLine("usage: Example \"message\" [keySize]");
    return 1;
}

var message = Encoding.UTF8.GetBytes(args[0]);
int? keySize = args.Length > 1 ? int.Parse(args[1]) : null;

int Step(string name, int code, string detail)
{
    Console.WriteLine(code == 0 ? $"{name}: code 0, {detail}" : $"{name}: failed with code {code}");
    return code;
}

if (Step("GenerateRSAKeys", CipherWrapper.GenerateRSAKeys(out var privKey, out var pubKey, keySize),
        $"private key {privKey?.Length} bytes, public key {pubKey?.Length} bytes") != 0) return 1;
if (Step("ComputeHash", CipherWrapper.ComputeHash(message, out var hash, privKey),
        $"hash {hash?.Length} bytes") != 0) return 1;
if (Step("CreateSign", CipherWrapper.CreateSign(privKey, hash, out var signature),
        $"signature {signature?.Length} bytes") != 0) return 1;

Console.WriteLine($"VerifySign: {CipherWrapper.VerifySign(pubKey, hash, signature)}");
var changedHash = (byte[])hash.Clone();
changedHash[0] ^= 1;
Console.WriteLine($"VerifySign with a changed hash: {CipherWrapper.VerifySign(pubKey, changedHash, signature)}");

var key = new byte[32];
Random.Shared.NextBytes(key);
if (Step("Dstu7624256Encrypt", CipherWrapper.Dstu7624256Encrypt(key, message, out var encMessage),
        $"{message.Length} bytes in, {encMessage.Length} bytes out") != 0) return 1;
if (Step("Dstu7624256Decrypt", CipherWrapper.Dstu7624256Decrypt(key, encMessage, out var decMessage),
        $"{decMessage.Length} bytes: {Encoding.UTF8.GetString(decMessage)}") != 0) return 1;
return 0;
