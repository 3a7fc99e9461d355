// Stand-in for Xamarin.Android's Java bindings: Java.Lang (with Reflect), Java.IO, Java.Util and Java.Net.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Java.Lang
{
    /// <summary>
    /// Empty here; in Xamarin.Android, disposing releases the object's reference to its Java peer.
    /// </summary>
    public class Object : IDisposable
    {
        /// <summary>The object's Java class (reflection reaches the stand-in's own members, hidden ones too).</summary>
        public Class Class
        {
            get { return new Class(GetType()); }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public static implicit operator Object(bool value)
        {
            return new Boolean(value);
        }

        public static explicit operator bool(Object value)
        {
            return ((Boolean)value).BooleanValue();
        }
    }

    public sealed class Boolean : Object
    {
        readonly bool value;

        public Boolean(bool value)
        {
            this.value = value;
        }

        public bool BooleanValue()
        {
            return value;
        }

        public override string ToString()
        {
            return value ? "true" : "false";
        }
    }

    public sealed class Class : Object
    {
        readonly Type type;

        internal Class(Type type)
        {
            this.type = type;
        }

        public string Name
        {
            // The .NET type's full name, where Java's getName gives the Java class name such as
            // java.lang.String.
            get { return type.FullName; }
        }

        /// <summary>Finds a method by its Java name (refresh, removeBond, ...), public or hidden.</summary>
        public Reflect.Method GetMethod(string name, params Class[] parameterTypes)
        {
            int count = parameterTypes == null ? 0 : parameterTypes.Length;
            for (var t = type; t != null; t = t.BaseType)
            {
                // Matches the name ignoring case, at any visibility and up through base types, and
                // checks only the parameter count, while Java's getMethod takes public methods
                // only and matches exact parameter types.
                var method = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == count);
                if (method != null)
                {
                    return new Reflect.Method(method);
                }
            }
            throw new NoSuchMethodException(type.FullName + "." + name + " []");
        }
    }

    public class Throwable : System.Exception
    {
        public Throwable()
        {
        }

        public Throwable(string message) : base(message)
        {
        }
    }

    public class Exception : Throwable
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message)
        {
        }
    }

    public class NullPointerException : RuntimeException
    {
        public NullPointerException(string message) : base(message)
        {
        }
    }

    public class NoSuchMethodException : Exception
    {
        public NoSuchMethodException(string message) : base(message)
        {
        }
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method : Java.Lang.Object
    {
        readonly MethodInfo method;

        internal Method(MethodInfo method)
        {
            this.method = method;
        }

        public Java.Lang.Object Invoke(Java.Lang.Object obj, params Java.Lang.Object[] args)
        {
            object result;
            try
            {
                // Hidden methods run without setAccessible, where Java's invoke throws
                // IllegalAccessException for them.
                result = method.Invoke(method.IsStatic ? null : obj, args);
            }
            catch (TargetInvocationException e)
            {
                throw new InvocationTargetException(e.InnerException);
            }
            if (result is bool b)
            {
                return new Java.Lang.Boolean(b);
            }
            // A result other than a bool or a Java object comes back null, where Java boxes every
            // primitive, an int as an Integer.
            return result as Java.Lang.Object;
        }
    }

    public class InvocationTargetException : Java.Lang.Exception
    {
        /// <summary>
        /// Only the message is kept; Java's getCause gives the thrown exception itself, which this
        /// stub drops.
        /// </summary>
        public InvocationTargetException(System.Exception cause) : base(cause?.Message)
        {
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string path;

        public File(string pathname)
        {
            path = pathname;
        }

        public File(File parent, string child)
        {
            path = System.IO.Path.Combine(parent.path, child);
        }

        public string Path
        {
            get { return path; }
        }

        public string AbsolutePath
        {
            // GetFullPath also collapses . and .. segments, which Java's getAbsolutePath leaves in
            // place.
            get { return System.IO.Path.GetFullPath(path); }
        }

        public string Name
        {
            get { return System.IO.Path.GetFileName(path); }
        }

        public bool Exists()
        {
            return System.IO.File.Exists(path) || System.IO.Directory.Exists(path);
        }

        public override string ToString()
        {
            return path;
        }
    }

    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object, IComparable<UUID>
    {
        readonly long mostSigBits;
        readonly long leastSigBits;

        public UUID(long mostSigBits, long leastSigBits)
        {
            this.mostSigBits = mostSigBits;
            this.leastSigBits = leastSigBits;
        }

        public long MostSignificantBits
        {
            get { return mostSigBits; }
        }

        public long LeastSignificantBits
        {
            get { return leastSigBits; }
        }

        public static UUID FromString(string name)
        {
            var parts = name.Split('-');
            if (parts.Length != 5)
            {
                throw new Java.Lang.IllegalArgumentException("Invalid UUID string: " + name);
            }
            long most = long.Parse(parts[0], NumberStyles.HexNumber);
            most = (most << 16) | long.Parse(parts[1], NumberStyles.HexNumber);
            most = (most << 16) | long.Parse(parts[2], NumberStyles.HexNumber);
            long least = long.Parse(parts[3], NumberStyles.HexNumber);
            least = (least << 48) | long.Parse(parts[4], NumberStyles.HexNumber);
            return new UUID(most, least);
        }

        /// <summary>As Java: signed comparison of the high, then the low 64 bits.</summary>
        public int CompareTo(UUID val)
        {
            if (mostSigBits != val.mostSigBits)
            {
                return mostSigBits < val.mostSigBits ? -1 : 1;
            }
            if (leastSigBits != val.leastSigBits)
            {
                return leastSigBits < val.leastSigBits ? -1 : 1;
            }
            return 0;
        }

        public override bool Equals(object obj)
        {
            return obj is UUID u && u.mostSigBits == mostSigBits && u.leastSigBits == leastSigBits;
        }

        public override int GetHashCode()
        {
            return (mostSigBits ^ leastSigBits).GetHashCode();
        }

        public override string ToString()
        {
            string m = mostSigBits.ToString("x16");
            string l = leastSigBits.ToString("x16");
            return m.Substring(0, 8) + "-" + m.Substring(8, 4) + "-" + m.Substring(12, 4) + "-" + l.Substring(0, 4) + "-" + l.Substring(4, 12);
        }
    }

    public sealed class Locale : Java.Lang.Object
    {
        readonly string name;

        Locale(string name)
        {
            this.name = name;
        }

        /// <summary>The phone's language, from the process culture ("fr_FR"); en_US where none is set.</summary>
        public static Locale Default
        {
            get
            {
                string culture = CultureInfo.CurrentCulture.Name;
                return new Locale(string.IsNullOrEmpty(culture) ? "en_US" : culture.Replace('-', '_'));
            }
        }

        public override string ToString()
        {
            return name;
        }
    }
}

namespace Java.Net
{
    public sealed class URI : Java.Lang.Object
    {
        readonly string uri;

        public URI(string str)
        {
            // The string is kept unchecked, where Java's URI constructor throws URISyntaxException
            // on a malformed one.
            uri = str;
        }

        public override string ToString()
        {
            return uri;
        }
    }
}
