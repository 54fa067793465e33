namespace brideTor {
   public static class StringExtensions {
      /// <summary>
      /// Cuts the text to at most max characters; null stays null.
      /// </summary>
      public static string MaxStr(this string text, int max) {
         return text == null || text.Length <= max ? text : text.Substring(0, max);
      }
   }
}
