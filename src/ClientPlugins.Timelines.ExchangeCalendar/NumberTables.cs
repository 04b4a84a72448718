/*
 * Serves numeric constants and small typed arrays from an embedded assembly resource. The Get
 * methods index into four arrays held by a lazily created singleton. Its constructor opens the
 * manifest resource named by GetResourceName and reads the int, long, float and double sections in
 * that fixed order, so the resource layout must match. DeserializeArray parses a separate byte
 * buffer laid out as length, type name, type code and elements.
 */
using System;
using System.IO;
using System.Reflection;

internal class NumberTables
{
  public static int GetInt(int key)
  {
    // An out-of-range key throws IndexOutOfRangeException, and if the stored int count was not
    // positive IntValues stays null, so any lookup throws NullReferenceException.
    return ConstantTable.Instance.IntValues[key];
  }

  public static long GetLong(int key)
  {
    return ConstantTable.Instance.LongValues[key];
  }

  public static float GetFloat(int key)
  {
    return ConstantTable.Instance.FloatValues[key];
  }

  public static double GetDouble(int key)
  {
    return ConstantTable.Instance.DoubleValues[key];
  }

  public static Array DeserializeArray(byte[] b)
  {
    // The using block disposes the stream returned by StreamWrapper.lq once ReadArray returns or
    // throws.
    using (Stream resourceReader = StreamWrapper.lq(new MemoryStream(b)))
      return ConstantTable.ReadArray(resourceReader);
  }

  public static string GetResourceName()
  {
    char[] chars = "'+'\u001F".ToCharArray();
    int index = chars.Length;
    while ((index = index - 1) >= 0)
      chars[index] = (char)(chars[index] ^ 94);
    return new string(chars);
  }

  private delegate string ResourceNameProvider();

  private sealed class ConstantTable
  {
    internal int[] IntValues;
    internal long[] LongValues;
    internal float[] FloatValues;
    internal double[] DoubleValues;
    /// <summary>
    /// This must stay declared before Instance because static initializers run in textual order; if
    /// the two were swapped, the constructor would call a still-null delegate and throw
    /// NullReferenceException.
    /// </summary>
    private static readonly ResourceNameProvider nameProvider = new ResourceNameProvider(GetResourceName);
    public static readonly ConstantTable Instance = new ConstantTable();

    private ConstantTable()
    {
      Stream stream = StreamWrapper.lq(Assembly.GetExecutingAssembly().GetManifestResourceStream(nameProvider()));
      LoadValues(stream);
    }

    private void LoadValues(Stream stream)
    {
      BinaryReader binaryReader = new BinaryReader(stream);
      int count;
      // Each section starts with a 32-bit count XORed with a fixed constant; int and long values
      // are XORed with their own constants too, while float and double values are read raw.
      if ((count = binaryReader.ReadInt32() ^ (613260192 ^ 150507548)) > 0)
      {
        IntValues = new int[count];
        // The count doubles as the write index and is decremented before each store, so values are
        // placed from the end of the array backward.
        while ((count = count - ((190170126 << 1) ^ 380340253)) >= ((705453625 + -705453625) << 6))
          IntValues[count] = binaryReader.ReadInt32() ^ ~-599732690;
      }
      if ((count = binaryReader.ReadInt32() ^ ((~-487658661) >> 2)) > 0)
      {
        LongValues = new long[count];
        while ((count = count - ((8) >> 3)) >= ((-600915084 ^ -600915084)))
          LongValues[count] = binaryReader.ReadInt64() ^ ((1271848779 + 358386217) ^ (676471200));
      }
      if ((count = binaryReader.ReadInt32() ^ (298387138 + 500512374 - 153863019)) > 0)
      {
        FloatValues = new float[count];
        while ((count = count - ((-239022088 ^ -239022087))) >= 0)
          FloatValues[count] = binaryReader.ReadSingle();
      }
      if ((count = binaryReader.ReadInt32() ^ (1305914042 + 505799818)) > ((123061581 << 1) + -246123162))
      {
        DoubleValues = new double[count];
        while ((count = count - ((-164160965 ^ -164160966))) >= ((~-599221467 + -599221466)))
          DoubleValues[count] = binaryReader.ReadDouble();
      }
    }

    internal static Array ReadArray(Stream stream)
    {
      BinaryReader binaryReader = new BinaryReader(stream);
      // The type name is read even for byte and char arrays, which ignore it, so that the reader
      // stays positioned at the type code.
      int length = binaryReader.ReadInt32() ^ ((-1705814718 + 144101881) ^ -534605185);
      string typeName = binaryReader.ReadString();
      byte code = binaryReader.ReadByte();
      if (code == 1)
      {
        byte[] buffer = new byte[length];
        binaryReader.Read(buffer, 0, length);
        return buffer;
      }
      if (code == 2)
        return binaryReader.ReadChars(length);
      // Passing true makes Type.GetType throw when the name cannot be resolved instead of
      // returning null.
      Array instance = Array.CreateInstance(Type.GetType(typeName, true), length);
      ReadElements(code, instance, length, binaryReader);
      return instance;
    }

    /// <summary>
    /// Codes 1 and 2 never reach this method because ReadArray returns for them first; any code not
    /// handled below throws InvalidOperationException.
    /// </summary>
    private static void ReadElements(byte code, Array a, int length, BinaryReader r)
    {
      for (int index = 0; index < length; ++index)
      {
        object obj = null;
        switch (code)
        {
          case 3:
            obj = r.ReadBoolean();
            break;
          case 4:
            obj = r.ReadDouble();
            break;
          case 5:
            obj = r.ReadInt16();
            break;
          case 6:
            obj = r.ReadInt32();
            break;
          case 7:
            obj = r.ReadInt64();
            break;
          case 8:
            obj = r.ReadSByte();
            break;
          case 9:
            obj = r.ReadSingle();
            break;
          case 10:
            obj = r.ReadUInt16();
            break;
          case 11:
            obj = r.ReadUInt32();
            break;
          case 12:
            obj = r.ReadUInt64();
            break;
          case 13:
            obj = r.ReadDecimal();
            break;
          default:
            throw new System.InvalidOperationException();
        }
        a.SetValue(obj, index);
      }
    }
  }
}
