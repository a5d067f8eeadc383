using System;

namespace Mindscape.Elrolix.APM.Utilities
{
  public static class ByteUtils
  {
    /// <summary>
    /// Two upper-case hex digits for each byte, for example { 0x3C, 0x01 } gives "3C01".
    /// </summary>
    public static string GetHexValue(byte[] value)
    {
      return BitConverter.ToString(value).Replace("-", string.Empty);
    }
  }
}
