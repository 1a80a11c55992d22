using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using VALMEBEX.Server.Utilities;

namespace VALMEBEX
{
    /// <summary>
    /// Builds compiled invokers for reflected methods.
    /// </summary>
    public static class DynamicCalls
    {
        /// <summary>
        /// Gets a delegate that calls the method with a target and an argument array. Exceptions
        /// thrown by the method reach the caller unwrapped.
        /// </summary>
        public static FastInvokeHandler GetMethodInvoker(MethodInfo methodInfo)
        {
            var target = Expression.Parameter(typeof(object), "target");
            var parameters = Expression.Parameter(typeof(object[]), "parameters");
            var arguments = methodInfo.GetParameters().Select((p, i) =>
                (Expression)Expression.Convert(Expression.ArrayIndex(parameters, Expression.Constant(i)), p.ParameterType));
            var instance = methodInfo.IsStatic ? null : Expression.Convert(target, methodInfo.DeclaringType);
            Expression call = Expression.Call(instance, methodInfo, arguments);
            call = methodInfo.ReturnType == typeof(void)
                ? (Expression)Expression.Block(call, Expression.Constant(null))
                : Expression.Convert(call, typeof(object));
            return Expression.Lambda<FastInvokeHandler>(call, target, parameters).Compile();
        }
    }

    /// <summary>
    /// Extensions for reflected methods.
    /// </summary>
    public static class MethodInfoExtensions
    {
        /// <summary>
        /// Gets whether two method infos name the same method, whatever type they were reflected from.
        /// </summary>
        public static bool IsEquivalent(this MethodInfo a, MethodInfo b)
        {
            return a.Module == b.Module && a.MetadataToken == b.MetadataToken;
        }
    }
}
