using System.Security.Cryptography;
using System.Text;

namespace brideTor {
   public static class Tools {
      /// <summary>
      /// The MD5 of the text's UTF-8 bytes as 32 lower-case hex digits.
      /// </summary>
      public static string CreateMD5(string input) {
         using (var md5 = MD5.Create()) {
            var sb = new StringBuilder();
            foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(input))) {
               sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
         }
      }
   }
}
