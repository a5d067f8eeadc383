/*
 * Formats bytes for display. Runs of printable ASCII from 33 to 126 are grouped in quotes, and
 * every other byte becomes two uppercase hex digits. For example, bytes 5, 'A', 'B', 32 give ` 05
 * "AB" 20`, because a space (32) falls outside the printable range.
 */
using System.Linq;
using System.Text;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent
{
	public static class ReceiverUtils
	{
		public static string PrintRawPayload(byte[] payload)
		{
			var sb = new StringBuilder();
			StringBuilder alphanumericSb = null;
			var alphanumericContext = false;

			// Go through the payload, collecting any ascii characters into a bunch, and raw numbers individually
			for (var b = 0; b < payload.Length; b++)
			{
				// ASCII values that make sense
				if (payload[b] >= 33 && payload[b] <= 126)
				{
					if (!alphanumericContext)
					{
						alphanumericSb = new StringBuilder();
						alphanumericContext = true;
					}

					alphanumericSb.Append((char)payload[b]);
				}
				else
				{
					if (alphanumericContext)
					{
						sb.AppendFormat(" \"{0}\"", alphanumericSb.ToString());
						alphanumericContext = false;
						alphanumericSb = null;
					}

					sb.AppendFormat(" {0}", GetHexValue(payload[b]));
				}
			}

			// A run of printable bytes at the very end has not been flushed yet, so it is added
			// here.
			if (alphanumericSb != null)
			{
				sb.AppendFormat(" \"{0}\"", alphanumericSb.ToString());
			}

			return sb.ToString();
		}

		public static string GetHexValue(byte val)
		{
			var ret = new StringBuilder();
			// Both halves are ints, so the int overload formats each hex digit. For example, 171
			// becomes 10 and 11, which is "AB".
			ret.Append(GetHexValue(val / 16));
			ret.Append(GetHexValue(val % 16));
			return ret.ToString();
		}

		public static string GetHexValue(int val)
		{
			if (val < 10)
			{
				return val.ToString();
			}
			else
			{
				// 65 is 'A', so 10 to 15 map to 'A' to 'F'.
				return new string(new char[] { (char)(65 + (val - 10)) });
			}
		}
	}
}
