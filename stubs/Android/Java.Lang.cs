// Stand-in for the Android platform (Mono.Android): Java.Lang object model, boxes, runnables, processes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Android.Runtime;

namespace Java.Lang
{
    public class Object : IJavaObject
    {
        public Object() { }
        /// <summary>
        /// The handle and ownership are ignored, since no Java peer exists here; Mono.Android wraps
        /// that handle.
        /// </summary>
        public Object(IntPtr handle, JniHandleOwnership transfer) { }
        public Class Class => new Class(GetType());
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
        // No Java runtime keeps peers here: nothing to unregister.
        public void UnregisterFromRuntime() { }

        // Wraps a plain .NET value the way Java boxes it; Java objects pass through.
        public static Object From(object v) => v switch
        {
            null => null,
            Object o => o,
            int i => new Integer(i),
            long l => new Long(l),
            bool b => b ? Boolean.True : Boolean.False,
            double d => new Double(d),
            float f => new Float(f),
            string s => new String(s),
            _ => new Boxed(v)
        };
        // The .NET value inside a box (or the object itself).
        public static object Unwrap(Object o) => o is IBox b ? b.Value : o;

        public static implicit operator Object(int v) => From(v);
        public static implicit operator Object(bool v) => From(v);
        public static implicit operator Object(string v) => From(v);
        // Unboxing, as Java does: null throws, a box converts its number.
        public static explicit operator int(Object o) => Convert.ToInt32(((IBox)o).Value);
        public static explicit operator byte[](Object o) => o == null ? null : (byte[])((IBox)o).Value;
    }

    internal interface IBox { object Value { get; } }

    public abstract class Box<T> : Object, IBox
    {
        protected readonly T V;
        protected Box(T v) { V = v; }
        object IBox.Value => V;
        /// <summary>
        /// Here a whole Double or Float prints without a fraction, 1.0 giving "1", where Java
        /// prints "1.0".
        /// </summary>
        public override string ToString() => Convert.ToString(V, CultureInfo.InvariantCulture);
        public override bool Equals(object o) => o is Box<T> b && Equals(b.V, V);
        public override int GetHashCode() => V?.GetHashCode() ?? 0;
    }

    internal sealed class Boxed : Box<object> { public Boxed(object v) : base(v) { } }

    public sealed class Integer : Box<int>
    {
        public Integer(int v) : base(v) { }
    }

    public sealed class Long : Box<long>
    {
        public Long(long v) : base(v) { }
        public long LongValue() => V;
    }

    public sealed class Double : Box<double>
    {
        public Double(double v) : base(v) { }
    }

    public sealed class Float : Box<float>
    {
        public Float(float v) : base(v) { }
    }

    public sealed class Boolean : Box<bool>
    {
        public static readonly Boolean True = new Boolean(true), False = new Boolean(false);
        private Boolean(bool v) : base(v) { }
        public override string ToString() => V ? "true" : "false";
    }

    public sealed class String : Box<string>
    {
        public String(string v) : base(v) { }
        public override string ToString() => V;

        // java.lang.String.format for the conversions %d %s %x %X %f %% with flags 0 - and width/precision.
        public static string Format(string format, params Object[] args)
        {
            int n = 0;
            return Regex.Replace(format, @"%([-0]*)(\d*)(?:\.(\d+))?([dsxXf%n])", m =>
            {
                char c = m.Groups[4].Value[0];
                if (c == '%') return "%";
                if (c == 'n') return "\n";
                // Too few arguments throw IndexOutOfRangeException here, where Java throws
                // MissingFormatArgumentException.
                object a = Unwrap(args[n++]);
                // Every number is widened to long first, so %x of an Integer -1 gives
                // ffffffffffffffff here, where Java gives ffffffff.
                string s = c switch
                {
                    'd' => Convert.ToInt64(a).ToString(CultureInfo.InvariantCulture),
                    'x' => Convert.ToInt64(a).ToString("x"),
                    'X' => Convert.ToInt64(a).ToString("X"),
                    'f' => Convert.ToDouble(a).ToString("F" + (m.Groups[3].Value == "" ? "6" : m.Groups[3].Value), CultureInfo.InvariantCulture),
                    _ => a?.ToString() ?? "null"
                };
                int w = m.Groups[2].Value == "" ? 0 : int.Parse(m.Groups[2].Value);
                string fl = m.Groups[1].Value;
                // Zeros pad in front of the sign here, so %05d of -42 gives "00-42" where Java
                // gives "-0042". Also, '-' with '0' gives left alignment here, where Java throws.
                return fl.Contains('-') ? s.PadRight(w) : s.PadLeft(w, fl.Contains('0') ? '0' : ' ');
            });
        }
    }

    public class Throwable : System.Exception, IJavaObject
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception inner) : base(message, inner) { }
        public void Dispose() { }
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
        public Exception(string message, System.Exception inner) : base(message, inner) { }
    }

    public interface IRunnable : IJavaObject
    {
        void Run();
    }

    public class Runnable : Object, IRunnable
    {
        private readonly Action _action;
        public Runnable(Action action) { _action = action; }
        public virtual void Run() => _action?.Invoke();
    }

    public static class JavaSystem
    {
        internal static readonly List<string> Libraries = new List<string>();

        // No native Android library exists here: the name is recorded.
        public static void LoadLibrary(string name) { lock (Libraries) Libraries.Add(name); }
    }
}

namespace Java.Lang
{
    public class RuntimeException : Exception
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
    }

    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }
}

namespace Java.Lang
{
    public sealed class Runtime : Object
    {
        private static readonly Runtime Instance = new Runtime();
        public static Runtime GetRuntime() => Instance;

        // Runs the command on this machine (split on white space, as Java does); its output is kept off the host's stdout.
        public Process Exec(string command)
        {
            // An empty or blank command throws IndexOutOfRangeException at parts[0] here, where
            // Java throws IllegalArgumentException.
            var parts = command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var psi = new System.Diagnostics.ProcessStartInfo(parts[0]) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            for (int i = 1; i < parts.Length; i++) psi.ArgumentList.Add(parts[i]);
            try { return new Process(System.Diagnostics.Process.Start(psi)); }
            catch (System.ComponentModel.Win32Exception e) { throw new Java.IO.IOException(parts[0] + " did not start: " + e.Message); }
        }
    }

    public sealed class Process : Object
    {
        private readonly System.Diagnostics.Process _p;
        internal Process(System.Diagnostics.Process p) { _p = p; }
        public int WaitFor() { _p.WaitForExit(); return _p.ExitCode; }
    }
}

namespace Java.Lang
{
    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message) { }
    }
}

namespace Java.Lang
{
    public sealed class Class : Object
    {
        private readonly Type _t;
        internal Class(Type t) { _t = t; }
        // The Java package of a managed class: its namespace in lower case.
        public Package Package => new Package((_t.Namespace ?? "").ToLowerInvariant());
    }

    public sealed class Package : Object
    {
        internal Package(string name) { Name = name; }
        public string Name { get; }
    }
}
