// Stand-in for Sharpen, the runtime library of the Java-to-C# conversion this code came from: no registry serves it.
// Only the members that the project calls, written from those calls with Java's meaning.
namespace Sharpen
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Xml;

	public class AList<T> : List<T>
	{
	}

	public class RuntimeException : Exception
	{
		public RuntimeException(string message) : base(message)
		{
		}
	}

	public class FilePath
	{
		private readonly string path;

		public FilePath(string path)
		{
			this.path = path;
		}

		public FilePath(string parent, string child) : this(Path.Combine(parent, child))
		{
		}

		public FilePath(FilePath parent, string child) : this(parent.path, child)
		{
		}

		public string GetAbsolutePath()
		{
			return Path.GetFullPath(path);
		}

		public FilePath GetParentFile()
		{
			return new FilePath(Path.GetDirectoryName(GetAbsolutePath()));
		}

		public bool Exists()
		{
			return File.Exists(path) || Directory.Exists(path);
		}

		/// <summary>
		/// Java's mkdirs gives false when the directory already exists; this stub gives true, since
		/// CreateDirectory returns the existing folder.
		/// </summary>
		public bool Mkdirs()
		{
			return Directory.CreateDirectory(path).Exists;
		}

		public override string ToString()
		{
			return path;
		}
	}

	public class FileOutputStream : FileStream
	{
		public FileOutputStream(FilePath file) : base(file.GetAbsolutePath(), FileMode.Create, FileAccess.Write)
		{
		}

		public void Write(byte[] bytes)
		{
			Write(bytes, 0, bytes.Length);
		}
	}

	public class FileInputStream : FileStream
	{
		public FileInputStream(string file) : base(file, FileMode.Open, FileAccess.Read)
		{
		}
	}

	public class DocumentBuilderFactory
	{
		public static DocumentBuilderFactory NewInstance()
		{
			return new DocumentBuilderFactory();
		}

		/// <summary>
		/// Ignored here, whereas Java's factory would make its parsers namespace-aware or
		/// validating.
		/// </summary>
		public void SetNamespaceAware(bool aware)
		{
		}

		public void SetValidating(bool validating)
		{
		}

		public DocumentBuilder NewDocumentBuilder()
		{
			return new DocumentBuilder();
		}
	}

	public class DocumentBuilder
	{
		public XmlDocument Parse(Stream stream)
		{
			XmlDocument document = new XmlDocument();
			using (stream)
			{
				document.Load(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
			}
			return document;
		}
	}

	public static class Runtime
	{
		/// <summary>Java's substring: the end index is exclusive.</summary>
		public static string Substring(string s, int begin, int end)
		{
			return s.Substring(begin, end - begin);
		}

		public static string Substring(string s, int begin)
		{
			return s.Substring(begin);
		}

		/// <summary>
		/// A null first string gives false here, where Java's equalsIgnoreCase would throw
		/// NullPointerException.
		/// </summary>
		public static bool EqualsIgnoreCase(string a, string b)
		{
			return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		public static byte[] GetBytesForString(string s, string encoding)
		{
			return Encoding.GetEncoding(encoding).GetBytes(s);
		}

		/// <summary>Java's Class.forName: a type by its full name from any loaded assembly.</summary>
		public static Type GetType(string name)
		{
			Type t = Type.GetType(name);
			foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (t == null)
				{
					t = a.GetType(name);
				}
			}
			if (t == null)
			{
				throw new TypeLoadException(name);
			}
			return t;
		}
	}

	public static class Collections
	{
		public static T[] ToArray<T>(ICollection<T> list, T[] array)
		{
			// Unlike Java's toArray, a larger array gets no null after the last copied element.
			T[] result = array.Length >= list.Count ? array : new T[list.Count];
			list.CopyTo(result, 0);
			return result;
		}
	}

	public static class Extensions
	{
		/// <summary>Java's Map.get: null when the key is missing.</summary>
		public static V Get<K, V>(this IDictionary<K, V> d, K key)
		{
			V v;
			return key != null && d.TryGetValue(key, out v) ? v : default(V);
		}

		/// <summary>Java's Map.put: the value that stood under the key before, or null.</summary>
		public static V Put<K, V>(this IDictionary<K, V> d, K key, V value)
		{
			V old = Get(d, key);
			d[key] = value;
			return old;
		}

		public static void AddItem<T>(this IList<T> list, T item)
		{
			list.Add(item);
		}

		/// <summary>Java's String.split: a regular expression, trailing empty strings dropped.</summary>
		public static string[] Split(this string s, string regex)
		{
			List<string> parts = new List<string>(Regex.Split(s, regex));
			while (parts.Count > 1 && parts[parts.Count - 1].Length == 0)
			{
				parts.RemoveAt(parts.Count - 1);
			}
			return parts.ToArray();
		}
	}
}
