// dotnet run --project example -- <Method> '<json>': calls PRIDEVIO_InterFace.<Method> with the JSON and prints the result.
using System;
using System.Reflection;
using EvteNo.BLL;

class Program
{
    static int Main(string[] args)
    {
        MethodInfo method = args.Length == 2 ? typeof(PRIDEVIO_InterFace).GetMethod(args[0], new[] { typeof(string) }) : null;
        if (method == null)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <PRIDEVIO_InterFace method> '<json>'");
            return 1;
        }
        Console.WriteLine(method.Invoke(new PRIDEVIO_InterFace(), new object[] { args[1] }));
        return 0;
    }
}
