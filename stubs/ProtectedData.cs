// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist
// off Windows. It is compiled into Providers.AI only when not building on Windows. It protects data
// with AES-GCM under a random per-user key that is created on first use in a file only the user can
// read, under the user's local data folder; the optional entropy is the associated data. Both scopes
// use that per-user key. Any failure to unprotect throws CryptographicException, as DPAPI does.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyGate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var key = GetUserKey();
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
            return output;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is not protected data of this user.");
        }

        var key = GetUserKey();
        var output = new byte[encryptedData.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(
                encryptedData.AsSpan(0, NonceSize),
                encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize),
                output,
                optionalEntropy);
            return output;
        }
        catch (AuthenticationTagMismatchException exception)
        {
            throw new CryptographicException("The data cannot be unprotected by this user.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[] GetUserKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Galvaza", "DataProtection");
        var path = Path.Combine(directory, "user.key");
        lock (KeyGate)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(directory);
                    var created = RandomNumberGenerator.GetBytes(32);
                    using var stream = new FileStream(path, new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.Write,
                        UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                    });
                    stream.Write(created);
                    return created;
                }

                var key = File.ReadAllBytes(path);
                return key.Length == 32 ? key : throw new CryptographicException("The user's data-protection key is invalid.");
            }
            catch (IOException exception)
            {
                throw new CryptographicException("The user's data-protection key cannot be read.", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new CryptographicException("The user's data-protection key cannot be read.", exception);
            }
        }
    }
}
