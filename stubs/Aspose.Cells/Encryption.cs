// Stand-in for the paid Aspose.Cells library: a workbook's file-open password, written as Excel writes it
// (ECMA-376 agile encryption, MS-OFFCRYPTO 2.3.4.10 to 2.3.4.15). NPOI 2.7.2 reads such files, but its own
// encryptor fails, so the encryption is done here with .NET's SHA512, Aes and HMACSHA512.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NPOI.POIFS.FileSystem;

namespace Aspose.Cells;

internal static class AgileEncryption
{
    private const string Cipher = "saltSize=\"16\" blockSize=\"16\" keyBits=\"256\" hashSize=\"64\" cipherAlgorithm=\"AES\" " +
                                  "cipherChaining=\"ChainingModeCBC\" hashAlgorithm=\"SHA512\"";

    // The block keys that the specification gives each derived key and IV.
    private static readonly byte[] VerifierInputBlock = { 0xfe, 0xa7, 0xd2, 0x76, 0x3b, 0x4b, 0x9e, 0x79 };
    private static readonly byte[] VerifierValueBlock = { 0xd7, 0xaa, 0x0f, 0x6d, 0x30, 0x61, 0x34, 0x4e };
    private static readonly byte[] KeyValueBlock = { 0x14, 0x6e, 0x0b, 0xe7, 0xab, 0xac, 0xd0, 0xd6 };
    private static readonly byte[] HmacKeyBlock = { 0x5f, 0xb2, 0xad, 0x01, 0x0c, 0xb9, 0xe1, 0xf6 };
    private static readonly byte[] HmacValueBlock = { 0xa0, 0x67, 0x7f, 0x02, 0xb2, 0x2c, 0x84, 0x33 };

    // Returns the compound file holding the EncryptionInfo and EncryptedPackage streams.
    internal static byte[] Encrypt(byte[] package, string password)
    {
        var keySalt = RandomNumberGenerator.GetBytes(16);
        var passwordSalt = RandomNumberGenerator.GetBytes(16);
        var secretKey = RandomNumberGenerator.GetBytes(32);

        // The package's length, then each 4096-byte segment encrypted with an IV of its own.
        var encrypted = new MemoryStream();
        encrypted.Write(BitConverter.GetBytes((long)package.Length));
        for (var i = 0; i * 4096 < package.Length; i++)
            encrypted.Write(Aes(secretKey, Iv(keySalt, BitConverter.GetBytes(i)),
                package.AsSpan(i * 4096, Math.Min(4096, package.Length - i * 4096))));
        var encryptedPackage = encrypted.ToArray();

        var hmacKey = RandomNumberGenerator.GetBytes(64);
        var hmacValue = HMACSHA512.HashData(hmacKey, encryptedPackage);

        var hash = SHA512.HashData(passwordSalt.Concat(Encoding.Unicode.GetBytes(password)).ToArray());
        for (var i = 0; i < 100000; i++) hash = SHA512.HashData(BitConverter.GetBytes(i).Concat(hash).ToArray());
        byte[] PasswordKey(byte[] block) => SHA512.HashData(hash.Concat(block).ToArray())[..32];
        var verifier = RandomNumberGenerator.GetBytes(16);

        var xml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
                  "<encryption xmlns=\"http://schemas.microsoft.com/office/2006/encryption\" " +
                  "xmlns:p=\"http://schemas.microsoft.com/office/2006/keyEncryptor/password\">" +
                  $"<keyData {Cipher} saltValue=\"{Base64(keySalt)}\"/>" +
                  $"<dataIntegrity encryptedHmacKey=\"{Base64(Aes(secretKey, Iv(keySalt, HmacKeyBlock), hmacKey))}\" " +
                  $"encryptedHmacValue=\"{Base64(Aes(secretKey, Iv(keySalt, HmacValueBlock), hmacValue))}\"/>" +
                  "<keyEncryptors><keyEncryptor uri=\"http://schemas.microsoft.com/office/2006/keyEncryptor/password\">" +
                  $"<p:encryptedKey spinCount=\"100000\" {Cipher} saltValue=\"{Base64(passwordSalt)}\" " +
                  $"encryptedVerifierHashInput=\"{Base64(Aes(PasswordKey(VerifierInputBlock), passwordSalt, verifier))}\" " +
                  $"encryptedVerifierHashValue=\"{Base64(Aes(PasswordKey(VerifierValueBlock), passwordSalt, SHA512.HashData(verifier)))}\" " +
                  $"encryptedKeyValue=\"{Base64(Aes(PasswordKey(KeyValueBlock), passwordSalt, secretKey))}\"/>" +
                  "</keyEncryptor></keyEncryptors></encryption>";

        // Version 4.4, flags 0x40, then the XML descriptor.
        var info = new byte[] { 4, 0, 4, 0, 0x40, 0, 0, 0 }.Concat(Encoding.UTF8.GetBytes(xml)).ToArray();
        var file = new POIFSFileSystem();
        file.CreateDocument(new MemoryStream(info), "EncryptionInfo");
        file.CreateDocument(new MemoryStream(encryptedPackage), "EncryptedPackage");
        using var output = new MemoryStream();
        file.WriteFileSystem(output);
        return output.ToArray();
    }

    private static string Base64(byte[] bytes) => Convert.ToBase64String(bytes);

    private static byte[] Iv(byte[] salt, byte[] block) => SHA512.HashData(salt.Concat(block).ToArray())[..16];

    // AES-256 in CBC mode, the last block padded with zeros.
    private static byte[] Aes(byte[] key, byte[] iv, ReadOnlySpan<byte> data)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = key;
        var padded = new byte[(data.Length + 15) / 16 * 16];
        data.CopyTo(padded);
        return aes.EncryptCbc(padded, iv, PaddingMode.None);
    }
}
