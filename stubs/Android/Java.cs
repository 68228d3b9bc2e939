// Stand-in for the Java classes that Xamarin.Android binds: the object base, reflection, file
// descriptors, I/O errors and UUIDs, as far as the app uses them.
using System;
using System.Linq;
using System.Reflection;

namespace Java.Lang
{
    /// <summary>Base of every bound Java object.</summary>
    public class Object : Android.Runtime.IJavaObject
    {
    }

    /// <summary>A Java class: here the .NET type it binds.</summary>
    public sealed class Class : Object
    {
        readonly Type type;

        Class(Type type)
        {
            this.type = type;
        }

        public static Class FromType(Type type)
        {
            return new Class(type);
        }

        /// <summary>Finds a method by its Java (camelCase) name and parameter classes.</summary>
        public Reflect.Method GetDeclaredMethod(string name, params Class[] parameterTypes)
        {
            Type[] types = parameterTypes.Select(c => c.type).ToArray();
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)
                    && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(types));
            if (method == null)
                throw new NoSuchMethodException(name);
            return new Reflect.Method(method);
        }
    }

    public class NoSuchMethodException : System.Exception
    {
        public NoSuchMethodException(string message) : base(message)
        {
        }
    }

    public class IllegalStateException : InvalidOperationException
    {
        public IllegalStateException(string message) : base(message)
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

        public Java.Lang.Object Invoke(Java.Lang.Object receiver, params Java.Lang.Object[] args)
        {
            return (Java.Lang.Object)method.Invoke(receiver, args);
        }
    }
}

namespace Java.IO
{
    /// <summary>An open file; here the path of the file it stands for.</summary>
    public sealed class FileDescriptor : Java.Lang.Object
    {
        internal FileDescriptor(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }

    public class IOException : System.IO.IOException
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
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid value;

        UUID(Guid value)
        {
            this.value = value;
        }

        public static UUID FromString(string name)
        {
            return new UUID(Guid.Parse(name));
        }

        public override bool Equals(object obj)
        {
            return obj is UUID other && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }
}

namespace Java.Security
{
    /// <summary>Only named by a using in the app; a digest it never creates.</summary>
    public abstract class MessageDigest : Java.Lang.Object
    {
    }
}
