// Stand-in for the machine framework's logging (Aurora.Api): writes one line a call to the console.
using System;
using System.Reflection;

namespace Aurora.Api
{
    public class Logger
    {
        private readonly string _name;

        public Logger(string name)
        {
            _name = name;
        }

        public void I(string message, string funcName) => Write("I", message, funcName);

        public void FuncI(string message, string funcName) => Write("I", message, funcName);

        public void FuncE(string message, string funcName) => Write("E", message, funcName);

        private void Write(string level, string message, string funcName)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {_name} {funcName}: {message}");
        }
    }

    public static class VersionChecker
    {
        private static Logger _Logger = new Logger(nameof(VersionChecker));

        public static void Print(AssemblyName assemblyName)
        {
            _Logger.I($"{assemblyName.Name} {assemblyName.Version}", nameof(Print));
        }
    }
}
