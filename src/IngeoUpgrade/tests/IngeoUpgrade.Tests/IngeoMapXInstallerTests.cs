/*
 * Tests IngeoMapXInstaller.Install against Mono's file-based registry, kept in a random temp
 * folder. Each test builds Ingeo.exe and ingeomapx.ocx files with chosen file versions and writes
 * registry values. It then runs Install and checks the exception message, the rewritten BDE config
 * bytes or the path recorded for the MapX CLSID. The static constructor sets the registry location
 * before any test touches Registry, and the instance constructor clears the used trees so each
 * test starts empty.
 */
namespace IngeoUpgrade.Tests
{
    using System;
    using System.Collections;
    using System.Configuration.Install;
    using System.IO;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Text;
    using Microsoft.Win32;
    using Xunit;

    // One class: the tests share Mono's file registry, so they never run in parallel.
    public class IngeoMapXInstallerTests
    {
        private const string IngeoKey = @"Software\Integro\Ingeo\Install";
        private const string Clsid = "{11111111-2222-3333-4444-555555555555}";
        /// <summary>
        /// Temp holds the registry files, the built files and the configs for the whole run.
        /// </summary>
        private static readonly string Temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        static IngeoMapXInstallerTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
        }

        public IngeoMapXInstallerTests()
        {
            // xUnit builds a new instance for each test, so these deletions run before every test;
            // passing false means an absent key throws nothing.
            Registry.LocalMachine.DeleteSubKeyTree("Software", false);
            Registry.ClassesRoot.DeleteSubKeyTree("IngeoMapX.IngeoMapXControl", false);
            Registry.ClassesRoot.DeleteSubKeyTree("CLSID", false);
        }

        [Fact]
        public void InstallRefusesMissingOrOldIngeo()
        {
            // Each step adds only what the previous refusal named, so the next check is reached:
            // no RootFolder, no folder, no Ingeo.exe, major version not 4, then version below
            // 4.4.5.0.
            Assert.Equal("ГИС Ингео не установлена.", Refusal<Exception>());

            string root = Path.Combine(Temp, "Ingeo");
            Set(Registry.LocalMachine, IngeoKey, "RootFolder", root);
            Assert.Equal(String.Format("Не найдена папка '{0}'.", root), Refusal<Exception>());

            Directory.CreateDirectory(root);
            Assert.Equal(String.Format("Не найден файл '{0}'.", Path.Combine(root, "Ingeo.exe")), Refusal<Exception>());

            MakeFile(root, "Ingeo.exe", "3.9.0.0");
            Assert.Equal("Установлена ГИС Ингео не версии 4.", Refusal<Exception>());

            MakeFile(root, "Ingeo.exe", "4.4.4.9");
            Assert.StartsWith("Установлена ГИС Ингео версии 4.4.4.9. Для работы программы Sydatra ГеоКадастр необходима версия ГИС Ингео не ниже 4.4.5.0.", Refusal<Exception>());
        }

