using System;
using System.IO;
using System.Text;
using Melvedex.Express.runtime.basetypes;

namespace Melvedex.Express.runtime.impl {
	public class StepReader {
		protected Stream sr;
		/// <summary>
		/// Holds the text of the last token read; ParseLong and the ReadValueAs methods parse from
		/// it.
		/// </summary>
		protected StringBuilder sb = new StringBuilder(1 << 14);
		protected int bb = -1, b;
		protected int basePos;
		protected int bufLen;
		protected int bufPos;
		protected byte[] buf = new byte[1 << 14];

		public StepReader(Stream sr) {
			this.sr = sr;
			PosType = StepS.Start;
			// The constructor loads the first block and puts its first byte into the lookahead, so
			// the first RB makes it current.
			bufLen = sr.Read(buf, 0, buf.Length);
			bb = buf[bufPos++];
		}

		public StepS PosType { get; protected set; }

		public enum StepS {
			Start, EntityId, EntityName, DefinedStart, CollectionStart, NullValue,
			EntityRefValue, Value, StringValue, End, EOF
		};

		public int Pos {
			// bufPos already points past the lookahead byte, so subtracting 2 gives the offset of
			// b; after the first RB, bufPos is 2 and Pos is 0.
			get { return basePos + bufPos - 2; }
		}

		/// <summary>
		/// Guesses a number type from the raw text: ".T." gives Enum, "1.5" double, "42" long; an
		/// empty string throws.
		/// </summary>
		public static Type detectPrimitiveType(string value) {
			if (value[0] == '.') {
				return typeof(Enum);
			} else if (value.IndexOf('.') != -1) {
				return typeof(double);
			} else {
				return typeof(long);
			}
		}

		public bool SkipToEntityId() {
			// Unless at the start, first finishes the current instance by skipping to its ';',
			// then moves to the next '#'.
			if (PosType != StepS.Start) {
				_SkipToEntityId(false, ';');
			}
			return _SkipToEntityId(true, '#');
		}

		public bool SkipToFirstEntity() {
			// Valid only before anything has been read; any later call marks the reader EOF and
			// returns false.
			if (PosType != StepS.Start) {
				PosType = StepS.EOF;
				return false;
			}
			return _SkipToEntityId(false, '#');
		}

		public long ReadEntityId() {
			Assert(StepS.EntityId);
			// The '#' in b is dropped, so "#12 =" leaves "12" in sb, and the trailing blank is
			// trimmed.
			ReadUntil('=', 0, true);
			SkipUntilNonBlank();
			PosType = StepS.EntityName;
			return ParseLong();
		}

		public string ReadEntityName() {
			Assert(StepS.EntityName);
			// The keyword's first letter is already in b and is kept; reading stops at '(', and
			// the next skip lands on the first value.
			ReadUntil('(', 0, false);
			SkipUntilNonBlank();
			DetectPosType();
			return sb.ToString();
		}

		public object ReadNullValue() {
			Assert(StepS.NullValue);
			SkipUntilNonBlank();
			// A value ends with ',' or ')'; only a comma is consumed, so a ')' stays current and
			// is classified as End.
			if (b == ',') {
				SkipUntilNonBlank();
			}
			DetectPosType();
			return null;
		}

		public long ReadEntityRefValue() {
			Assert(StepS.EntityRefValue);
			// Stops at ',' or ')', so "#5)" leaves "5" and a current ')'.
			ReadUntil(',', ')', true);
			if (b == ',') {
				SkipUntilNonBlank();
			}
			DetectPosType();
			return ParseLong();
		}

		public string ReadStringValue() {
			Assert(StepS.StringValue);
			ReadUntilStr();
			if (b == ',') {
				SkipUntilNonBlank();
			}
			DetectPosType();
			return sb.ToString();
		}

		public string ReadValue() {
			Assert(StepS.Value);
			ReadUntil(',', ')', false);
			if (b == ',') {
				SkipUntilNonBlank();
			}
			DetectPosType();
			return sb.ToString();
		}

		protected void _ReadValue() {
			Assert(StepS.Value);
			ReadUntil(',', ')', false);
			if (b == ',') {
				SkipUntilNonBlank();
			}
			DetectPosType();
		}

		public void ReadCollection() {
			Assert(StepS.CollectionStart);
			SkipUntilNonBlank();
			DetectPosType();
		}

		public string ReadDefined() {
			Assert(StepS.DefinedStart);
			ReadUntil('(', 0, false);
			SkipUntilNonBlank();
			DetectPosType();
			return sb.ToString();
		}

