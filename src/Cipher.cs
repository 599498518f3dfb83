/*
 * Wraps a native cryptographic module in managed methods. Static initialization picks the module
 * path for the running OS and architecture, loads the module once and binds each exported C
 * function to a delegate before any instance method can run. Each public method passes managed
 * arrays and their lengths to a native function and checks the returned code. On success it copies
 * the native output buffer into a new managed array, and a finally block frees that buffer. The
 * key bit lengths passed to the signing and hashing functions are worked out from the key bytes by
 * GetKeySize. A non-zero native code is returned unchanged, and -1 marks a success code that came
 * with no output.
 */
using System.Runtime.InteropServices;

namespace CipherWrapperLib;

internal class Cipher : IDisposable
{
    /// <summary>
    /// Default bit length that GenerateRSAKeys requests when the caller passes no keySize.
    /// </summary>
    private const int KeySize = 2048;

    // Статично завантажуємо бібліотеку один раз
    private static IntPtr libraryHandle = LoadLibrary();

    // Статично отримуємо і перетворюємо в делегати всі функції, які необхідно експортувати
    // Статична ініціалізація делегатів для функцій з бібліотеки
    private static GenerateRSAKeysDelegate generateRSAKeys =
        Marshal.GetDelegateForFunctionPointer<GenerateRSAKeysDelegate>(
            NativeLibrary.GetExport(libraryHandle, "generateRSAKeys"));

    /// <summary>
    /// Static initializers run in textual order, so libraryHandle is already loaded when this and
    /// the following exports are resolved. GetExport throws if a named symbol is missing, which
    /// makes the type initialization of Cipher fail.
    /// </summary>
    private static CreateSignDelegate createSign =
        Marshal.GetDelegateForFunctionPointer<CreateSignDelegate>(
            NativeLibrary.GetExport(libraryHandle, "createSign"));

    /// <summary>
    /// Its int result is reduced to a bool by VerifySign.
    /// </summary>
    private static VerifySignDelegate verifySign =
        Marshal.GetDelegateForFunctionPointer<VerifySignDelegate>(
            NativeLibrary.GetExport(libraryHandle, "verifySign"));

    private static ComputeHashDelegate computeHash =
        Marshal.GetDelegateForFunctionPointer<ComputeHashDelegate>(
            NativeLibrary.GetExport(libraryHandle, "computeHash"));

    /// <summary>
    /// Buffers returned by the two DSTU exports are released with FreeHGlobal. Buffers returned by
    /// the RSA and hash exports are released with FreeCoTaskMem.
    /// </summary>
    private static readonly DstuEncryptDelegate dstu7624256Encrypt =
        Marshal.GetDelegateForFunctionPointer<DstuEncryptDelegate>(
            NativeLibrary.GetExport(libraryHandle, "dstu7624256Encrypt"));

    private static readonly DstuDecryptDelegate dstu7624256Decrypt =
        Marshal.GetDelegateForFunctionPointer<DstuDecryptDelegate>(
            NativeLibrary.GetExport(libraryHandle, "dstu7624256Decrypt"));