        [Fact]
        public void InstallMovesBdeNetDirOffTheDriveRoot()
        {
            InstallIngeo("BdeIngeo");
            Set(Registry.ClassesRoot, @"IngeoMapX.IngeoMapXControl\Clsid", "", Clsid);
            Set(Registry.ClassesRoot, @"CLSID\" + Clsid + @"\InprocServer32", "", MakeFile(Path.Combine(Temp, "BdeMapX"), "ingeomapx.ocx", "4.4.5.0"));
            Environment.CurrentDirectory = Temp; // where FixConfig creates the folder C:\NET\ on this system

            // A NET DIR of C:\ is expected to become C:\NET\, while D:\BDE\ is expected to stay as
            // it is.
            string config = Config("RootNetDir.cfg", "C:\\");
            Install();
            Assert.Equal(BdeConfig("C:\\NET\\"), File.ReadAllBytes(config));

            config = Config("OtherNetDir.cfg", "D:\\BDE\\");
            Install();
            Assert.Equal(BdeConfig("D:\\BDE\\"), File.ReadAllBytes(config));
        }

        [Fact]
        public void InstallRegistersIngeoMapXThroughRegsvr32()
        {
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../../../stubs"));
            // PATH is joined with ':' as on Unix, putting the regsvr32 folder ahead of any other
            // regsvr32.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "regsvr32") + ":" + Environment.GetEnvironmentVariable("PATH"));
            string root = InstallIngeo("MapXIngeo");
            Assert.Equal("Не найден файл ingeomapx.ocx. Переустановите ГИС Ингео.", Refusal<InstallException>());

            string ocx = Path.Combine(root, "ingeomapx.ocx");
            // Once the ocx is in Ingeo's folder, Install is expected to register it, and the CLSID
            // is read back from the ProgID key.
            File.Copy(Path.Combine(stubs, "Ingeo/bin/ingeomapx.ocx"), ocx);
            Install();
            string clsid = Registry.GetValue(@"HKEY_CLASSES_ROOT\IngeoMapX.IngeoMapXControl\Clsid", null, null) as string;
            // The '>' and '<' around the path make the whole value equal ocx, not merely contain
            // it.
            Assert.Contains(">" + ocx + "<", RegisteredMapX(clsid));

            Set(Registry.ClassesRoot, @"CLSID\" + clsid + @"\InprocServer32", "", MakeFile(Path.Combine(Temp, "OldMapX"), "ingeomapx.ocx", "4.4.4.1"));
            Install();
            Assert.Contains(">" + ocx + "<", RegisteredMapX(clsid));

            MakeFile(root, "ingeomapx.ocx", "4.4.0.242");
            Assert.Contains("Версия 4.4.0.242 ingeomapx.ocx является ошибочной.", Refusal<InstallException>());
        }

        // Mono's Registry.GetValue leaves its keys open, and an open key keeps its values cached:
        // what regsvr32 wrote since is read from the registry's own file (Mono keeps key names in lower case).
        private static string RegisteredMapX(string clsid)
        {
            return File.ReadAllText(Path.Combine(Temp, "registry/ClassesRoot/clsid", clsid.ToLowerInvariant(), "inprocserver32/values.xml"));
        }

        private static void Install()
        {
            new IngeoMapXInstaller().Install(new Hashtable());
        }

        private static string Refusal<T>() where T : Exception
        {
            // Assert.Throws demands the exact type, so Refusal<Exception> fails if a subclass such
            // as InstallException is thrown.
            return Assert.Throws<T>(() => Install()).Message;
        }

        private static string InstallIngeo(string folder)
        {
            string root = Path.Combine(Temp, folder);
            MakeFile(root, "Ingeo.exe", "4.4.5.0");
            Set(Registry.LocalMachine, IngeoKey, "RootFolder", root);
            return root;
        }

        private static string Config(string name, string netDir)
        {
            string path = Path.Combine(Temp, name);
            File.WriteAllBytes(path, BdeConfig(netDir));
            // Returns the path so the test can reread the file after Install.
            Set(Registry.LocalMachine, @"Software\Borland\Database Engine", "CONFIGFILE01", path);
            return path;
        }

        // Bytes before NET DIR, three bytes, the folder, NUL, bytes after; Latin-1 keeps each char one byte.
        private static byte[] BdeConfig(string netDir)
        {
            // No char here is above U+00FF, so the byte count equals the string length; with
            // "C:\\" that is 17 + 3 + 1 + 1 + 4 = 26 bytes.
            return Encoding.GetEncoding("iso-8859-1").GetBytes("[BDE]\u00C0\u0000NET DIR\u0000\u0001\u0004" + netDir + "\u0000\u00FFrest");
        }

        private static void Set(RegistryKey root, string name, string valueName, string value)
        {
            // CreateSubKey also opens an existing key, so a second Set overwrites the value.
            using (RegistryKey key = root.CreateSubKey(name))
            {
                key.SetValue(valueName, value);
            }
        }

        // A file of the given version, as Ingeo.exe and ingeomapx.ocx carry it in their version resource.
        private static string MakeFile(string folder, string fileName, string version)
        {
            Directory.CreateDirectory(folder);
            // Save access writes a real file into folder, with the assembly named after the file
            // without its extension.
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(
                new AssemblyName(Path.GetFileNameWithoutExtension(fileName)), AssemblyBuilderAccess.Save, folder);
            builder.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }));
            builder.DefineDynamicModule(fileName, fileName);
            builder.DefineVersionInfoResource();
            builder.Save(fileName);
            return Path.Combine(folder, fileName);
        }
    }
}
