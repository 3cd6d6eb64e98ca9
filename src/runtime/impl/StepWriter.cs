/*
 * Serializes values into the exchange-file text syntax, buffering bytes in memory and writing them
 * to the wrapped stream in large chunks. Every public Write method first calls condWriteNewLine
 * with the length it is about to add, appends bytes to buf, then calls autoWriteBuffer to empty
 * the buffer once it passes MAX_BUF. The protected intWrite helpers only append, leaving line
 * accounting and buffer emptying to their caller. Flush or Close must be called at the end, or the
 * buffered tail never reaches the stream.
 */
#pragma warning disable 1591

namespace Melvedex.Express.runtime.impl
{
	using System;
    using Melvedex.Express.runtime.basetypes;
    using System.IO;

    public class StepWriter
	{
		/// <summary>
		/// currLen threshold at which condWriteNewLine inserts a line break.
		/// </summary>
		private const int MAX_LEN = 72 * 455;
		private const int MAX_BUF = 72*455*10;
		protected Stream sw;
		protected int currLen;
        protected int bufPos;
		protected bool newlines = true;
		protected byte[] digitBuf = new byte[50];
		/// <summary>
		/// autoWriteBuffer only empties after a write has been appended, so the array extends
		/// beyond MAX_BUF to hold the write that crosses it.
		/// </summary>
		protected byte[] buf = new byte[MAX_BUF + 72 * 455 + 16];
	
		public StepWriter(Stream sw)
		{
			this.sw = sw;
		}

        /// <summary>
        /// Each char is narrowed to a single byte, dropping any high bits; WriteEncoded is the path
        /// that escapes non-printable and non-ASCII text.
        /// </summary>
        public void Write(char c)
		{
            condWriteNewLine(1);
            buf[bufPos++] = (byte)c;
            autoWriteBuffer();
		}

        public void Write(String s)
		{
            int sl = s.Length;
            condWriteNewLine(sl);
            for (int ii = 0; ii < sl; ii++ )
            {
                buf[bufPos++] = (byte)s[ii];
            }
            autoWriteBuffer();
		}

        public void WriteEncoded(String s)
		{
            int sl = s.Length;
            // Line accounting uses the unescaped length plus the two quotes.
            condWriteNewLine(sl + 2);
            buf[bufPos++] = (byte)'\'';
            intWriteEncoded(s);
            buf[bufPos++] = (byte)'\'';
            autoWriteBuffer();
		}

        /// <summary>
        /// Write counts the newline first, then currLen resets; when newlines is false nothing is
        /// written.
        /// </summary>
        public void WriteNewLine()
		{
			if (newlines)
			{
			    Write("\n");
				currLen = 0;
			}
		}

        public void Flush()
		{
		    if (bufPos > 0)
		    {
		        sw.Write(buf, 0, bufPos);
		        bufPos = 0;
		    }
		    sw.Flush();
        }

        public void Close()
		{
		    Flush();
		    // Close also disposes the wrapped stream.
		    sw.Dispose();
        }

        protected void autoWriteBuffer()
		{
            if (bufPos > MAX_BUF)
            {
                sw.Write(buf, 0, bufPos);
                bufPos = 0;
            }
		}

        protected void intWriteUpper(String s)
		{
            for (int ii = 0, sl = s.Length; ii < sl; ii++)
            {
                char c = s[ii];
                // Subtracts 32 from every char at or above 'a', e.g. "abc" becomes "ABC".
                buf[bufPos++] = (byte)(c >= 'a' ? c - 32 : c);
            }
		}

        protected void intWrite(String s)
		{
            for (int ii = 0, sl = s.Length; ii < sl; ii++)
            {
                buf[bufPos++] = (byte)s[ii];
            }
		}

        protected void intWrite(char c)
		{
            buf[bufPos++] = (byte)c;
        }

        /// <summary>
        /// Adds len to the running count and emits a line break before the next bytes once it
        /// reaches MAX_LEN; the break itself is not counted.
        /// </summary>
        protected void condWriteNewLine(int len)
		{
            currLen += len;
            if (currLen >= MAX_LEN)
            {
                intWrite("\n");
                currLen = 0;
            }

        }

		/**
		 * Writes a string in the encoding of the exchange file format:
		 * quotes and backslashes are doubled, other characters outside
		 * the printable range are written as hex escapes.
		 *
		 * @param s The string to be written.
		 **/
        protected void intWriteEncoded(String s)
		{
			// These flags track an open \X2\ or \X4\ run; switching kinds or returning to plain
			// characters closes the run with \X0\.
			bool uni8bits = false;
			bool uni32bits = false;

            for(int ii=0, sl=s.Length; ii<sl; ii++)
			{
				char val = s[ii];
				if(char.IsHighSurrogate(val))
				{
					if(!uni32bits)
					{
						if(uni8bits)
						{
							Write("\\X0\\");
							uni8bits = false;
						}
						Write("\\X4\\");
						uni32bits = true;
					}
					// A high surrogate consumes its low partner too, e.g. U+1F600 is written as
					// 0001F600 inside \X4\.
					WriteIntAsHex((uint) char.ConvertToUtf32(val, s[++ii]), 4);
				}
				else if(val > 0xfe)
				{
					if(!uni8bits)
					{
						if(uni32bits)
						{
							Write("\\X0\\");
							uni32bits = false;
						}
						Write("\\X2\\");
						uni8bits = true;
					}
					// E.g. 0x263A is written as 263A inside \X2\.
					WriteIntAsHex(val, 2);
				}
				else if(val < ' ' || val > '~')
				{
					if(uni8bits || uni32bits)
					{
						Write("\\X0\\");
						uni8bits = uni32bits = false;
					}
					// Remaining non-printables up to 0xFE take one escaped byte, e.g. 0xE9 becomes
					// \X\E9.
					Write("\\X\\");
					WriteByteAsHex((byte) val);
				}
				else
				{
					if(uni8bits || uni32bits)
					{
						Write("\\X0\\");
						uni8bits = uni32bits = false;
					}
					// Apostrophe and backslash are written twice, so a'b becomes a''b.
					if(val == 0x27 || val == 0x5c)
						buf[bufPos++] = (byte) val;

					buf[bufPos++] = (byte) val;
				}
				autoWriteBuffer();
			}

			// Closes a run still open at the end of the string.
			if(uni8bits || uni32bits)
				Write("\\X0\\");
		}

