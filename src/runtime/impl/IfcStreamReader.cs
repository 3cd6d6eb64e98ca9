/*
 * Wraps a file or caller stream for reading or writing STEP data, optionally through gzip or a
 * single-entry zip archive. The reader's static init opens or takes the source and wraps it in a
 * decompressor. It passes the raw source back through a holder array, so the private constructor
 * can keep it after the base call. With that source, Seek can rewind to the start by rebuilding
 * the decompressor. Zip types come from SharpZipLib, loaded by reflection on first use and cached
 * in static fields. The writer mirrors this: it derives the archive entry name from the file name,
 * renames the output to .zip and opens one entry for writing.
 */
using System.Reflection;
using System;
using System.IO;
using System.IO.Compression;
using Melvedex.Express.runtime.io;

namespace Melvedex.Express.runtime.impl
{
  public class IfcStreamReader : StreamWrapper  {
       
    /// <summary>
    /// Cached ZipInputStream type, loaded on the first zipped non-gzip read and reused by later
    /// ones.
    /// </summary>
    private static Type ZipInputStreamT;
    /// <summary>
    /// True when the source was opened as raw gzip; Seek passes it to initZip to rebuild the same
    /// kind of decompressor.
    /// </summary>
    private bool GZip;
    /// <summary>
    /// Undecompressed source stream; it stays null for plain streams, which makes CanSeek and Seek
    /// defer to the wrapped stream.
    /// </summary>
    private Stream srcStream;

    /// <summary>
    /// Runs before the base constructor can set fields, so it reports the raw stream in holder[0]
    /// and the gzip flag in holder[1]. A stream it opened itself is disposed if wrapping fails; a
    /// caller's stream is left open.
    /// </summary>
    static Stream init(string fileName, Stream optionalFs, bool zipped, bool rawCompressed, object[] holder)
    {
        Stream fs = optionalFs != null ? optionalFs : new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read,System.IO.FileShare.Read, 16384);
        if (zipped) {
            holder[0] = fs;
            if (rawCompressed) holder[1] = true;
            try { fs = initZip(fs, rawCompressed); }
            catch { if (optionalFs == null) fs.Dispose(); throw; }
        }
        return fs;
    }

    private  static  Stream initZip(Stream fs, bool rawCompressed)
    {
      if (rawCompressed) {
        fs = new GZipStream(fs, CompressionMode.Decompress);
      } else {
        // GetType with true throws when the type is missing instead of returning null.
        if ( ZipInputStreamT == null  ) ZipInputStreamT = System.Reflection.Assembly.LoadFrom("ICSharpCode.SharpZipLib.dll").GetType("ICSharpCode.SharpZipLib.Zip.ZipInputStream", true);
        ConstructorInfo cn = ZipInputStreamT.GetConstructor(new Type[] { typeof(Stream) });
        fs = (Stream) cn.Invoke(new object[] { fs });
        // The first archive entry must be a file; GetNextEntry positions the stream at its data,
        // so only that entry is ever read.
        var entry = ZipInputStreamT.GetMethod("GetNextEntry").Invoke(fs, new object[] { });
        if (entry == null || ! (Boolean) entry.GetType().GetProperty("IsFile").GetValue(entry, null) )
          throw new Exception("Wrong content in Zip file ");
      }
      return fs;
    }

    public override bool CanSeek {
      get {
        if (srcStream != null)
          return srcStream.CanSeek;
        else
          return stream.CanSeek;
      }
    }
    public override long Seek(long offset, SeekOrigin origin)
    {
      if (srcStream == null) {
        return stream.Seek(offset, origin);
      }
      // A decompressing stream cannot jump, so only a rewind to the very start is supported. It
      // rewinds the source and rebuilds the decompressor, which for zip also reopens the first
      // entry.
      if (offset != 0 || origin != SeekOrigin.Begin) {
        throw new NotImplementedException("No seek in ZIP stream.");
      }
      srcStream.Seek(0, SeekOrigin.Begin);
      stream = initZip(srcStream, GZip);
      return 0;
    }

    public IfcStreamReader(string fileName, bool zipped, bool rawCompressed) : this(fileName, null, zipped, rawCompressed, new object[2])  {
      
    }

    public IfcStreamReader(Stream fileStream, bool zipped, bool rawCompressed)
      : this(null, fileStream, zipped, rawCompressed, new object[2])
    {
    }

