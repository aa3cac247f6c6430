/*
 * Checks a candidate file against the cartridge description in the kit manifest and, on success,
 * yields the file's SHA-256 for the build stamp. FromKit copies the size, CRC-32, SHA-256 and
 * optional serial, normalising hash case to match what Crc and Sha produce. Verify runs the tests
 * from cheapest to costliest and returns the first failing reason, or null.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;

// Verifies that a file is THE cartridge expected by the kit (size, serial, crc32, sha256).
class RomCheck
{
    public long Size;
    public string Crc32;   // uppercase
    public string Sha256;  // lowercase
    public string Serial;  // e.g. "PB360036   00"

    /// <summary>
    /// A missing serial becomes empty, which turns the serial test off.
    /// </summary>
    public static RomCheck FromKit(Dictionary<string, object> cart)
    {
        return new RomCheck
        {
            Size = Convert.ToInt64(cart["size"]),
            Crc32 = ((string)cart["crc32"]).ToUpperInvariant(),
            Sha256 = ((string)cart["sha256"]).ToLowerInvariant(),
            Serial = cart.ContainsKey("serial") ? (string)cart["serial"] : "",
        };
    }

    /// <summary>
    /// Built on first use with 256 entries, one per byte value, each derived by eight shift-and-xor
    /// steps.
    /// </summary>
    static uint[] table;
    public static string Crc(byte[] b)
    {
        if (table == null)
        {
            table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = ((c & 1) != 0) ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
        }
        // The register starts at all ones and is inverted at the end; the result is eight
        // uppercase hex digits, matching FromKit's uppercase Crc32.
        uint crc = 0xFFFFFFFFu;
        foreach (byte x in b) crc = table[(crc ^ x) & 0xFF] ^ (crc >> 8);
        return (crc ^ 0xFFFFFFFFu).ToString("X8");
    }

    public static string Sha(byte[] b)
    {
        // The 32-byte digest as hex without dashes, lowercased to 64 characters.
        using (SHA256 s = SHA256.Create())
            return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    // Returns null when the file is the right cartridge, otherwise a user-facing reason.
    public string Verify(string path, out string sha)
    {
        sha = null;
        if (!File.Exists(path)) return Localization.Translate("File not found.", "Arquivo não encontrado.");
        long size = new FileInfo(path).Length;
        // Size is compared before reading, so a file of the wrong length is never loaded into
        // memory.
        if (size != Size)
            return string.Format(Localization.Translate("Wrong size: {0:N0} bytes (expected {1:N0}). Use an unmodified, unheadered dump.",
                                      "Tamanho errado: {0:N0} bytes (esperado {1:N0}). Use um dump sem modificações e sem cabeçalho."), size, Size);
        byte[] b = File.ReadAllBytes(path);
        // Fourteen ASCII bytes starting at offset 0x180 are compared as a whole with the expected
        // serial.
        string serial = Encoding.ASCII.GetString(b, 0x180, 14);
        if (Serial.Length > 0 && serial != Serial)
        {
            // If the first ten characters agree (or all of a shorter expected serial), the file is
            // reported as another revision of the same game; otherwise it is reported as a
            // different game.
            if (serial.StartsWith(Serial.Substring(0, Math.Min(10, Serial.Length))))
                return string.Format(Localization.Translate("Wrong revision: {0} (expected {1}).", "Revisão errada: {0} (esperada {1})."), serial.Trim(), Serial);
            return Localization.Translate("This is not Férias Frustradas do Pica-Pau (Mega Drive, Brazil).",
                       "Este arquivo não é Férias Frustradas do Pica-Pau (Mega Drive, Brasil).");
        }
        string crc = Crc(b);
        if (crc != Crc32)
            return string.Format(Localization.Translate("Checksum mismatch (CRC32 {0}, expected {1}). The dump is modified or damaged.",
                                      "Checksum diferente (CRC32 {0}, esperado {1}). O dump está modificado ou danificado."), crc, Crc32);
        // sha is set once the CRC matches, so on a SHA-256 mismatch the caller still receives the
        // computed hash; on earlier failures it stays null.
        sha = Sha(b);
        if (sha != Sha256)
            return Localization.Translate("SHA-256 mismatch. The dump is modified or damaged.", "SHA-256 diferente. O dump está modificado ou danificado.");
        return null;
    }
}
