/*
 * Compiles a property setter into a typed delegate through an expression tree; the shorter
 * overloads fix the value type, or both types, to object and reuse the two-type version.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace VALMEBEX.IceLink
{
    internal static class Reflection
    {
        public static Action<TClass, TProperty> CompilePropertySetMethod<TClass, TProperty>(MethodInfo setMethod)
        {
            // A missing setter, as on a read-only property, yields null instead of throwing.
            if (setMethod == null)
            {
                return null;
            }
            else
            {
                var targetArg = Expression.Parameter(typeof(TClass), "obj");
                var target = Expression.Convert(targetArg, setMethod.DeclaringType);
                var valueArg = Expression.Parameter(typeof(TProperty), "val");
                // Both arguments are cast to the setter's declaring type and parameter type, so
                // object works for either; a wrong runtime type throws InvalidCastException when
                // the delegate runs.
                var value = Expression.Convert(valueArg, setMethod.GetParameters()[0].ParameterType);
                var call = Expression.Call(target, setMethod, value);
                var lambda = Expression.Lambda<Action<TClass, TProperty>>(call, targetArg, valueArg);
                return lambda.Compile();
            }
        }

        public static Action<TClass, object> CompilePropertySetMethod<TClass>(MethodInfo setMethod)
        {
            return CompilePropertySetMethod<TClass, object>(setMethod);
        }

        public static Action<object, object> CompilePropertySetMethod(MethodInfo setMethod)
        {
            return CompilePropertySetMethod<object, object>(setMethod);
        }
    }
}
