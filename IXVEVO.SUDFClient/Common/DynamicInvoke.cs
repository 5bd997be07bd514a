/*
 * Loads an assembly from a file path, finds a type by name and calls a public method on it by
 * reflection, either statically or on a new instance. It can block until a returned Task finishes.
 */
using System;
using System.Reflection;

namespace IXVEVO.SUDFClient.Common
{
    /// <summary>
    /// Calls a method of a type in an assembly loaded at run time.
    /// </summary>
    internal static class DynamicInvoke
    {
        internal static void Invoke(string assemblyPath, string typeName, string methodName, object[] args, object[] ctorArgs, bool isStatic, bool wait)
        {
            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("[Invoke]" + assemblyPath + ": " + typeName + "." + methodName, DebugLog.IndentType.None);
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            // Passing true makes a missing type throw. None of the failures here are caught, so
            // they reach the caller.
            Type type = assembly.GetType(typeName, true);
            object instance = isStatic ? null : Activator.CreateInstance(type, ctorArgs);
            object result = type.GetMethod(methodName).Invoke(instance, args);
            if (wait && result is System.Threading.Tasks.Task task)
            {
                task.Wait();
            }
        }
    }
}
