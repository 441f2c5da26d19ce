/*
 * Encrypts a score or string with Rijndael in CBC mode with PKCS7 padding, using a built-in key
 * and an IV derived from a timestamp, and returns Base64. Since the IV comes only from the
 * timestamp, the same text and timestamp always give the same output. CheckEncryption relies on
 * this: it re-encrypts with the given timestamp and compares the strings.
 */
using UnityEngine;
using System;
using System.Text;
using System.Security.Cryptography;
using DataCache = AlreNor.Services.DevTools.Cache.DataCache;

namespace AlreNor.Services.DevTools {
  public static class Encryption {
    private const string ENCRYPTION_KEY = "ENCRYPTION_KEY_PLACEHOLDER";

    public static string Encrypt(int score, Double timestamp = 0) {
      // The score is encrypted as its decimal string.
      return Encrypt(string.Empty + score, timestamp);
    }

    public static string Encrypt(string str, Double timestamp = 0) {
      // A timestamp of 0 means the current time from DataCache is used.
      string initVector = GetIV((long)timestamp);
      RijndaelManaged rijndaelManaged = new RijndaelManaged();
      rijndaelManaged.Mode = CipherMode.CBC;
      rijndaelManaged.Padding = PaddingMode.PKCS7;
      rijndaelManaged.KeySize = 128;
      rijndaelManaged.BlockSize = 128;
      Byte[] pwdBytes = Encoding.UTF8.GetBytes(ENCRYPTION_KEY);
      // The key bytes are copied into a 32-byte buffer: longer keys are cut at 32 bytes and
      // shorter ones are zero-filled.
      Byte[] keyBytes = new Byte[32];
      Int32 len = pwdBytes.Length;
      if (len > keyBytes.Length) {
        len = keyBytes.Length;
      }
      Array.Copy(pwdBytes, keyBytes, len);
      rijndaelManaged.Key = keyBytes;
      rijndaelManaged.IV = Encoding.UTF8.GetBytes(initVector);
      ICryptoTransform encryptor = rijndaelManaged.CreateEncryptor();
      Byte[] plainTextBytes = Encoding.UTF8.GetBytes(str);
      return Convert.ToBase64String(encryptor.TransformFinalBlock(plainTextBytes, 0, plainTextBytes.Length));
    }

    public static bool CheckEncryption(int score, string encryptedString, Double timestamp) {
      return CheckEncryption(string.Empty + score, encryptedString, timestamp);
    }

    public static bool CheckEncryption(string str, string encryptedString, Double timestamp) {
      string encrypted = Encrypt(str, timestamp);
      return encryptedString == encrypted;
    }

    private static String GetIV(long timestamp = 0) {
      // The ternary is typed as double, so a passed timestamp is formatted as a double too.
      string str = string.Empty + ((timestamp == 0) ? GetTimeStamp() : timestamp);
      string result = String.Empty;
      if (str.Length < 8) {
        return String.Empty;
      }
      int currentInt;
      int currentIndex = str.Length - 1;
      // Reads the last 8 characters from the end and prepends each, so their order is kept; a
      // non-digit counts as 0. Example: 1234567890 ends in 34567890, which gives DEFGHIJA, and the
      // IV is DEFGHIJADEFGHIJA, 16 bytes.
      for (int i = 0; i < 8; i++) {
        if (!Int32.TryParse(String.Empty + str[currentIndex - i], out currentInt)) currentInt = 0;
        result = GetCharFromInt(currentInt) + result;
      }
      return result + result;
    }

    public static Double GetTimeStamp() {
      return DataCache.GetTimeStamp();
    }

    /// <summary>
    /// Maps digits 0 to 9 onto A to J; any other value gives A.
    /// </summary>
    private static string GetCharFromInt(int i) {
      switch (i) {
        case 0:
          return "A";
        case 1:
          return "B";
        case 2:
          return "C";
        case 3:
          return "D";
        case 4:
          return "E";
        case 5:
          return "F";
        case 6:
          return "G";
        case 7:
          return "H";
        case 8:
          return "I";
        case 9:
          return "J";
        default:
          return "A";
      }
    }
  }

}
