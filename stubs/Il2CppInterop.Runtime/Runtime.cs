// Stand-in for Il2CppInterop's runtime entry points: the raw IL2CPP API (method invocation
// through a native method-info pointer, unboxing), delegate conversion and exception bridging.
// Method-info pointers are handed out by GetMethodPointer for managed methods; objects travel as
// their Il2CppObjectBase.Pointer and are mapped back through the object registry.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static unsafe class IL2CPP
    {
        private static readonly Dictionary<IntPtr, MethodBase> Methods = new();
        private static readonly Dictionary<MethodBase, IntPtr> Pointers = new();
        private static long _nextMethod = 0x7F000000;

        /// <summary>A stable native method-info pointer for <paramref name="method" />.</summary>
        public static IntPtr GetMethodPointer(MethodBase method)
        {
            lock (Methods)
            {
                if (!Pointers.TryGetValue(method, out IntPtr pointer))
                {
                    pointer = (IntPtr)(_nextMethod += 0x10);
                    Pointers[method] = pointer;
                    Methods[pointer] = method;
                }
                return pointer;
            }
        }

        // Reference-type values are their own boxes, so their unboxed data is the object itself.
        public static IntPtr il2cpp_object_unbox(IntPtr obj) => obj;

        /// <summary>
        /// Unlike the native IL2CPP call, this finds the managed method by reflection and accepts
        /// only wrapper-object parameters, so a value-type argument yields a NotSupportedException
        /// through exc, and a result that is not a wrapper object comes back as zero.
        /// </summary>
        public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
        {
            exc = IntPtr.Zero;
            try
            {
                MethodBase target;
                lock (Methods)
                {
                    if (!Methods.TryGetValue(method, out target))
                        throw new ArgumentException($"unknown method-info pointer 0x{method.ToInt64():X}");
                }
                object instance = null;
                if (!target.IsStatic)
                    instance = Il2CppObjectBase.FromPointer(obj)
                        ?? throw new NullReferenceException("invoke on a null or dead object");
                ParameterInfo[] parameters = target.GetParameters();
                var arguments = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type type = parameters[i].ParameterType;
                    if (type.IsByRef) type = type.GetElementType();
                    if (!typeof(Il2CppObjectBase).IsAssignableFrom(type))
                        throw new NotSupportedException($"parameter {parameters[i].Name} of type {type.Name}");
                    arguments[i] = Il2CppObjectBase.FromPointer((IntPtr)param[i]);
                }
                object result = target.Invoke(instance, arguments);
                return result is Il2CppObjectBase returned ? returned.Pointer : IntPtr.Zero;
            }
            catch (Exception error)
            {
                exc = Il2CppException.Box(error is TargetInvocationException { InnerException: { } inner } ? inner : error);
                return IntPtr.Zero;
            }
        }
    }

    public class Il2CppException : Exception
    {
        private static readonly Dictionary<IntPtr, Exception> Pending = new();
        private static long _next = 0x7E000000;

        public Il2CppException(IntPtr exception) : base(Unbox(exception)?.Message ?? "IL2CPP exception",
            Unbox(exception))
        {
        }

        internal static IntPtr Box(Exception error)
        {
            lock (Pending)
            {
                var pointer = (IntPtr)(_next += 0x10);
                Pending[pointer] = error;
                return pointer;
            }
        }

        private static Exception Unbox(IntPtr exception)
        {
            lock (Pending) return Pending.TryGetValue(exception, out var error) ? error : null;
        }

        public static void RaiseExceptionIfNecessary(IntPtr returnedException)
        {
            if (returnedException == IntPtr.Zero) return;
            var raised = new Il2CppException(returnedException);
            lock (Pending) Pending.Remove(returnedException);
            throw raised;
        }
    }

    public static class DelegateSupport
    {
        /// <summary>
        /// Wraps a managed delegate in the IL2CPP delegate type, through that type's conversion
        /// operator from a managed delegate of the same signature.
        /// </summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppObjectBase
        {
            if (@delegate == null) return null;
            foreach (MethodInfo op in typeof(TIl2Cpp).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (op.Name != "op_Implicit" || op.ReturnType != typeof(TIl2Cpp)) continue;
                Type source = op.GetParameters()[0].ParameterType;
                if (!typeof(Delegate).IsAssignableFrom(source)) continue;
                Delegate converted = source.IsInstanceOfType(@delegate)
                    ? @delegate
                    : Delegate.CreateDelegate(source, @delegate.Target, @delegate.Method);
                return (TIl2Cpp)op.Invoke(null, new object[] { converted });
            }
            throw new NotSupportedException($"{typeof(TIl2Cpp).Name} has no conversion from a managed delegate");
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp(Type type)
        {
            if (!typeof(Il2CppObjectBase).IsAssignableFrom(type))
                throw new ArgumentException($"{type.Name} does not derive from an IL2CPP type");
            lock (Registered)
            {
                // A second registration throws here; Il2CppInterop returns quietly for a type it
                // has already registered, and it also builds a native class, which this stub does
                // not.
                if (!Registered.Add(type))
                    throw new InvalidOperationException($"{type.Name} is already registered in IL2CPP");
            }
        }
    }
}