		/// <summary>
		/// After ')' the next non-blank byte decides: ';' ends the instance and moves on to the
		/// next '#', returning false at end of input; otherwise the list was nested and reading
		/// continues in its parent.
		/// </summary>
		public bool ReadEnd() {
			Assert(StepS.End);
			SkipUntilNonBlank();
			if (b == ';') {
				return _SkipToEntityId(true, '#');
			} else {
				if (b == ',') {
					SkipUntilNonBlank();
				}
				DetectPosType();
				return true;
			}
		}

		protected void DetectPosType() {
			if (b == '(') {
				PosType = StepS.CollectionStart;
			} else if (b == ')') {
				PosType = StepS.End;
			} else if (b == '$') {
				PosType = StepS.NullValue;
			} else if (b == '#') {
				PosType = StepS.EntityRefValue;
			} else if (char.IsDigit((char) b) || b == '.' || b == '*' || b == '-') {
				PosType = StepS.Value;
			} else if (b == '\'') {
				PosType = StepS.StringValue;
			} else if (char.IsUpper((char) b)) {
				PosType = StepS.DefinedStart;
			} else {
				throw new Exception("Unexpected symbol #" + b + " at " + Pos);
			}
		}

		protected void Assert(StepS state) {
			if (state != PosType) {
				throw new Exception("Wrong current: " + PosType + " != " + state);
			}
		}

		/// <summary>
		/// Always consumes at least one byte, then stops on the first byte that is neither blank
		/// nor inside a comment.
		/// </summary>
		protected void SkipUntilNonBlank() {
			bool inComment = false;

			do {
				RB();
				if (b == '/' && bb == '*') {
					inComment = true;
					RB();
				} else if (b == '*' && bb == '/') {
					inComment = false;
					RB();
					RB();
				}
			} while (inComment || char.IsWhiteSpace((char) b));
		}

		/// <summary>
		/// A stop byte of 0 only matches a NUL byte, so a call with 0 has one real stop byte.
		/// </summary>
		protected void ReadUntil(int chr, int chr2, bool skipB) {
			bool inComment = false;

			sb.Clear();
			if (!skipB) {
				sb.Append((char) b);
			}
			while (true) {
				RB();
				if (b == '/' && bb == '*') {
					inComment = true;
					RB();
				} else if (b == '*' && bb == '/') {
					inComment = false;
					RB();
					RB();
				}
				if (inComment) {
					continue;
				}
				if (b == chr || b == chr2) {
					break;
				}
				sb.Append((char) b);
			}
			// Trims trailing blanks, so "12  =" yields "12".
			for (int i = sb.Length; i > 0 && char.IsWhiteSpace(sb[i - 1]); i--) {
				sb.Length = i - 1;
			}
		}

		protected bool _SkipToEntityId(bool skipB, char chr) {
			bool inComment = false, inStr = false;

			if (skipB) {
				RB();
			}
			do {
				// Quotes toggle string mode, so a '#' or ';' inside a string literal is ignored; a
				// doubled '' toggles twice and leaves the mode unchanged.
				if (!inComment && b == '\'') {
					inStr = !inStr;
				}
				if (!inStr) {
					if (b == '/' && bb == '*') {
						inComment = true;
						RB();
					} else if (b == '*' && bb == '/') {
						inComment = false;
						RB();
					}
				}
			} while (TryRB() && (inComment || inStr || b != chr));
			// At end of input TryRB returns false with b at -1, which leaves the reader in EOF and
			// reports false.
			PosType = b == -1 ? StepS.EOF : StepS.EntityId;
			return b != -1;
		}

		protected void ReadUntilStr() {
			sb.Clear();
			// enc is set by \P: \S\ reads the byte plus 128 in ISO 8859-enc.
			int enc = 1;

			RB();
			while (true) {
				// A doubled quote stands for one quote character; a single quote ends the string.
				if (b == '\'') {
					if (bb != '\'') {
						break;
					}
					RB();
				} else if (b == '\\') {
					if (bb == '\\') {
						RB();
					} else {
						RB();
						if (b == 'r') {
							sb.Append("\r");
							RB();

							continue;
						}
						if (b == 'n') {
							sb.Append("\n");
							RB();

							continue;
						}
						if (b == 't') {
							sb.Append("\t");
							RB();

							continue;
						}
						// For "\S\D" the two reads skip the backslash and land on 'D', and 68 +
						// 128 gives character 196.
						if (b == 'S') {
							RB();
							RB();
							if (enc == 1) {
								sb.Append((char) (b + 128));
							} else {
								sb.Append(Encoding.GetEncoding("iso-8859-" + enc).GetChars(new byte[] { (byte) (b + 128) })[0]);
							}
							RB();

							continue;
						}
						if (b == 'P') {
							RB();
							enc = b - 'A' + 1;
							RB();
							RB();

							continue;
						}
						if (b == 'X') {
							RB();
							if (b == '\\') {
								RB();
								sb.Append((char) ReadByteAsHex());

								continue;
							} else if (b == '2') {
								RB();
								RB();
								do {
									sb.Append((char) ReadIntAsHex(2));
								} while (b != '\\');
								RB();
								RB();
								RB();
								RB();

								continue;
							} else if (b == '4') {
								RB();
								RB();
								do {
									sb.Append(char.ConvertFromUtf32((int) ReadIntAsHex(4)));
								} while (b != '\\');
								RB();
								RB();
								RB();
								RB();

								continue;
							}
						}

						continue;
					}
				}
				sb.Append((char) b);
				RB();
			}
			SkipUntilNonBlank();
		}