    private IfcStreamReader(string fileName, Stream optionalFs, bool zipped, bool rawCompressed, object[] holder)
      : base(init(fileName, optionalFs, zipped, rawCompressed, holder)) {
      srcStream = (Stream)holder[0];
      // true.Equals tolerates the null left in holder[1] when gzip was not used.
      if (true.Equals( holder[1])) GZip = true;
    }

    protected override void Dispose(bool disposing) {
      base.Dispose(disposing);
    }
  }//ifcstreamreader

   public class IfcStreamWriter : StreamWrapper
    {
      private static Type ZipEntryT;
      private static Type ZipOutputStreamT;

      static Stream init(string fileName, Stream optionalFs, bool zipped, bool rawCompressed, object[] holder)
      {
        var singleEntryName = "FileEntry1";
        // Example with '/' as separator: 'out/model.ifc' gives the entry 'model.ifc' and the
        // output file 'out/model.zip'. A name with no dot after the last separator keeps its file
        // name. With a caller stream the entry stays 'FileEntry1'.
        if (zipped && ! rawCompressed && fileName != null) { //CHANGE name after zipping to zip extension, keep arch name for content
          var pos = fileName.LastIndexOf(Path.DirectorySeparatorChar);
          var last =  fileName.LastIndexOf('.');
          singleEntryName = pos == -1 ? fileName : fileName.Substring(pos + 1, fileName.Length - pos - 1);
          if (last != -1 && last > pos) fileName = fileName.Substring(0, last) + ".zip";
        }
          Stream fs = optionalFs != null ? optionalFs : new FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read, 16384);
          // Raw compression means a plain gzip stream rather than a zip archive.
          if (zipped && rawCompressed != false ) {
            if (GZipStreamCI == null)
              fs = new GZipStream(fs, CompressionMode.Compress);
            else 
              GZipStreamCI.Invoke(new object[] { fs, CompressionLevelFastest });
          } else if (zipped) {
            if (ZipOutputStreamT == null ) {
              var zipLib = System.Reflection.Assembly.LoadFrom("ICSharpCode.SharpZipLib.dll");
              ZipOutputStreamT = zipLib.GetType("ICSharpCode.SharpZipLib.Zip.ZipOutputStream", true);
              ZipEntryT = zipLib.GetType("ICSharpCode.SharpZipLib.Zip.ZipEntry", true);
            }
            // The archive gets exactly one entry, opened here so everything written through the
            // wrapper lands in it.
            ConstructorInfo cn = ZipOutputStreamT.GetConstructor(new Type[]{typeof(Stream)});
            fs = (Stream)  cn.Invoke(new object[]{fs});
            var entryConstructor = ZipEntryT.GetConstructor(new Type[] { typeof(string) });
            var entry = entryConstructor.Invoke(new object[] { singleEntryName });
            ZipOutputStreamT.GetMethod("PutNextEntry").Invoke(fs, new object[]{entry});
        }
        return fs;
      }

      public IfcStreamWriter(string fileName, bool zipped, bool rawCompressed) : this(fileName, null, zipped, rawCompressed, new object[2]) {
      }

      public IfcStreamWriter(Stream fileStream, bool zipped, bool rawCompressed)
        : this(null, fileStream, zipped, rawCompressed, new object[2])
      {
      }

      private IfcStreamWriter(string fileName, Stream optionalFs, bool zipped, bool rawCompressed, object[] holder) : base(init(fileName, optionalFs, zipped, rawCompressed, holder)) {
      }

      protected override void Dispose(bool disposing) {
        base.Dispose(disposing);
      }

     /// <summary>
     /// Static initializers run in textual order, so this must stay above the two fields that
     /// depend on it. When the type cannot be resolved, all three fields stay null.
     /// </summary>
     private static Type CompressionLevelT = Type.GetType("System.IO.Compression.CompressionLevel");
     private static ConstructorInfo GZipStreamCI = CompressionLevelT == null ? null : typeof(GZipStream).GetConstructor(new Type[]{typeof(Stream), CompressionLevelT });
     private static object CompressionLevelFastest  = CompressionLevelT == null ? null : Enum.Parse(CompressionLevelT, "Fastest");
   }//ifcstreamwriter
}
