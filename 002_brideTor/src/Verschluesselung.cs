/*
 * Encrypts and decrypts strings with Windows DPAPI for the current user, storing the ciphertext as
 * Base64 and adding the class-wide salt as extra entropy. Call Init before either direction,
 * because text protected with one salt value can only be unprotected with that same value.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace brideTor {
   public static class Verschluesselung {
      private static String salt = "";

      public static void Init() {
         // Sets the salt only once; later calls keep the current value.
         if (salt == "") {
            salt = "<ENTROPY_PLACEHOLDER>";
         }
      }

      public static String Codiere(this String clearText) {
         if (String.IsNullOrEmpty(clearText)) {
            return "";
         }
         byte[] rohdaten = Encoding.UTF8.GetBytes(clearText);
         byte[] entropie = Encoding.UTF8.GetBytes(salt);
         byte[] bytesEncrypted = ProtectedData.Protect(rohdaten, entropie, DataProtectionScope.CurrentUser);
         return Convert.ToBase64String(bytesEncrypted);
      }

      public static String Decodiere(this String encryptedText) {
         if (string.IsNullOrEmpty(encryptedText)) {
            return "";
         }
         // Malformed Base64 throws here, outside the try, while Unprotect failures such as a
         // different user or salt return an empty string.
         byte[] bytesEncrypted = Convert.FromBase64String(encryptedText);
         byte[] entropie = Encoding.UTF8.GetBytes(salt);
         try {
            byte[] rohdaten = ProtectedData.Unprotect(bytesEncrypted, entropie, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(rohdaten);
         } catch {
            return "";
         }
      }
   }
}