		protected void WriteIntAsHex(uint val, uint cnt)
		{
			// shift starts at (cnt-1)*8 and drops by 8, emitting cnt bytes high to low: cnt 2
			// gives shifts 8 and 0.
			for(sbyte shift = (sbyte) (((cnt - 1) << 3)); shift >= 0; shift -= 8)
			{
				WriteByteAsHex((byte) ((val >> shift) & 0xff));
			}
		}

		protected void WriteByteAsHex(byte b)
		{
			byte hi = (byte) ((b >> 4));
			byte lo = (byte) ((b & 0x0f));
			// 0x30 is '0' and 0x41 is 'A', so digits are upper-case: 0xE9 gives 'E','9'.
			buf[bufPos++] = (byte) ((hi < 10 ? 0x30 + hi :  0x41 + hi - 10));
			buf[bufPos++] = (byte) ((lo < 10 ? 0x30 + lo :  0x41 + lo - 10));
		}

        public void WriteDouble(Double val)
		{
		    // XmlConvert gives an invariant round-trip string; the branches below make sure a
		    // decimal point is present, e.g. 1 becomes "1." and 1E+20 becomes "1.E+20".
		    String sval = System.Xml.XmlConvert.ToString(val);
        
			// Zero, including negative zero, is written as "0.".
			if (val==0.0) {
                condWriteNewLine(0+1+1);
				intWrite("0.");
			    autoWriteBuffer();
				return;
			}
		    if (sval.IndexOf('.') != -1)
		    {
				Write(sval);
		    }
			else
			{
		        int pos = sval.IndexOf('E');
		        if (pos == -1)
		        {
                    condWriteNewLine(sval.Length + 1);
					intWrite(sval);
					intWrite('.');
				}
				else
				{
                    condWriteNewLine(sval.Length + 1);
			        intWrite(sval.Substring(0, pos));
					intWrite('.');
			        intWrite(sval.Substring(pos));
				}
			}
		    autoWriteBuffer();
	    }

		private int _WriteLong(long val)
		{
			// Negative values are reduced digit by digit with -(val % 10) instead of negating val,
			// which keeps long.MinValue from overflowing; digits land least-significant first,
			// e.g. -42 fills '2','4','-' and returns 3, and callers copy them back in reverse.
			bool negative = val < 0;
			int cnt = 0;
			if (negative)
			{
                for (; val != 0; val /= 10)
                {
                    digitBuf[cnt++] = (byte) (-(val % 10) + '0');
                }
			}
			else 
			while( val != 0 ) {
                digitBuf[cnt++] = (byte)(val % 10 + '0');
                val /= 10;
            }
			if (negative)
                digitBuf[cnt++] = (byte)'-';
            return cnt;
        }

        public void WriteLong(long val)
		{
			// _WriteLong yields no digits for zero, so zero is written directly.
			if (val==0) {
                condWriteNewLine(0+1);
				intWrite('0');
			    autoWriteBuffer();
				return;
			}

			int cnt = _WriteLong(val);

            condWriteNewLine(cnt);
		    for (int ii=cnt-1; ii>=0; ii--) buf[bufPos++] = digitBuf[ii];

            autoWriteBuffer();
        }

        public void WriteBool(bool val)
		{
            condWriteNewLine(3);
            intWrite(val ? ".T." : ".F.");
            autoWriteBuffer();
        }

        public void WriteLogical(LogicalType val)
		{
            condWriteNewLine(3);
            String lstr;
            switch( val )
            {
			    case LogicalType.FALSE: lstr = ".F.";
				    break;
			    case LogicalType.TRUE: lstr = ".T.";
				    break;
			    default: lstr = ".U.";
				    break;
            }
            intWrite(lstr);
            autoWriteBuffer();
		}

        public void WriteId(long val)
		{
            int cnt = _WriteLong(val);

            // Counts the digits plus the leading '#', e.g. 15 becomes #15.
            condWriteNewLine(cnt + 1);
            intWrite('#');
            for (int ii = cnt - 1; ii >= 0; ii--) buf[bufPos++] = digitBuf[ii];

            autoWriteBuffer();
        }

        /// <summary>
        /// Writes val between dots, e.g. "abc" with upper set becomes .ABC.
        /// </summary>
        public void WriteEnum(String val, bool upper)
		{
            condWriteNewLine(val.Length + 2);
            intWrite( '.' );
            if( upper )
                intWriteUpper(val);
			else
                intWrite(val);
            intWrite( '.' );
            autoWriteBuffer();
        }
	}
}
#pragma warning restore 1591
