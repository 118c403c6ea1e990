// Stand-in for ingeomapx.ocx 4.4.5.0, the IngeoMapX ActiveX control of ГИС Ингео:
// DllRegisterServer leaves in HKCR what a registered control leaves there.
namespace IngeoMapX
{
    using Microsoft.Win32;

    public static class IngeoMapXControl
    {
        private const string Clsid = "{8A4F5C10-3E2B-4D6A-9C71-0B5E2D8F4A63}";

        public static int DllRegisterServer()
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"IngeoMapX.IngeoMapXControl\Clsid"))
            {
                key.SetValue("", Clsid);
            }

            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + Clsid + @"\InprocServer32"))
            {
                key.SetValue("", typeof(IngeoMapXControl).Assembly.Location);
            }

            return 0;
        }
    }
}
