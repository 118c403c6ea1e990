// Stand-in for Ingeo.exe of ГИС Ингео 4.4.5.0 (Integro's GIS): running it records its own folder
// as HKLM\Software\Integro\Ingeo\Install RootFolder, as Ingeo's setup leaves it.
namespace Ingeo
{
    using System.IO;
    using Microsoft.Win32;

    public static class Program
    {
        public static void Main()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Integro\Ingeo\Install"))
            {
                key.SetValue("RootFolder", Path.GetDirectoryName(typeof(Program).Assembly.Location));
            }
        }
    }
}
