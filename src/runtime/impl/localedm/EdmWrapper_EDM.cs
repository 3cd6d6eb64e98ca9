/*
 * Encodes a function name with either its arguments or an exception as a Base64 string, and
 * decodes such a string back, so calls can travel to a remote server as text. wrapCall packs the
 * arguments, sends them through the connection in the given slot and unpacks the reply. If the
 * server reports a failure, wrapCall throws it in the caller.
 */
using System;
using System.IO;
using System.Text;

namespace Melvedex.Express.runtime.impl.localedm {
    public partial class EdmWrapper
    {
        #region API
        string inParams(string func, object[] inp, Exception ex)
        {
            MemoryStream st = new MemoryStream(256);
            BinaryWriter w = new BinaryWriter(st, Encoding.UTF8);
            w.Write(func);
            // An exception is marked by the count -1 followed by its text, and no arguments are
            // written after it.
            if (ex != null)
            {
                w.Write((sbyte)-1);
                w.Write(ex.ToString());
            }
            else
            {
                // The count is a single signed byte, so no more than 127 values fit.
                w.Write((sbyte)inp.Length);
                foreach (object obj in inp)
                {
                    // Each value is a tag byte followed by its payload: 0 null, 1 long, 2 int, 3
                    // double, 4 length-prefixed string, 5 long[] and 6 string[] with an Int32
                    // length; string[] elements carry their own 0 or 4 tag so that null elements
                    // survive.
                    if (obj == null) { w.Write((byte)0); }
                    else if (obj is long) { w.Write((byte)1); w.Write((long)obj); }
                    else if (obj is int) { w.Write((byte)2); w.Write((int)obj); }
                    else if (obj is double) { w.Write((byte)3); w.Write((double)obj); }
                    else if (obj is string) { w.Write((byte)4); w.Write((string)obj); }
                    else if (obj is long[]) { w.Write((byte)5); long[] tt = (long[])obj; w.Write(tt.Length); for (int i = 0; i < tt.Length; i++) { w.Write(tt[i]); } }
                    else if (obj is string[]) { w.Write((byte)6); string[] tt = (string[])obj; w.Write(tt.Length); for (int i = 0; i < tt.Length; i++) { if (tt[i] == null) { w.Write((byte)0); } else { w.Write((byte)4); w.Write(tt[i]); } } }
                }
            }
            w.Flush();
            // Base64 lets the binary record travel as the string argument of RemoteStringQuery.
            return Convert.ToBase64String(st.ToArray());
        }

        object[] outParams(out string func, string outstr, out Exception ex)
        {
            MemoryStream st = new MemoryStream(Convert.FromBase64String(outstr));
            BinaryReader r = new BinaryReader(st, Encoding.UTF8);
            func = r.ReadString();
            sbyte cnt = r.ReadSByte();
            // A count of -1 returns a null array and an Exception that holds only the remote text.
            if (cnt != -1) { ex = null; }
            else { ex = new Exception(r.ReadString()); return null; }
            object[] ret = new object[cnt];
            int i = 0;
            int t = 0;
            for (; i < ret.Length; i++)
            {
                byte tt = r.ReadByte(); t = tt;
                if (tt == 0) { ret[i] = null; }
                else if (t == 1) { ret[i] = r.ReadInt64(); }
                else if (t == 2) { ret[i] = r.ReadInt32(); }
                else if (t == 3) { ret[i] = r.ReadDouble(); }
                else if (t == 4) { ret[i] = r.ReadString(); }
                else if (t == 5) { long[] val = new long[r.ReadInt32()]; ret[i] = val; for (int k = 0; k < val.Length; k++) { val[k] = r.ReadInt64(); } }
                else if (t == 6) { string[] val = new string[r.ReadInt32()]; ret[i] = val; for (int k = 0; k < val.Length; k++) { val[k] = r.ReadByte() == 0 ? null : r.ReadString(); } }
            }
            return ret;
        }
        #endregion

        protected object[] wrapCall(int idx, string func, object[] inp) { 
          Exception ex = null;
          // ex is still null at this point, so the request carries the arguments.
          string outstr = inParams(func, inp, ex);
          // The slot must hold an open connection; the whole call goes as one string query, and
          // the reply uses the same encoding.
          string resp = _conn[idx].RemoteStringQuery("DataRepository", "PLUGINQUERYSCHEMA_DUMMYMODEL",
                    "pluginqueryschema", "APIWrapperPlugin_Wrapper_Query", outstr);
          string fnc;
          // The function name echoed in the reply is read but not compared with the request.
          object[] ret = outParams(out fnc, resp, out ex);
          // Throwing here makes a failure on the server surface as an exception in the caller.
          if (ex != null) { throw ex; }
          return ret;
        }
    }
}
