/*
 * Generates random passwords and hashes and checks passwords with PBKDF2. HashPassword writes
 * version 1 hashes (HMAC-SHA512), while VerifyHashedPassword also accepts version 0 hashes made
 * with SHA-1 Rfc2898DeriveBytes. All random values come from RandomNumberGenerator through
 * NextRandom.
 */
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace FreeFront.Services;

/// <summary>
/// Сервис работы с паролями.
/// </summary>
public static class PasswordService
{
    /// <summary>
    /// Число итераций PBKDF2 (HMAC-SHA512) для хешей версии 1.
    /// </summary>
    private const int HashIterations = 100000;

    /// <summary>
    /// Генерация случайного пароля.
    /// </summary>
    /// <param name="opts"></param>
    /// <returns></returns>
    public static string GenerateRandomPassword(PasswordOptions opts = null)
    {
        // The length setting is used only when no options are passed.
        var length = Convert.ToInt32(SettingsService.GetValue("SecurPasswordLength"));

        if (opts == null)
            opts = new PasswordOptions()
            {
                RequiredLength = length,
                RequiredUniqueChars = 4,
                RequireDigit = true,
                RequireLowercase = true,
                RequireNonAlphanumeric = true,
                RequireUppercase = true
            };

        string[] randomChars = new[] {
            "ABCDEFGHJKLMNOPQRSTUVWXYZ",    // прописные буквы
            "abcdefghijkmnopqrstuvwxyz",    // строчные буквы
            "0123456789",                   // цифры
            "!@$?_-"                        // не альфонумерические
        };

        List<char> chars = new List<char>();

        if (opts.RequireUppercase)
            chars.Insert(NextRandom(0, chars.Count),
                randomChars[0][NextRandom(0, randomChars[0].Length)]);

        if (opts.RequireLowercase)
            chars.Insert(NextRandom(0, chars.Count),
                randomChars[1][NextRandom(0, randomChars[1].Length)]);

        if (opts.RequireDigit)
            chars.Insert(NextRandom(0, chars.Count),
                randomChars[2][NextRandom(0, randomChars[2].Length)]);

        if (opts.RequireNonAlphanumeric)
            chars.Insert(NextRandom(0, chars.Count),
                randomChars[3][NextRandom(0, randomChars[3].Length)]);

        // The loop runs until both the length and the distinct count are met. With length 8, the
        // four required characters are followed by four more. A length of 2 still yields four
        // characters, because the required classes are always added.
        for (int i = chars.Count; i < opts.RequiredLength || chars.Distinct().Count() < opts.RequiredUniqueChars; i++)
        {
            string rcs = randomChars[NextRandom(0, randomChars.Length)];
            chars.Insert(NextRandom(0, chars.Count),
                rcs[NextRandom(0, rcs.Length)]);
        }

        return new string(chars.ToArray());
    }

    /// <summary>
    /// Криптографически стойкое случайное число в диапазоне [minValue, maxValue).
    /// </summary>
    /// <param name="minValue"></param>
    /// <param name="maxValue"></param>
    /// <returns></returns>
    private static int NextRandom(int minValue, int maxValue)
    {
        // An empty range returns minValue, so the first insert into an empty list goes to index 0
        // instead of throwing.
        return maxValue > minValue ? RandomNumberGenerator.GetInt32(minValue, maxValue) : minValue;
    }

    /// <summary>
    /// Хеширование пароля.
    /// </summary>
    /// <param name="password"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static string HashPassword(string password)
    {
        if (password == null)
        {
            throw new ArgumentNullException(nameof(password));
        }

        // Layout: byte 0 is version 1, bytes 1 to 16 are the salt and bytes 17 to 48 the subkey.
        // That is 49 bytes, which Base64 encodes as 68 characters.
        byte[] salt = RandomNumberGenerator.GetBytes(0x10);
        byte[] subkey = Rfc2898DeriveBytes.Pbkdf2(password, salt, HashIterations, HashAlgorithmName.SHA512, 0x20);
        byte[] outputBytes = new byte[0x31];
        outputBytes[0] = 1;
        Buffer.BlockCopy(salt, 0, outputBytes, 1, 0x10);
        Buffer.BlockCopy(subkey, 0, outputBytes, 0x11, 0x20);
        return Convert.ToBase64String(outputBytes);
    }

    /// <summary>
    /// Проверка пароля на совпадение с хешированной строкой.
    /// </summary>
    /// <param name="hashedPassword"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static bool VerifyHashedPassword(string hashedPassword, string password)
    {
        // A null stored hash counts as a mismatch, while a null password throws.
        if (hashedPassword == null)
        {
            return false;
        }

        if (password == null)
        {
            throw new ArgumentNullException(nameof(password));
        }

        // Text that is not valid Base64 makes FromBase64String throw FormatException.
        byte[] decodedHashedPassword = Convert.FromBase64String(hashedPassword);
        // A wrong length or a version byte above 1 is rejected before any key derivation.
        if ((decodedHashedPassword.Length != 0x31) || (decodedHashedPassword[0] > 1))
        {
            return false;
        }

        byte[] salt = new byte[0x10];
        Buffer.BlockCopy(decodedHashedPassword, 1, salt, 0, 0x10);
        byte[] expectedSubkey = new byte[0x20];
        Buffer.BlockCopy(decodedHashedPassword, 0x11, expectedSubkey, 0, 0x20);
        byte[] actualSubkey;
        // Both versions share the 49-byte layout; only the version byte picks the derivation.
        if (decodedHashedPassword[0] == 1)
        {
            actualSubkey = Rfc2898DeriveBytes.Pbkdf2(password, salt, HashIterations, HashAlgorithmName.SHA512, 0x20);
        }
        else
        {
            //Хеш версии 0 (SHA-1, 1000 итераций), сохранённый ранее
            using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, salt, 0x3e8))
            {
                actualSubkey = deriveBytes.GetBytes(0x20);
            }
        }

        return expectedSubkey.SequenceEqual(actualSubkey);
    }
}
