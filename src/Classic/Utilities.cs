/*
 * Provides shared helpers: a whitespace test, lookup of a host's first IPv4 address, a one-pass
 * random selector, and token readers for whitespace-separated text. Every StreamIO.Read overload
 * except the char one goes through ReadBuild. ReadBuild fills one static StringBuilder with the
 * next token, and the overload then converts that text. Each overload returns false at end of
 * input or on a token it cannot convert. The buffer is shared by all callers, so it holds only the
 * most recent token.
 */
using Java.Net;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Classic
{
	public static class Misc
	{
		/// <summary>
		/// Returns true for an empty string as well, since the loop then never runs; a null string
		/// throws when Length is read.
		/// </summary>
		public static bool IsWhiteSpace(string str)
		{
			for (int i = 0; i < str.Length; i++)
			{
				if (!char.IsWhiteSpace(str[i]))
				{
					return false;
				}
			}
			return true;
		}

        /// <summary>
        /// A null or empty name means the local machine. The first IPv4 address in the DNS list
        /// order is returned, and if the host has only IPv6 addresses the result is null.
        /// </summary>
        public static IPAddress HostIPAddress(string hostname = null)
        {
            if (hostname == null || hostname == "")
            {
                hostname = System.Net.Dns.GetHostName();
            }
            IPAddress[] addressList = System.Net.Dns.GetHostEntry(hostname).AddressList;
            for (int i = 0; i < addressList.Length; i++)
            {
                IPAddress address = addressList[i];
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address;
                }
            }
            return null;
        }
    }

	/// <summary>
	/// Picks one item from a sequence of unknown length: call Select once per candidate and keep
	/// the latest candidate for which it returned true. The nth call succeeds with probability 1/n:
	/// the first always, the second with 1/2, the third with 1/3. This leaves each of n candidates
	/// equally likely to be the one kept.
	/// </summary>
	public class Selection
	{
		private Random _random;

		private double _factor;

		public Selection()
		{
			this._random = new Random();
			this._factor = 1;
		}

		public Selection(int seed)
		{
			this._random = new Random(seed);
			this._factor = 1;
		}

		public Selection(Random random)
		{
            this._random = (random != null ? random : new Random());
			this._factor = 1;
		}

		/// <summary>
		/// Starts a new selection run; a larger factor lowers the early odds, so after Reset(3) the
		/// next call succeeds with probability 1/3.
		/// </summary>
		public void Reset(int factor = 1)
		{
			this._factor = factor;
		}

		public bool Select()
		{
			double factor = this._factor;
			this._factor = factor + 1;
			// NextDouble lies in [0, 1), so with factor 1 the comparison is always true.
			return this._random.NextDouble() < 1 / factor;
		}
	}

    public static class StreamIO
    {
        public static StringBuilder _builder = new StringBuilder();

        /// <summary>
        /// Skips leading whitespace with Peek so the first token character stays unread, then
        /// returns false if the input has ended. Otherwise it reads up to the next whitespace or
        /// the end and leaves that whitespace in the stream. The marker readers rely on this when
        /// they consume a single separator before ReadLine.
        /// </summary>
        private static bool ReadBuild(TextReader istr)
        {
            StreamIO._builder.Clear();
            int num = istr.Peek();
            while (num != -1 && System.Char.IsWhiteSpace((char)num))
            {
                istr.Read();
                num = istr.Peek();
            }
            if (num == -1)
            {
                return false;
            }
            do
            {
                num = istr.Read();
                StreamIO._builder.Append((char)num);
                num = istr.Peek();
            }
            while (num != -1 && !System.Char.IsWhiteSpace((char)num));
            return true;
        }

        public static bool Read(TextReader istr, out bool value)
        {
            if (StreamIO.ReadBuild(istr))
            {
                int num = 0;
                try
                {
                    // Convert.ToInt32 throws on text that is not an integer, so a token such as
                    // true yields false; any nonzero integer such as 2 counts as true.
                    num = System.Convert.ToInt32(StreamIO._builder.ToString());
                }
                catch
                {
                    value = false;
                    return false;
                }
                value = num != 0;
                return true;
            }
            value = false;
            return false;
        }

        public static bool Read(TextReader istr, out int value)
        {
            if (StreamIO.ReadBuild(istr))
            {
                // NumberStyles.Any with en-US rules accepts forms such as 1,000 (read as 1000)
                // whatever the device culture, and the other numeric overloads parse the same way.
                // On failure the token has still been consumed, and TryParse leaves value at 0.
                if (!int.TryParse(StreamIO._builder.ToString(), NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out value))
                {
                    return false;
                }
                return true;
            }
            value = 0;
            return false;
        }

        public static bool Read(TextReader istr, out uint value)
        {
            if (StreamIO.ReadBuild(istr))
            {
                if (!uint.TryParse(StreamIO._builder.ToString(), NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out value))
                {
                    return false;
                }
                return true;
            }
            value = 0;
            return false;
        }

        public static bool Read(TextReader istr, out long value)
        {
            if (StreamIO.ReadBuild(istr))
            {
                if (!long.TryParse(StreamIO._builder.ToString(), NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out value))
                {
                    return false;
                }
                return true;
            }
            value = 0;
            return false;
        }

        public static bool Read(TextReader istr, out ulong value)
        {
            if (StreamIO.ReadBuild(istr))
            {
                if (!ulong.TryParse(StreamIO._builder.ToString(), NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out value))
                {
                    return false;
                }
                return true;
            }
            value = 0;
            return false;
        }

        public static bool Read(TextReader istr, out double value)
        {
            if (StreamIO.ReadBuild(istr))
            {
                if (!double.TryParse(StreamIO._builder.ToString(), NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out value))
                {
                    return false;
                }
                return true;
            }
            value = 0;
            return false;
        }

        public static bool Read(TextReader istr, out string value)
        {
            if (StreamIO.ReadBuild(istr))
            {
                value = StreamIO._builder.ToString();
                return true;
            }
            // At end of input the value is the empty string, not null.
            value = "";
            return false;
        }

        /// <summary>
        /// Reads a single non-whitespace character rather than a whole token and does not use the
        /// shared buffer. At end of input Read returns -1, so value becomes the char 0xFFFF and the
        /// method returns false.
        /// </summary>
        public static bool Read(TextReader istr, out char value)
        {
            int num = istr.Peek();
            while (num != -1 && System.Char.IsWhiteSpace((char)num))
            {
                istr.Read();
                num = istr.Peek();
            }
            num = istr.Read();
            value = (char)num;
            if (num == -1)
            {
                return false;
            }
            return true;
        }
    }
}
