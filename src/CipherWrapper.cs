/*
 * Exposes the library's public API as static methods, each of which forwards its call to a single
 * lazily created Cipher. The native module is therefore loaded on the first call to any of these
 * methods, not when the assembly loads. Every method returns the native result code and outputs
 * unchanged.
 */
namespace CipherWrapperLib;

/// <summary>
/// Cipher is internal, so code outside this assembly reaches it only through these static methods.
/// </summary>
public static class CipherWrapper
{
    // Lazy ініціалізація для потокобезпечного створення єдиного екземпляра
    private static readonly Lazy<Cipher> cipherInstance = new(() => new Cipher());

    // Статична властивість для доступу до екземпляру класу
    private static Cipher CipherInstance => cipherInstance.Value;

    /// <summary>
    ///     Генерує ключі для шифрування.
    /// </summary>
    /// <param name="privKey">
    ///     Приватний ключ для підписування, який повертається методом.
    /// </param>
    /// <param name="pubKey">
    ///     Публічний ключ для перевірки валідності підписаного
    ///     документа, що повертається методом.
    /// </param>
    /// <param name="keySize">Розмір ключів, які генеруються (кратні 1024 бітам та у діапазоні від 2048 бітів і більше)</param>
    /// <returns>Код повернення GenerateRSAKeys із C++ бібліотеки.</returns>
    public static int GenerateRSAKeys(out byte[] privKey, out byte[] pubKey, int? keySize = null)
    {
        // A null keySize lets Cipher use its 2048-bit default.
        return CipherInstance.GenerateRSAKeys(out privKey, out pubKey, keySize);
    }

    /// <summary>
    ///     Ставить хеш-функції підпис, використовуючи приватний ключ, після чого можна
    ///     стежити за справжністю оринного хешу, використовуючи публічний ключ.
    /// </summary>
    /// <param name="privateKey">Приватний ключ.</param>
    /// <param name="hash">Хеш-функція.</param>
    /// <param name="signature">Цифровий підпис.</param>
    /// <returns>Код повернення createSign із C++ бібліотеки.</returns>
    public static int CreateSign(byte[] privateKey, byte[] hash, out byte[] signature)
    {
        // signature is null whenever the returned code is non-zero.
        return CipherInstance.CreateSign(privateKey, hash, out signature);
    }

    /// <summary>
    ///     Перевіряє дійсність підпису, використовуючи публічний ключ
    ///     відправника та отриманий підпис.
    /// </summary>
    /// <param name="publicKey">Публічний ключ, якому належить підпис.</param>
    /// <param name="hash">Хеш-функція, для перевірки цілісності підпису.</param>
    /// <param name="signature">
    ///     Отриманий від відправника підпис (підписаний приватним ключем детермінована хеш-функція).
    /// </param>
    /// <returns>True, якщо підпис дійсний.</returns>
    public static bool VerifySign(byte[] publicKey, byte[] hash, byte[] signature)
    {
        // Returns false for any non-zero native code, with no way to tell which code it was.
        return CipherInstance.VerifySign(publicKey, hash, signature);
    }

    /// <summary>
    ///     Обчислює хеш-функцію вказаного масиву даних.
    /// </summary>
    /// <param name="message">Масив даних, для якого треба обчислити хеш.</param>
    /// <param name="hash">Вихідний хеш-функції вказаного масиву даних.</param>
    /// <param name="privateKey">Приватний ключ, довжина якого буде використовуватись для визначення довжини хешу.</param>
    /// <returns>Код повернення computeHash із C++ бібліотеки.</returns>
    public static int ComputeHash(byte[] message, out byte[] hash, byte[] privateKey)
    {
        // Only the length of privateKey matters here, because it sets the bit length passed to the
        // native hash function.
        return CipherInstance.ComputeHash(message, out hash, privateKey);
    }

    /// <summary>
    ///     Шифрує переданий масив даних.
    /// </summary>
    /// <param name="key">Симетричний ключ, згенерований бібліотекою.</param>
    /// <param name="message">Масив даних для шифрування.</param>
    /// <param name="encMessage">Зашифрований масив даних.</param>
    /// <returns>Код повернення dstu7624256Encrypt із C++ бібліотеки.</returns>
    public static int Dstu7624256Encrypt(byte[] key, byte[] message, out byte[] encMessage)
    {
        // On failure encMessage is an empty array, not null, and -1 means the call succeeded but
        // returned no data.
        return CipherInstance.Dstu7624256Encrypt(key, message, out encMessage);
    }

    /// <summary>
    ///     Дешифрує переданий масив даних.
    /// </summary>
    /// <param name="key">Симетричний ключ, згенерований бібліотекою.</param>
    /// <param name="encMessage">Зашифрований масив даних.</param>
    /// <param name="message">Масив дешифрованих даних.</param>
    /// <returns>Код помилки.</returns>
    public static int Dstu7624256Decrypt(byte[] key, byte[] encMessage, out byte[] message)
    {
        // Follows the same failure rules as encryption: an empty array on error, and -1 when a
        // successful call returned no data.
        return CipherInstance.Dstu7624256Decrypt(key, encMessage, out message);
    }
}
