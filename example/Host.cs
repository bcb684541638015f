// Plays the native program's part, which is not buildable here. Reads lines "EntryPoint arg arg ..."
// (quotes group words) from standard input and calls that ApiExports entry point as a native host
// would: an sbyte* argument is an ANSI buffer made from the word, or, for "?", an output buffer
// prefilled with spaces; an int* argument is an output. Prints the return code and each output by
// its parameter name; "$name" in a later line stands for the last output of that name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

internal static unsafe class Host
{
    private static void Main()
    {
        Dictionary<string, string> outputs = new Dictionary<string, string>();
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
            if (words.Length == 0 || words[0].StartsWith("#"))
                continue;
            MethodInfo method = typeof(ApiExports).GetMethod(words[0], BindingFlags.Static | BindingFlags.NonPublic)
                ?? throw new ArgumentException("No entry point " + words[0]);
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            IntPtr[] buffers = new IntPtr[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                string word = words[i + 1].StartsWith("$") ? outputs[words[i + 1].Substring(1)] : words[i + 1];
                Type type = parameters[i].ParameterType;
                if (type == typeof(sbyte*))
                    buffers[i] = Marshal.StringToHGlobalAnsi(word == "?" ? new string(' ', 8191) : word);
                else if (type == typeof(int*))
                {
                    buffers[i] = Marshal.AllocHGlobal(sizeof(int));
                    Marshal.WriteInt32(buffers[i], 0);
                }
                else
                    arguments[i] = Convert.ChangeType(word, type);
                // Mono's reflection takes an IntPtr for a pointer parameter.
                if (type.IsPointer)
                    arguments[i] = buffers[i];
            }

            Console.WriteLine($"{words[0]}: {method.Invoke(null, arguments)}");
            for (int i = 0; i < parameters.Length; i++)
            {
                if (words[i + 1] == "?")
                {
                    outputs[parameters[i].Name] = parameters[i].ParameterType == typeof(int*) ? Marshal.ReadInt32(buffers[i]).ToString() : Marshal.PtrToStringAnsi(buffers[i]).TrimEnd(' ');
                    Console.WriteLine($"  {parameters[i].Name} = {outputs[parameters[i].Name]}");
                }
                Marshal.FreeHGlobal(buffers[i]);
            }
        }
    }
}
