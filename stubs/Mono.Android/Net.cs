// Stand-in for Xamarin.Android's Android.Net (Uri) and Android.Net.Wifi (WifiManager and its multicast lock).
using System.Text;
using Android.OS;

namespace Android.Net
{
    /// <summary>A URI string, taken apart as Android's Uri does (the path comes back decoded).</summary>
    public sealed class Uri : Java.Lang.Object, IParcelable
    {
        readonly string uri;

        Uri(string uri)
        {
            this.uri = uri;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        /// <summary>file:///path, with the path encoded as Uri.fromFile does.</summary>
        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file://" + Encode(file.AbsolutePath));
        }

        /// <summary>As Uri.encode(path, "/"): letters, digits and _-!.~'()* stay, the rest is %XX of its UTF-8.</summary>
        internal static string Encode(string path)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(path))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "_-!.~'()*/".IndexOf(c) >= 0)
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }

        public string Scheme
        {
            get
            {
                int colon = uri.IndexOf(':');
                int slash = uri.IndexOf('/');
                return colon > 0 && (slash < 0 || colon < slash) ? uri.Substring(0, colon) : null;
            }
        }

        public string EncodedPath
        {
            get
            {
                string rest = SchemeSpecificPart;
                if (rest == null)
                {
                    return null;
                }
                int start = 0;
                if (rest.StartsWith("//"))
                {
                    start = rest.IndexOfAny(new[] { '/', '?', '#' }, 2);
                    if (start < 0 || rest[start] != '/')
                    {
                        return "";
                    }
                }
                else if (Scheme != null && !rest.StartsWith("/"))
                {
                    return null;
                }
                int end = rest.IndexOfAny(new[] { '?', '#' }, start);
                return end < 0 ? rest.Substring(start) : rest.Substring(start, end - start);
            }
        }

        public string Path
        {
            get
            {
                string path = EncodedPath;
                return path == null ? null : System.Uri.UnescapeDataString(path);
            }
        }

        string SchemeSpecificPart
        {
            get
            {
                string scheme = Scheme;
                string rest = scheme == null ? uri : uri.Substring(scheme.Length + 1);
                int hash = rest.IndexOf('#');
                return hash < 0 ? rest : rest.Substring(0, hash);
            }
        }

        public override string ToString()
        {
            return uri;
        }

        public override bool Equals(object obj)
        {
            return obj is Uri other && other.uri == uri;
        }

        public override int GetHashCode()
        {
            return uri.GetHashCode();
        }
    }
}

namespace Android.Net.Wifi
{
    public sealed class WifiManager : Java.Lang.Object
    {
        public MulticastLock CreateMulticastLock(string tag)
        {
            return new MulticastLock(tag);
        }

        /// <summary>Reference counted, as on Android: each Acquire needs its Release, one too many throws.</summary>
        public sealed class MulticastLock : Java.Lang.Object
        {
            readonly object gate = new object();
            readonly string tag;
            int count;

            internal MulticastLock(string tag)
            {
                this.tag = tag;
            }

            public bool IsHeld
            {
                get
                {
                    lock (gate)
                    {
                        return count > 0;
                    }
                }
            }

            public void Acquire()
            {
                lock (gate)
                {
                    // Only counts here; on Android, acquiring also asks the Wi-Fi service to pass
                    // multicast packets to the app.
                    count++;
                }
            }

            public void Release()
            {
                lock (gate)
                {
                    if (count == 0)
                    {
                        throw new Java.Lang.RuntimeException("MulticastLock under-locked " + tag);
                    }
                    count--;
                }
            }
        }
    }
}
