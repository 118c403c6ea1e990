// Stand-in for Windows' regsvr32: `regsvr32 [/s] <file>` loads the file and calls its DllRegisterServer.
namespace Regsvr32
{
    using System.Reflection;

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Arguments before the last, such as /u, are ignored, unlike regsvr32.
            foreach (System.Type type in Assembly.LoadFrom(args[args.Length - 1]).GetExportedTypes())
            {
                MethodInfo register = type.GetMethod("DllRegisterServer", BindingFlags.Public | BindingFlags.Static);
                if (register != null)
                {
                    return (int)register.Invoke(null, null);
                }
            }

            return 1;
        }
    }
}
