/*
 * Builds and opens the JSON datagrams exchanged with the air conditioners on UDP port 7000. The
 * request builders (scan, bind, status, command and the sub-device request) put an inner JSON
 * document into pack, which encrypts it for the chosen cipher generation and wraps it in the outer
 * envelope. unpack and unpackScan reverse this by reading the pack and tag fields and calling
 * decrypt. Binding and discovery use the generation's fixed key, while status reads and commands
 * use the unit key the caller passes in. Parse and decryption failures come back as null, not
 * exceptions, and values turns a decrypted reply into column/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// The Gree A/C line's UDP datagram protocol. A datagram is an outer JSON envelope
	/// {"cid":"app","i":0,"t":"pack","uid":0,"tcid":"&lt;mac&gt;","pack":"&lt;base64&gt;"} whose pack is an
	/// inner JSON document encrypted with the device's key. Two cipher generations exist: V1 is AES-128
	/// in ECB mode; V2 is AES-128 in GCM mode with a static IV and a 16-byte tag. A static class: it owns
	/// the wire format and the (un)packing; the socket mechanics belong to the drivers.
	/// </summary>
	public static class GreeProtocol
	{
		/// <summary>
		/// The UDP port Gree units answer on.
		/// </summary>
		public const int cPort = 7000;

		/// <summary>
		/// The client id the app's envelopes carry (cid, as pack writes it); a reply names it in
		/// its envelope's tcid.
		/// </summary>
		public const string cClientId = "app";

		/// <summary>
		/// A fixed 12-byte nonce and additional authenticated data shared by every V2 message;
		/// encrypt and decrypt must use the same pair, or GCM authentication fails.
		/// </summary>
		private static readonly byte[] cUdpGcmIv = new byte[] { 0x54, 0x40, 0x78, 0x44, 0x49, 0x67, 0x5A, 0x51, 0x6C, 0x5E, 0x63, 0x13 };
		private static readonly byte[] cUdpGcmAad = Encoding.ASCII.GetBytes("qualcomm-test");

		/// <summary>
		/// The generic key of V1 units (AES-128 ECB over a literal 16-character ASCII key).
		/// </summary>
		public const string cKeyV1 = "a3K8Bx%2r8Y7#xDh";

		/// <summary>
		/// The generic key of V2 units (AES-128 GCM with the static IV and ASCII additional data above).
		/// </summary>
		public const string cKeyV2 = "{yxAHAY_Lm6pbC/<";

		/// <summary>
		/// The generic key for a cipher generation.
		/// </summary>
		public static string genericKey(GreeCipher cipher)
		{
			// Any value other than V2 falls back to the V1 key.
			return cipher == GreeCipher.V2 ? cKeyV2 : cKeyV1;
		}

		/// <summary>
		/// A JToken's string value with no JSON quoting; any other token as compact JSON;
		/// null for null/JValue.Null.
		/// </summary>
		public static string text(Newtonsoft.Json.Linq.JToken token)
		{
			if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null) return null;

			// A string token's raw value comes back without the quotes that ToString would add, so
			// a mac read from JSON compares equal to a plain string; a number token such as 5
			// becomes "5".
			return token.Type == Newtonsoft.Json.Linq.JTokenType.String ?
				(string)token :
				token.ToString(Newtonsoft.Json.Formatting.None);
		}

		/// <summary>
		/// The discovery scan request (the inner JSON).
		/// </summary>
		public static string scan()
		{
			return "{\"t\":\"scan\"}";
		}

		/// <summary>
		/// Seals an inner JSON document into the datagram payload: the outer envelope with
		/// cid &quot;app&quot;, i (message id), t &quot;pack&quot;, uid 0, tcid (the datagram target) and pack
		/// (base64 of the encrypted inner document, plus the AES-GCM tag in the tag field on V2).
		/// </summary>
		public static string pack(string mac, JObject inner, string key, GreeCipher cipher, int i = 0)
		{
			JObject p = new JObject();
			p["cid"] = cClientId;
			p["i"] = i;
			p["t"] = "pack";
			p["uid"] = 0;
			p["tcid"] = mac;
			string tag;
			// Compact JSON is what gets encrypted; encrypt returns the V2 GCM tag through tag and
			// leaves it null for V1, so only V2 envelopes gain a tag field.
			p["pack"] = encrypt(inner.ToString(Newtonsoft.Json.Formatting.None), key, cipher, out tag);

			if (tag != null) p["tag"] = tag;

			return p.ToString(Newtonsoft.Json.Formatting.None);
		}

		/// <summary>
		/// The binding request datagram, sealed under the cipher's generic key.
		/// </summary>
		public static string bind(string mac, GreeCipher cipher)
		{
			JObject p = new JObject();
			p["mac"] = mac;
			p["t"] = "bind";
			p["uid"] = 0;
			// Sealed with the generation's generic key instead of a unit key, and sent with
			// message id 1 where the other requests use 0.
			return pack(mac, p, genericKey(cipher), cipher, 1);
		}

		/// <summary>
		/// The status-read datagram: a "status" request for cols, sealed under the unit's key.
		/// </summary>
		public static string status(string tcid, string mac, string[] cols, string key, GreeCipher cipher)
		{
			JObject p = new JObject();
			p["cols"] = new JArray(cols);
			p["mac"] = mac;
			p["t"] = "status";
			return pack(tcid, p, key, cipher);
		}

		/// <summary>
		/// The control datagram: "cmd" with opt and p, plus mac and sub when sub is given, sealed
		/// under the unit's key.
		/// </summary>
		public static string command(string tcid, string sub, string[] opt, int[] p, string key, GreeCipher cipher)
		{
			JObject inner = new JObject();
			inner["opt"] = new JArray(opt);
			inner["p"] = new JArray(p);
			inner["t"] = "cmd";

			// mac is set to tcid, the datagram target, and sub names the addressed unit; without
			// sub the inner document holds only opt, p and t.
			if (!string.IsNullOrEmpty(sub)) {
				inner["mac"] = tcid;
				inner["sub"] = sub;
			}

			return pack(tcid, inner, key, cipher);
		}

		/// <summary>
		/// The column/value pairs of a status reply or a command reply; empty for anything without
		/// both lists.
		/// </summary>
		public static Dictionary<string, int> values(JObject reply)
		{
			Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);

			if (reply == null) return result;

			// Status replies name their columns in cols and command replies in opt; values are
			// taken from returnIdxList, dat or p, tried in that order.
			Newtonsoft.Json.Linq.JArray cols = (reply["cols"] ?? reply["opt"]) as Newtonsoft.Json.Linq.JArray;
			Newtonsoft.Json.Linq.JArray dat = (reply["returnIdxList"] ?? reply["dat"] ?? reply["p"]) as Newtonsoft.Json.Linq.JArray;

			if (cols == null || dat == null) return result;

			// Pairs are matched by position up to the shorter list, entries that are null or not
			// integers are skipped, and a repeated column keeps its last value; cols
			// ["Pow","Mod","SetTem"] with dat [1,null,24] gives Pow=1 and SetTem=24.
			for (int i = 0; i < cols.Count && i < dat.Count; i++) {
				int v;
				if (dat[i] == null || dat[i].Type == Newtonsoft.Json.Linq.JTokenType.Null ||
					!int.TryParse(dat[i].ToString(), out v)) continue;

				result[text(cols[i])] = v;
			}

			return result;
		}

		/// <summary>
		/// The sub-device request for a byte offset, sealed under the unit's key.
		/// </summary>
		public static string subDev(string mac, int offset, string key, GreeCipher cipher)
		{
			JObject p = new JObject();
			p["t"] = StringTable.oe(-1623150887);
			p["mac"] = mac;
			// Here i carries the byte offset, not the message id it carries in the outer envelope.
			p["i"] = offset;
			return pack(mac, p, key, cipher);
		}

		/// <summary>
		/// Opens a datagram under a key: the inner document, or null for anything that does not parse
		/// or decrypt.
		/// </summary>
		public static JObject unpack(string text, string key, GreeCipher cipher)
		{
			// Malformed JSON, bad base64 and failed decryption all land in the catch and yield
			// null.
			try {
				JObject outer = JObject.Parse(text);
				string body = GreeProtocol.text(outer["pack"]);

				if (string.IsNullOrEmpty(body)) return null;

				string plain = decrypt(body, GreeProtocol.text(outer["tag"]), key, cipher);
				return plain == null ? null : JObject.Parse(plain);
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Opens a reply datagram: the inner document as unpack gives it, carrying the envelope's
		/// tcid; null where it does not open.
		/// </summary>
		public static JObject read(string text, string key, GreeCipher cipher)
		{
			JObject inner = unpack(text, key, cipher);
			if (inner != null) inner["tcid"] = JObject.Parse(text)["tcid"];
			return inner;
		}

		/// <summary>
		/// Opens a discovery reply with the V1 generic key, else the V2 one; cipher is set to the
		/// generation tried last. null for an undecryptable datagram.
		/// </summary>
		public static JObject unpackScan(string text, out GreeCipher cipher)
		{
			// The out value is set before each attempt, so it reads V2 when both keys fail.
			cipher = GreeCipher.V1;

			JObject result = unpack(text, cKeyV1, GreeCipher.V1);

			if (result != null) return result;

			cipher = GreeCipher.V2;

			return unpack(text, cKeyV2, GreeCipher.V2);
		}

		/// <summary>
		/// Seals a pack document (the inner JSON) under a key: V1 is AES-128 ECB over the
		/// PKCS#7-padded JSON, base64'd as the whole pack (returned tag null); V2 is AES-128 GCM over it
		/// with the static IV and the ASCII additional data above, the pack the ciphertext without its
		/// 16-byte tag (returned in tag).
		/// </summary>
		public static string encrypt(string plain, string key, GreeCipher cipher, out string tag)
		{
			tag = null;

			byte[] bytes = Encoding.ASCII.GetBytes(key);
			byte[] plainBytes = Encoding.UTF8.GetBytes(plain);

			// V1 has no tag: the whole ECB ciphertext, base64'd, is the pack.
			if (cipher == GreeCipher.V1)
				return Convert.ToBase64String(applyCipher(bytes, plainBytes, true));

			byte[] combined = SOLNOTECAesGcm.encrypt(bytes, cUdpGcmIv, plainBytes, cUdpGcmAad);
			// The GCM result is read as ciphertext followed by a 16-byte tag and split there: pack
			// gets everything but the last 16 bytes, tag gets those 16, each base64'd separately.
			int n = combined.Length - 16;
			byte[] tagBytes = new byte[16];
			byte[] body = new byte[n];
			Buffer.BlockCopy(combined, 0, body, 0, n);
			Buffer.BlockCopy(combined, n, tagBytes, 0, tagBytes.Length);
			tag = Convert.ToBase64String(tagBytes);
			return Convert.ToBase64String(body);
		}

		/// <summary>
		/// Opens a pack field under a key; its inverse. null if it cannot be opened.
		/// </summary>
		public static string decrypt(string pack, string tag, string key, GreeCipher cipher)
		{
			try {
				byte[] bytes = Encoding.ASCII.GetBytes(key);
				byte[] body = Convert.FromBase64String(pack);

				if (cipher == GreeCipher.V1) {
					// A PKCS#7-padded ECB ciphertext is always a non-empty multiple of 16 bytes,
					// so any other length is rejected before AES runs.
					return (body.Length == 0) || (body.Length % 16 != 0) ?
						null :
						Encoding.UTF8.GetString(applyCipher(bytes, body, false));
				}

				// V2 cannot be authenticated without a tag, so a missing one yields null.
				if (string.IsNullOrEmpty(tag)) return null;

				byte[] tagBytes = Convert.FromBase64String(tag);
				// Body and tag are joined again in the order encrypt split them.
				byte[] combined = new byte[body.Length + tagBytes.Length];
				Buffer.BlockCopy(body, 0, combined, 0, body.Length);
				Buffer.BlockCopy(tagBytes, 0, combined, body.Length, tagBytes.Length);
				byte[] plain = SOLNOTECAesGcm.decrypt(bytes, cUdpGcmIv, combined, cUdpGcmAad);
				return plain == null ? null : Encoding.UTF8.GetString(plain);
			} catch {
				return null;
			}
		}

		/// <summary>
		/// AES ECB with PKCS#7 padding (encrypt when encrypting, decrypt otherwise).
		/// </summary>
		private static byte[] applyCipher(byte[] key, byte[] data, bool encrypting)
		{
			// The 16-character ASCII keys give a 128-bit AES key; ECB with PKCS#7 padding handles
			// each 16-byte block on its own, so a 20-byte document encrypts to 32 bytes.
			using (Aes aes = Aes.Create()) {
				aes.Mode = CipherMode.ECB;
				aes.Padding = PaddingMode.PKCS7;
				aes.Key = key;

				using (ICryptoTransform transform = encrypting ? aes.CreateEncryptor() : aes.CreateDecryptor())
					return transform.TransformFinalBlock(data, 0, data.Length);
			}
		}
	}
}
