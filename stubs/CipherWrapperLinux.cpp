/*
 * Stand-in for the maker's native module libCipherWrapperLinux.so, which can't be had. It exports
 * the six C functions that Cipher binds and hands the cryptography on to Crypto++.
 * Key layouts follow Cipher.GetKeySize: the private key is n then d, each keyBitLength/8 bytes
 * big-endian; the public key is n then the one-byte public exponent 17. Every output buffer is
 * allocated with malloc, 0 means success and a failure returns a positive code.
 */
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <string>

#include <crypto++/filters.h>
#include <crypto++/integer.h>
#include <crypto++/kalyna.h>
#include <crypto++/modes.h>
#include <crypto++/osrng.h>
#include <crypto++/rsa.h>
#include <crypto++/shake.h>

using CryptoPP::Integer;

namespace
{
    const int ErrInvalidArgument = 1;
    const int ErrCrypto = 2;
    const size_t DstuSize = 32;

    uint8_t* Copy(const uint8_t* data, size_t size)
    {
        auto buffer = static_cast<uint8_t*>(malloc(size));
        memcpy(buffer, data, size);
        return buffer;
    }

    uint8_t* Encode(const Integer& value, size_t size)
    {
        auto buffer = static_cast<uint8_t*>(malloc(size));
        value.Encode(buffer, size);
        return buffer;
    }

    // Runs data through a Kalyna-256 CBC filter with PKCS#7 padding and returns the result in a
    // malloc'd buffer, with the IV in front of it when ivInFront is set.
    template <class Mode>
    int RunDstu(const uint8_t* key, const uint8_t* iv, const uint8_t* data, size_t size, uint8_t** out,
                size_t* outSize, bool ivInFront)
    {
        try
        {
            Mode mode(key, DstuSize, iv);
            std::string result(reinterpret_cast<const char*>(iv), ivInFront ? DstuSize : 0);
            CryptoPP::StringSource(data, size, true,
                new CryptoPP::StreamTransformationFilter(mode, new CryptoPP::StringSink(result),
                    CryptoPP::BlockPaddingSchemeDef::PKCS_PADDING));
            *out = Copy(reinterpret_cast<const uint8_t*>(result.data()), result.size());
            *outSize = result.size();
            return 0;
        }
        catch (const CryptoPP::Exception&)
        {
            return ErrCrypto;
        }
    }
}

extern "C" {

int generateRSAKeys(uint8_t** privKey, size_t* privKeySize, uint8_t** pubKey, size_t* pubKeySize,
                    size_t keyBitLength)
{
    if (keyBitLength < 2048 || keyBitLength % 1024 != 0) return ErrInvalidArgument;

    CryptoPP::AutoSeededRandomPool rng;
    CryptoPP::InvertibleRSAFunction key;
    key.Initialize(rng, static_cast<unsigned int>(keyBitLength), 17);

    const size_t size = keyBitLength / 8;
    auto priv = static_cast<uint8_t*>(malloc(2 * size));
    key.GetModulus().Encode(priv, size);
    key.GetPrivateExponent().Encode(priv + size, size);
    auto pub = static_cast<uint8_t*>(malloc(size + 1));
    key.GetModulus().Encode(pub, size);
    pub[size] = 17;

    *privKey = priv;
    *privKeySize = 2 * size;
    *pubKey = pub;
    *pubKeySize = size + 1;
    return 0;
}

int computeHash(const uint8_t* msg, size_t msgSize, uint8_t** hash, size_t* hashSize, size_t keyBitLength)
{
    // One byte shorter than the modulus, so the hash is always below n and can be signed.
    const size_t size = keyBitLength / 8;
    if (size < 2) return ErrInvalidArgument;

    CryptoPP::SHAKE256 shake(static_cast<unsigned int>(size - 1));
    auto digest = static_cast<uint8_t*>(malloc(size - 1));
    shake.CalculateDigest(digest, msg, msgSize);
    *hash = digest;
    *hashSize = size - 1;
    return 0;
}

int createSign(const uint8_t* privKey, size_t privKeySize, const uint8_t* hash, size_t hashSize,
               uint8_t** signature, size_t* signatureSize, size_t keyBitLength)
{
    const size_t size = keyBitLength / 8;
    if (size == 0 || privKeySize < 2 * size) return ErrInvalidArgument;

    const Integer n(privKey, size), d(privKey + size, size), h(hash, hashSize);
    if (h >= n) return ErrInvalidArgument;

    *signature = Encode(a_exp_b_mod_c(h, d, n), size);
    *signatureSize = size;
    return 0;
}

int verifySign(const uint8_t* pubKey, size_t pubKeySize, const uint8_t* hash, size_t hashSize,
               const uint8_t* signature, size_t signatureSize, size_t keyBitLength)
{
    const size_t size = keyBitLength / 8;
    if (size == 0 || pubKeySize <= size) return ErrInvalidArgument;

    const Integer n(pubKey, size), e(pubKey + size, pubKeySize - size);
    const Integer s(signature, signatureSize), h(hash, hashSize);
    if (s >= n) return ErrInvalidArgument;

    return a_exp_b_mod_c(s, e, n) == h ? 0 : ErrCrypto;
}

int dstu7624256Encrypt(const uint8_t* key, const uint8_t* msg, size_t msgLen, uint8_t** encMsg, size_t* encMsgLen)
{
    // A fresh random IV goes in front of the ciphertext.
    uint8_t iv[DstuSize];
    CryptoPP::AutoSeededRandomPool rng;
    rng.GenerateBlock(iv, DstuSize);
    return RunDstu<CryptoPP::CBC_Mode<CryptoPP::Kalyna256>::Encryption>(key, iv, msg, msgLen, encMsg, encMsgLen, true);
}

int dstu7624256Decrypt(const uint8_t* key, const uint8_t* encMsg, size_t encMsgLen, uint8_t** msg, size_t* msgLen)
{
    if (encMsgLen < 2 * DstuSize || encMsgLen % DstuSize != 0) return ErrInvalidArgument;

    return RunDstu<CryptoPP::CBC_Mode<CryptoPP::Kalyna256>::Decryption>(key, encMsg, encMsg + DstuSize,
        encMsgLen - DstuSize, msg, msgLen, false);
}

}