		/// <summary>
		/// RB throws once it reaches the end of input. TryRB returns false there instead, and only
		/// _SkipToEntityId uses it.
		/// </summary>
		private void RB() {
			// Refills when the buffer is used up, adding the old block length to basePos so Pos
			// keeps counting from the start of the stream.
			b = bb;
			if (b == -1) {
				throw new Exception("Unexpected EOF");
			} else if (bufPos >= bufLen) {
				basePos += bufLen;
				bufPos = 0;
				bufLen = sr.Read(buf, 0, buf.Length);
				if (bufLen <= 0) {
					bb = -1;

					return;
				}
			}
			bb = buf[bufPos++];
		}

		/// <summary>
		/// Same refill as RB, but returns false once the current byte is the end marker instead of
		/// throwing.
		/// </summary>
		private bool TryRB() {
			b = bb;
			if (bufPos >= bufLen) {
				basePos += bufLen;
				bufPos = 0;
				bufLen = sr.Read(buf, 0, buf.Length);
				if (bufLen <= 0) {
					bb = -1;

					return b != -1;
				}
			}
			bb = buf[bufPos++];

			return b != -1;
		}

		private uint ReadIntAsHex(uint cnt) {
			uint rv = 0;

			// Reads cnt hex bytes from the most significant down: with cnt 2 the shifts are 8 then
			// 0, so "00E4" gives 0xE4.
			for (sbyte pwr = (sbyte) ((cnt - 1) << 3); pwr >= 0; pwr -= 8) {
				rv |= (uint) ReadByteAsHex() << pwr;
			}
			return rv;
		}

		private byte ReadByteAsHex() {
			// Only digits and upper-case A–F are decoded; "E4" gives 0xE4.
			byte rv = (byte) (((b < 'A' ? b - '0' : b - 'A' + 10) << 4));

			RB();
			rv |= (byte) (b < 'A' ? b - '0' : b - 'A' + 10);
			RB();

			return rv;
		}

		private long ParseLong(bool check = true) {
			long rv;
			var pos = 0;
			char ch = sb[pos];

			if (ch == '-') {
				ch = sb[++pos];
				if (check) {
					if (ch < '0' || ch > '9') {
						throw new Exception("Wrong format: " + sb);
					}
				}
				// Negative numbers are built by subtraction, so "-42" goes -4 then -42, and the
				// smallest long can be parsed; an empty sb throws.
				rv = -(ch - '0');
				for (var len = sb.Length; ++pos < len;) {
					ch = sb[pos];
					if (check) {
						if (ch < '0' || ch > '9') {
							throw new Exception("Wrong format: " + sb);
						}
					}
					rv = rv * 10 - (ch - '0');
				}
			} else {
				if (check) {
					if (ch < '0' || ch > '9') {
						throw new Exception("Wrong format: " + sb);
					}
				}
				rv = ch - '0';
				for (var len = sb.Length; ++pos < len;) {
					ch = sb[pos];
					if (check) {
						if (ch < '0' || ch > '9') {
							throw new Exception("Wrong format: " + sb);
						}
					}
					rv = rv * 10 + (ch - '0');
				}
			}
			return rv;
		}

		public long ReadValueAsLong() {
			_ReadValue();
			return ParseLong();
		}

		public bool ReadValueAsBool() {
			_ReadValue();
			// Logical and boolean literals look like ".T.", so the letter is at index 1.
			return sb[1] == 'T' ? true : false;
		}

		public LogicalType ReadValueAsLogical() {
			_ReadValue();
			switch (sb[1]) {
				case 'T':
					return LogicalType.TRUE;

				case 'F':
					return LogicalType.FALSE;

				default:
					return LogicalType.UNKNOWN;
			}
		}

		public object ReadValueAsEnum(Type enumType) {
			_ReadValue();
			// Removes the enclosing dots, so ".ELEMENT." is parsed as ELEMENT.
			return Enum.Parse(enumType, sb.ToString(1, sb.Length - 2));
		}
	}
}
