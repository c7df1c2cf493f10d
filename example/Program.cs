/*
 * Acts as a command-line COM client: it finds the type with ProgId "ComInterOpClass" in the
 * assembly that defines iInterface and creates it. It then looks up the iInterface member named by
 * the first argument, converts the remaining arguments to that member's parameter types, invokes
 * it and prints the result.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ComInterOpExample
{
    // Plays the COM client: creates the class by its ProgId and calls one member of iInterface by name.
    // Usage: Example.exe MEMBER [ARG ...]
    class Program
    {
        static void Main(string[] args)
        {
            // Like CreateObject("ComInterOpClass")
            Type type = typeof(iInterface).Assembly.GetTypes()
                .First(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false)
                    .Any(a => ((ProgIdAttribute)a).Value == "ComInterOpClass"));
            object instance = Activator.CreateInstance(type);

            // GetMethod matches by name only, so an overloaded name throws AmbiguousMatchException
            // and an unknown name gives null.
            MethodInfo method = typeof(iInterface).GetMethod(args[0]);
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // A missing trailing argument is passed as null
                string arg = i + 1 < args.Length ? args[i + 1] : null;
                // Each argument is converted by the parameter's type: "7" becomes 7 for int, "a,b"
                // becomes {"a","b"} for string[], and anything else stays a string.
                if (arg == null)
                    values[i] = null;
                else if (parameters[i].ParameterType == typeof(int))
                    values[i] = int.Parse(arg);
                else if (parameters[i].ParameterType == typeof(string[]))
                    values[i] = arg.Split(',');
                else
                    values[i] = arg;
            }

            object result = method.Invoke(instance, values);
            // A string[] result prints one element per line; any other result prints through
            // ToString, and a null result prints an empty line.
            if (result is string[])
            {
                foreach (string line in (string[])result)
                    Console.WriteLine(line);
            }
            else
            {
                Console.WriteLine(result);
            }
        }
    }
}
