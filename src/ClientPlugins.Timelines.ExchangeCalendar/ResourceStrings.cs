/*
 * Looks up strings by integer key in an embedded resource that a lazily created singleton reads in
 * full on first use.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class ResourceStrings {
    public static string GetString(int a) {
        return StringTable.Instance.Lookup(a);
    }

  private sealed class StringTable {
    private static readonly StringProvider provider = new StringProvider(DecodeString);
    
    public static readonly StringTable Instance = new StringTable();
    
    private Dictionary<int, string> strings;
    
    private StringTable() {
      Stream stream = StreamWrapper.lq(Assembly.GetExecutingAssembly().GetManifestResourceStream(provider((((233634811 << 1) - 467269622) >> 7))));
      long length = stream.Length;
      BinaryReader reader = new BinaryReader(stream);
      strings = new Dictionary<int, string>();
      while ((stream.Position < length))
      {
        // Each key is the stream offset where a length-prefixed string starts, plus 52, then XORed
        // with 33629, so the string at offset 0 gets key 33641. Offsets strictly increase and XOR
        // is one-to-one, so Add never meets a duplicate key.
        strings.Add(((int)stream.Position + 52) ^ 33629, reader.ReadString());
      }
    }
    
    public string Lookup(int a) {
      // An unknown key throws KeyNotFoundException.
      return strings[a];
    }
  }

  /// <summary>
    ///   Provides string decryption
    /// </summary>
  public static string DecodeString(int a) {
    char[] chars = ("18?\u0015\u0007".ToCharArray());
    int index = (chars.Length);
    // Each character is XORed with a fixed constant and with a, so different values of a give
    // different results from the same characters.
    while (((index = ((index - ((~((~-92734476 ^ -92734475)))))))) >= ((((0 << 5) >> 3)))) {
        chars[index] = (char)(chars[index] ^ -((-283180094 ^ 283180108)) ^ a);
    }
    return new string(chars);
  }
  
  private delegate string StringProvider(int a);
}
