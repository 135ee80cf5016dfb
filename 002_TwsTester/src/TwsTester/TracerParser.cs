/*
 * Reads device data by sending tracer text commands through DeviceObj.write_tracer_res and cutting
 * fields out of the text reply by searching for marker strings and brackets. getLinkKey returns a
 * string dictionary with "file", "bd_addr" and "link_key" keys, and hands file "236" to parse236
 * instead. getBD_ADDR returns six raw address bytes. Missing markers give an empty dictionary or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TwsTester
{
	public class TracerParser
	{
		static LogBinMsg _log = LogBinMsg.getLog();
		/// <summary>
		/// The file name is the text inside the first bracket pair after "NVDS Read File". The
		/// reply is then cut at that "]" so that later searches skip the header. For nfile "236",
		/// the returned dictionary comes from parse236 alone and has no "file" key.
		/// </summary>
		public static Dictionary<String, String> getLinkKey(DeviceObj dev, String nfile)
		{
			String rep1 = dev.write_tracer_res("tracer nvdsr " + nfile);
			var rtn = new Dictionary<string, string>();
			int idx1 = rep1.IndexOf("NVDS Read File");
			if (idx1 == -1)
			{
				return rtn;
			}
			_log.log("rep1=" + rep1);
			int idx2 = rep1.IndexOf("[", idx1);

			int idx3 = rep1.IndexOf("]", idx1);

			if (idx2 == -1) {
				return rtn;
			}
			if (idx3 == -1) {
				return rtn;
			}

			if ((idx3 - idx2) <= 0)
			{
				return rtn;
			}
			idx2++;
			String file = rep1.Substring(idx2, idx3 - idx2);
			rtn["file"] = file;

			rep1 = rep1.Substring(idx3);
			idx2 = rep1.IndexOf("tracer bdaddr");
			idx3 = rep1.IndexOf("Link Key");
			_log.log("rep2=" + rep1);
			if (nfile.Equals("236"))
			{
				return parse236(rep1);
			}
			if (idx2 == -1 || idx3 == -1 || (idx3 - idx2) <= 0)
			{
				rtn["link_key"] = "Get File Error";
				return rtn;
			}
			// The address text between the markers is trimmed, stripped of "0x", and its spaces
			// are turned into colons, so "0x11 0x22 0x33" becomes "11:22:33".
			String bd_addr = rep1.Substring(idx2, idx3 - idx2).Replace("tracer bdaddr", "").Trim();
			bd_addr = bd_addr.Replace("0x", "");
			bd_addr = bd_addr.Replace(" ", ":");
			rtn["bd_addr"] = bd_addr;
			rtn["link_key"] = rep1.Substring(idx3).Replace("Link Key[", "").Replace("]", "");

			return rtn;

		}

		/// <summary>
		/// Takes the last bracketed span, keeping the opening "[", and keeps the text between its
		/// first and last space. That text is converted with Utils.fromStr, the bytes are reversed
		/// and printed as colon-separated hex, and only the "bd_addr" key is set. Any exception is
		/// logged and an empty dictionary is returned.
		/// </summary>
		private static Dictionary<String, String> parse236(String txt)
		{
			var rtn = new Dictionary<string, string>();
			try
			{
				int idx2 = txt.LastIndexOf("[");
				int idx3 = txt.LastIndexOf("]");
				if (idx2 == -1 || idx3 == -1 || (idx3 - idx2) <= 0)
				{
					return rtn;
				}
				String link_key = txt.Substring(idx2, idx3 - idx2).Replace("tracer bdaddr", "").Trim();

				idx2 = link_key.IndexOf(" ");
				idx3 = link_key.LastIndexOf(" ");
				if (idx2 == -1 || idx3 == -1 || (idx3 - idx2) <= 0)
				{
					return rtn;
				}
				link_key = link_key.Substring(idx2, idx3 - idx2).Replace("tracer bdaddr", "").Trim();
				
				byte[] binLink = Utils.fromStr(link_key);
				Array.Reverse(binLink);
				rtn["bd_addr"] = BitConverter.ToString(binLink).Replace("-", ":");
			}
			catch (Exception ex)
			{
				_log.writeError(ex);
			}
			return rtn;
		}


		/// <summary>
		/// Expects a reply such as "[0x01-0x02-0x03-0x04-0x05-0x06]" between the first "[" and the
		/// last "]". Anything other than six dash-separated parts gives null. The bytes are
		/// reversed, so that example returns 06 05 04 03 02 01, and a part that is not hex makes
		/// Convert.ToByte throw.
		/// </summary>
		public static Byte[] getBD_ADDR(DeviceObj dev)
		{
			var rep1 = dev.write_tracer_res("tracer bdread");
			int idx2 = rep1.IndexOf("[");
			int idx3 = rep1.LastIndexOf("]");

			if (idx2 == -1) {
				return null;
			}
			if (idx3 == -1) {
				return null;
			}

			if ((idx3 - idx2) <= 0)
			{
				return null;
			}
			idx2++;
			String strBdaddr = rep1.Substring(idx2, idx3 - idx2);
			var rary=strBdaddr.Split('-');
			if (rary.Length != 6)
			{
				return null;
			}
			var barray = new byte[6];
			for (int idx = 0; idx < rary.Length; idx++)
			{
				var hexstr=rary[idx];
				barray[idx] =System.Convert.ToByte(hexstr.Replace("0x",""),16);
			}
			Array.Reverse(barray);
			return barray;
		}

	}
}