    /// <summary>
    ///     Генерує пару RSA ключів довжиною KeySize.
    /// </summary>
    /// <param name="privKey">Приватний ключ</param>
    /// <param name="pubKey">Публічний ключ.</param>
    /// <param name="keySize">
    ///     Розмір ключів. Приймаються розміри кратні 1024
    ///     і більші 2048.
    /// </param>
    /// <returns>Код виконання.</returns>
    public int GenerateRSAKeys(out byte[] privKey, out byte[] pubKey, int? keySize = null)
    {
        // Both pointers start at zero so the finally block frees only the buffers the native call
        // actually set, on both the success and the error paths.
        var privKeyPtr = IntPtr.Zero;
        var pubKeyPtr = IntPtr.Zero;
        try
        {
            nuint privKeySize, pubKeySize;
            // A null keySize falls back to KeySize, so a call without the third argument requests
            // 2048 bits.
            var result = generateRSAKeys(out privKeyPtr, out privKeySize, out pubKeyPtr, out pubKeySize,
                (nuint)keySize.GetValueOrDefault(KeySize));

            // On failure both outputs are null and the native code is passed through unchanged.
            // The finally block still runs and frees any pointer that was set.
            if (result != 0)
            {
                privKey = null;
                pubKey = null;
                return result;
            }

            // The arrays are sized from the lengths the native call reported, and exactly that
            // many bytes are copied from each buffer.
            privKey = new byte[privKeySize.ToUInt32()];
            pubKey = new byte[pubKeySize.ToUInt32()];
            Marshal.Copy(privKeyPtr, privKey, 0, privKey.Length);
            Marshal.Copy(pubKeyPtr, pubKey, 0, pubKey.Length);

            return result;
        }
        finally
        {
            // Each buffer is freed separately, so a call that set only one of the pointers still
            // releases it.
            if (privKeyPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(privKeyPtr);

            if (pubKeyPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(pubKeyPtr);
        }
    }

    /// <summary>
    ///     Ставить хеш-функції підпис, використовуючи приватний ключ,
    ///     після чого можна
    ///     стежити за справжністю отриманого хешу, використовуючи
    ///     публічний ключ.
    /// </summary>
    /// <param name="privateKey">Приватний ключ.</param>
    /// <param name="hash">Хеш-функція.</param>
    /// <returns>Код виконання.</returns>
    public int CreateSign(byte[] privateKey, byte[] hash, out byte[] signature)
    {
        // Starts at zero so the finally block can tell whether the native call produced a buffer.
        var signaturePtr = IntPtr.Zero;
        nuint signatureSize = UIntPtr.Zero;

        int result;
        try
        {
            // The bit length comes from GetKeySize on the private key, which is four times its
            // byte count. For example, a 512-byte key is passed as 2048.
            result = createSign(privateKey, (nuint)privateKey.Length, hash, (nuint)hash.Length, out signaturePtr,
                out signatureSize, (nuint)GetKeySize(privateKey));
            if (result != 0)
            {
                signature = null;
                return result;
            }

            // A success code with a null pointer or a zero length becomes -1, so this method does
            // not return 0 together with an empty signature.
            if (signaturePtr == IntPtr.Zero || signatureSize == UIntPtr.Zero)
            {
                signature = null;
                return -1;
            }

            signature = new byte[signatureSize.ToUInt32()];
            Marshal.Copy(signaturePtr, signature, 0, signature.Length);
        }
        finally
        {
            // Runs on every path, including the early returns above.
            if (signaturePtr != IntPtr.Zero) Marshal.FreeCoTaskMem(signaturePtr);
        }

        return result;
    }

    /// <summary>
    ///     Перевіряє дійсність підпису, використовуючи публічний ключ
    ///     відправника та отриманий
    ///     підпис. Зараз підпис - це просто хеш-функція, зашифрована приватним
    ///     ключем. Для того,
    ///     щоб перевірити справжність підпису, потрібно почати так само
    ///     рахувати хеш і дешифрувати
    ///     цей підпис. Порівняння хешів дозволить точно встановити, чи був
    ///     даний підпис
    ///     отриманий саме від відправника, і чи не було його підміненною.
    /// </summary>
    /// <param name="publicKey">Публічний ключ</param>
    /// <param name="hash">
    ///     Хеш-функція, для перевірки цілісності масиву
    ///     даних.
    /// </param>
    /// <param name="signature">
    ///     Отриманий від відправника підпис (підписаний
    ///     приватним ключем детермінована хеш-функція).
    /// </param>
    public bool VerifySign(byte[] publicKey, byte[] hash, byte[] signature)
    {
        // The public key's bit length is computed with isPublic set, so it comes from the position
        // of the last non-zero byte rather than from the array length.
        var result =
            verifySign(publicKey, (nuint)publicKey.Length, hash, (nuint)hash.Length, signature,
                (nuint)signature.Length, (nuint)GetKeySize(publicKey, true));
        // Only a native code of 0 counts as a valid signature. Every other code, whatever its
        // cause, becomes false, and the code itself is not passed to the caller.
        return result == 0;
    }

    /// <summary>
    ///     Обчислює хеш-функцію вказаного масиву даних.
    /// </summary>
    /// <param name="message">Масив з даними.</param>
    /// <param name="hash">Хеш-функція переданого масиву.</param>
    /// <param name="privateKey">Приватний ключ.</param>
    /// <returns>Код виконання програми.</returns>
    public int ComputeHash(byte[] message, out byte[] hash, byte[] privateKey)
    {
        var hashPtr = IntPtr.Zero;

        int result;
        try
        {
            // The private key contributes only its length here. GetKeySize turns it into a bit
            // length of byte count times four, and the key bytes themselves are not passed to the
            // native function.
            result = computeHash(message, (nuint)message.Length, out hashPtr, out var hashSize,
                (nuint)GetKeySize(privateKey));
            if (result != 0)
            {
                // The hash output is null on failure, matching the RSA methods and unlike the
                // empty arrays the DSTU methods return.
                hash = null;
                return result;
            }

            hash = new byte[hashSize.ToUInt32()];
            Marshal.Copy(hashPtr, hash, 0, hash.Length);
        }
        finally
        {
            if (hashPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(hashPtr);
        }

        return result;
    }

    /// <summary>
    ///     Шифрує переданий масив даних.
    /// </summary>
    /// <param name="key">Ключ, завантажений з файлу.</param>
    /// <param name="message">Масив даних для шифрування.</param>
    /// <param name="encMessage">Зашифрований масив даних.</param>
    /// <returns>Код виконання.</returns>
    public int Dstu7624256Encrypt(byte[] key, byte[] message, out byte[] encMessage)
    {
        var encMessagePtr = IntPtr.Zero;
        nuint encMessageLen = UIntPtr.Zero;

        int result;
        try
        {
            // Only the message length is passed. The key array goes to the native side without a
            // size.
            result = dstu7624256Encrypt(key, message, (nuint)message.Length, out encMessagePtr, out encMessageLen);
            if (result != 0)
            {
                // Failures here set an empty array rather than null, so callers can read
                // encMessage.Length without a null check.
                encMessage = [];
                return result;
            }

            // A success code with no buffer or a zero length is reported as -1.
            if (encMessagePtr == IntPtr.Zero || encMessageLen == UIntPtr.Zero)
            {
                encMessage = [];
                return -1;
            }

            encMessage = new byte[encMessageLen.ToUInt32()];
            Marshal.Copy(encMessagePtr, encMessage, 0, encMessage.Length);
        }
        finally
        {
            // Released with FreeHGlobal, unlike the CoTaskMem releases in the RSA and hash
            // methods.
            if (encMessagePtr != IntPtr.Zero) Marshal.FreeHGlobal(encMessagePtr);
        }

        return result;
    }

    /// <summary>
    ///     Дешифрує переданий масив даних.
    /// </summary>
    /// <param name="key">Ключ, завантажений з файлу.</param>
    /// <param name="encMessage">Зашифрований масив даних.</param>
    /// <param name="message">Масив дешифрованих даних.</param>
    /// <returns>Код виконання.</returns>
    public int Dstu7624256Decrypt(byte[] key, byte[] encMessage, out byte[] message)
    {
        var messagePtr = IntPtr.Zero;
        nuint messageLen = UIntPtr.Zero;

        int result;
        try
        {
            // Like encryption, only the ciphertext length is passed alongside the key.
            result = dstu7624256Decrypt(key, encMessage, (nuint)encMessage.Length, out messagePtr, out messageLen);
            if (result != 0)
            {
                message = [];
                return result;
            }

            // A successful call that returns no plaintext is reported as -1 with an empty array.
            if (messagePtr == IntPtr.Zero || messageLen == UIntPtr.Zero)
            {
                message = [];
                return -1;
            }

            message = new byte[messageLen.ToUInt32()];
            Marshal.Copy(messagePtr, message, 0, message.Length);
        }
        finally
        {
            // Uses FreeHGlobal, the same as Dstu7624256Encrypt.
            if (messagePtr != IntPtr.Zero) Marshal.FreeHGlobal(messagePtr);
        }

        return result;
    }

    /// <summary>
    ///     Бібліотеку не звільняє: вона спільна для всього процесу.
    /// </summary>
    public void Dispose()
    {
        // The handle and the delegates bound to its exports are static and are never bound again,
        // so the module stays loaded for the whole process. Freeing it here would leave every
        // other call, in this or any other instance, pointing into an unloaded module.
    }

    /// <summary>
    ///     Вираховує довжину ключу переданого масиву байтів.
    /// </summary>
    /// <param name="key">Масив байтів з якого буде порахована довжина ключу.</param>
    /// <param name="isPublic">
    ///     Вказує чи переданий ключ є публічним.
    ///     За замовченням False.
    /// </param>
    /// <returns>Довжину ключу переданого масиву байтів.</returns>
    private static int GetKeySize(byte[] key, bool isPublic = false)
    {
        // Private keys are sized at four bits per byte: 512 bytes give 2048 and 1024 bytes give
        // 4096.
        if (!isPublic) return key.Length * 4;

        //! Рахуємо бітову довжину публічного ключу так як вказано в документі 06-02-01.2025
        var lastNonZeroByteIndex = Array.FindLastIndex(key, static b => b != 0x0);

        // Trailing zero bytes are ignored, and the index of the last non-zero byte is multiplied
        // by eight. For example, if that byte is at index 256, the result is 2048.
        return lastNonZeroByteIndex * 8;
    }

    /// <summary>
    ///     Вертає масив шляхів до бібліотек.
    /// </summary>
    /// <returns>Масив шляхів до бібіліотек.</returns>
    private static string[] GetLibraryPaths()
    {
        // Any architecture other than X64 selects the x86 folder and the Windows file name without
        // a suffix.
        var isX64 = RuntimeInformation.OSArchitecture == Architecture.X64;
        // Every non-Windows platform is treated as Linux.
        var isLinux = !RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        var os = isLinux ? "Linux" : "Windows";
        var arch = isX64 ? "x64" : "x86";
        var extension = isLinux ? "so" : "dll";
        // This is the module that gets loaded: CipherWrapperCppLib_x64.dll on Windows x64,
        // CipherWrapperCppLib.dll on Windows x86, or libCipherWrapperLinux.so on Linux.
        var libName = isLinux ? "libCipherWrapperLinux" : "CipherWrapperCppLib" + (isX64 ? "_x64" : string.Empty);
        // On Linux this second module is only copied by CopyLinuxLib and never loaded here. On
        // Windows the name is built but not used.
        var ccppLibName = isLinux ? "libCCPPLib-linux" : "CCPPLib";

        // Windows resolves paths from the folder of the process executable, and other systems from
        // the folder of this assembly.
        var currentPath = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? Path.GetDirectoryName(Environment.ProcessPath)
            : Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        // For Linux x64 this gives {dir}/CipherLibs/Linux/x64/libCCPPLib-linux.so. Index 0 is the
        // file that gets copied, and index 1 is the file that LoadLibrary loads.
        var ccppLibPath = $"{currentPath}/CipherLibs/{os}/{arch}/{ccppLibName}.{extension}";
        var cipherLibPath = $"{currentPath}/CipherLibs/{os}/{arch}/{libName}.{extension}";

        return [ccppLibPath, cipherLibPath];
    }

    /// <summary>
    ///     Завантажує необхідну бібліотеку.
    /// </summary>
    /// <returns>Вказівник на завантажену бібліотеку.</returns>
    private static IntPtr LoadLibrary()
    {
        var cipherLib = GetLibraryPaths();
        try
        {
            // On non-Windows systems the index-0 file is copied into the system library folder
            // before the index-1 file is loaded.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) CopyLinuxLib(cipherLib[0]);

            return NativeLibrary.Load(cipherLib[1]);
        }
        catch (Exception e)
        {
            // Load failures are logged with the path that was tried and then rethrown, so they
            // surface as a failure of Cipher's static initialization.
            Console.WriteLine($"Failed to load library: {cipherLib[1]}, Exception: {e.Message}");
            throw;
        }
    }

    /// <summary>
    ///     Копіює необхідну бібліотеку в системну папку linux.
    /// </summary>
    /// <param name="path">Шлях до копіюємої бібліотеки.</param>
    private static void CopyLinuxLib(string path)
    {
        // A missing source file is skipped silently, which leaves any resulting problem to the
        // later load.
        if (File.Exists(path))
        {
            var systemLibPath = "/usr/lib";

            // For libCCPPLib-linux.so the destination is /usr/lib/libCCPPLib-linux.so, and an
            // existing file there is overwritten.
            var destinationPath = Path.Combine(systemLibPath, Path.GetFileName(path));

            try
            {
                // Copy errors, such as no write permission on /usr/lib, are only logged, and
                // loading continues.
                if (File.Exists(path)) File.Copy(path, destinationPath, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Помилка при копіюванні: " + e.Message);
            }
        }
    }

    #region NativeMethods

    /// <summary>
    /// Every export uses Cdecl. Native outputs come back as pointer and length pairs that the
    /// calling method copies and frees.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GenerateRSAKeysDelegate(
        out IntPtr privKey,
        out nuint privKeySize,
        out IntPtr pubKey,
        out nuint pubKeySize,
        nuint keyBitLength
    );

    /// <summary>
    /// The byte arrays are marshalled as pointers to their data, so each one has its length passed
    /// next to it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CreateSignDelegate(
        byte[] privKey,
        nuint privKeySize,
        byte[] hash,
        nuint hashSize,
        out IntPtr signature,
        out nuint signatureSize,
        nuint keyBitLength
    );

    /// <summary>
    /// Takes only inputs, and its int result is the only thing it returns.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int VerifySignDelegate(
        byte[] pubKey,
        nuint pubKeySize,
        byte[] hash,
        nuint hashSize,
        byte[] signature,
        nuint signatureSize,
        nuint keyBitLength
    );

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ComputeHashDelegate(
        byte[] msg,
        nuint msgSize,
        out IntPtr hash,
        out nuint hashSize,
        nuint keyBitLength
    );

    /// <summary>
    /// The key has no length parameter, unlike the message.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DstuEncryptDelegate(
        byte[] key,
        byte[] msg,
        nuint msgLen,
        out IntPtr encMsg,
        out nuint encMsgLen
    );

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DstuDecryptDelegate(
        byte[] key,
        byte[] encMsg,
        nuint encMsgLen,
        out IntPtr msg,
        out nuint msgLen
    );

    #endregion
}
