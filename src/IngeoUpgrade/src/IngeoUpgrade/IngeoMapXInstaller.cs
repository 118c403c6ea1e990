/*
 * Checks that a version-4 installation of the host application is present, is new enough and has a
 * usable ActiveX control registered, then rewrites one setting in a database engine configuration
 * file. Install is the entry point: it reads the install root from the registry into ingeoRoot,
 * sets source to the installer's own folder, rejects missing or too-old installs, and then calls
 * SetupMapx and FixConfig in that order. The UpgradeXxx helpers copy ".deploy" files from
 * source\IngeoUpdate over the installed files and log each step to ingeoUpgradeInfoForm. They rely
 * on ingeoRoot and source, which are only set inside Install.
 */
namespace IngeoUpgrade
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Win32;

    [RunInstaller(true)]
    [DesignTimeVisible(false)]
    [System.Reflection.Obfuscation(ApplyToMembers=false, Feature="renaming")]
    public sealed class IngeoMapXInstaller : Installer
    {
        private const string MIN_INGEO_VERSION = "4.4.5.0";
        private const string ERROR_MAPX_VERSION = "4.4.0.242";

        /// <summary>
        /// Collects one short progress line from each UpgradeXxx step.
        /// </summary>
        IngeoUpgradeInfoForm ingeoUpgradeInfoForm = new IngeoUpgradeInfoForm();
        CheckForm checkForm = new CheckForm();

        /// <summary>
        /// Install root folder read from the registry in Install; every path under the installation
        /// is built from it.
        /// </summary>
        string ingeoRoot;
        /// <summary>
        /// Folder holding the executing assembly; the UpgradeXxx helpers expect an IngeoUpdate
        /// subfolder with the ".deploy" copies here.
        /// </summary>
        string source;

        /// <summary>
        /// Per-process wait used by CloseProccesses after each Kill; with three processes the worst
        /// case is 90 seconds.
        /// </summary>
        private const int MillisecondsToWait = 30000;


        /// <summary>
        /// P/Invoke binding to the control's standard COM self-registration export; Windows loads
        /// the library by file name on the first call, not at class load.
        /// </summary>
        [DllImport("ingeomapx.ocx", EntryPoint = "DllRegisterServer")]
        private extern static long DllRegisterServer();

        [DllImport("ingeomapx.ocx", EntryPoint = "DllUnregisterServer")]
        private extern static long DllUnregisterServer();

        public IngeoMapXInstaller()
        {
        }

        private void InitializeComponent()
        {
        }
        public override void Install(IDictionary stateSaver)
        {
            // The base Installer runs first, so any nested installers have finished before the
            // checks below can throw and abort the install.
            base.Install(stateSaver);

            // Registry.GetValue gives null when the key or value is missing, and the "as string"
            // cast also gives null for a non-string value, so both cases land in the throw below.
            ingeoRoot = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Integro\Ingeo\Install", "RootFolder", null) as string;
            if (ingeoRoot == null)
            {
                throw new Exception("ГИС Ингео не установлена.");
            }

            if (!Directory.Exists(ingeoRoot))
            {
                throw new Exception(String.Format("Не найдена папка '{0}'.", ingeoRoot));
            }

            string ingeoPath = Path.Combine(ingeoRoot, "Ingeo.exe");
            if (!File.Exists(ingeoPath))
            {
                throw new Exception(String.Format("Не найден файл '{0}'.", ingeoPath));
            }

            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(ingeoPath);

            // Only the major file version is checked here; minor, build and private parts are left
            // to IsFileVersionOlder below.
            if (versionInfo.FileMajorPart != 4)
            {
                throw new Exception("Установлена ГИС Ингео не версии 4.");
            }

            source = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (IsFileVersionOlder(versionInfo, MIN_INGEO_VERSION))
            {
                throw new Exception(String.Format("Установлена ГИС Ингео версии {0}. Для работы программы Sydatra ГеоКадастр необходима версия ГИС Ингео не ниже {1}. " +
                      "Обновите ГИС Ингео до нужной версии. Для этого перейдите на сайт разработчика ГИС Ингео - ЦСИ Интегро (integro.ru) и/или свяжитесь с ними для получения обновления ГИС Ингео.", versionInfo.FileVersion.ToString(), MIN_INGEO_VERSION));
            }

            // SetupMapx runs before FixConfig, so a control registration failure stops the install
            // before the config file is touched.
            SetupMapx();
            FixConfig();
        }

        /// <summary>
        /// Returns true when the file version is strictly greater than the dotted string, comparing
        /// major, minor, build and private parts in that order; equal versions give false.
        /// </summary>
        private bool IsFileVersionNewer(FileVersionInfo version, string version1)
        {
            // The reference string must have exactly four dot-separated parts: "4.4.5" gives an
            // ArgumentException, and a non-numeric part makes int.Parse throw a FormatException.
            string[] parts = version1.Split(new char[] { '.' });
            if (parts.Length != 4)
            {
                throw new ArgumentException("Неправильный формат версии.");
            }
            else
            {
                int majorPart1 = int.Parse(parts[0]);
                int minorPart1 = int.Parse(parts[1]);
                int BuildPart1 = int.Parse(parts[2]);
                int PrivatePart1 = int.Parse(parts[3]);

                if (version.FileMajorPart > majorPart1 ||
                    (version.FileMajorPart == majorPart1 && version.FileMinorPart > minorPart1) ||
                    (version.FileMajorPart == majorPart1 && version.FileMinorPart == minorPart1 && version.FileBuildPart > BuildPart1) ||
                    (version.FileMajorPart == majorPart1 && version.FileMinorPart == minorPart1 && version.FileBuildPart == BuildPart1 && version.FilePrivatePart > PrivatePart1))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        private bool IsFileVersionOlder(FileVersionInfo version, string version1)
        {
            string[] parts = version1.Split(new char[] { '.' });
            if (parts.Length != 4)
            {
                throw new ArgumentException("Неправильный формат версии.");
            }
            else
            {
                int majorPart1 = int.Parse(parts[0]);
                int minorPart1 = int.Parse(parts[1]);
                int BuildPart1 = int.Parse(parts[2]);
                int PrivatePart1 = int.Parse(parts[3]);

                if (version.FileMajorPart < majorPart1 ||
                    (version.FileMajorPart == majorPart1 && version.FileMinorPart < minorPart1) ||
                    (version.FileMajorPart == majorPart1 && version.FileMinorPart == minorPart1 && version.FileBuildPart < BuildPart1) ||
                    (version.FileMajorPart == majorPart1 && version.FileMinorPart == minorPart1 && version.FileBuildPart == BuildPart1 && version.FilePrivatePart < PrivatePart1))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        private void SetupMapx()
        {
            // This path is the copy that gets registered when registration is needed.
            string mapxPath = Path.Combine(ingeoRoot, "ingeomapx.ocx");

            if (File.Exists(mapxPath))
            {
                FileVersionInfo mapxVersionInfo = FileVersionInfo.GetVersionInfo(mapxPath);
                // A control with the known-bad version in the install root stops the install
                // before any registration is attempted.
                if (mapxVersionInfo.FileVersion == ERROR_MAPX_VERSION)
                {
                    throw new InstallException(String.Format("Не удалось зарегистрировать ingeomapx.ocx. Версия {0} ingeomapx.ocx является ошибочной. " +
                        "Пожалуйста, обратитесь к фирме Интегро за корректной версией (на сайт integro.ru), либо свяжитесь с нами для решения проблемы.", ERROR_MAPX_VERSION));
                }
            }

            // Reads the default value of the ProgID's Clsid key; a null result means the control
            // is not registered under this ProgID.
            string clsid = Registry.GetValue(@"HKEY_CLASSES_ROOT\IngeoMapX.IngeoMapXControl\Clsid", null, null) as string;
            if (clsid == null)
            {
                RegMapX(mapxPath);
            }
            else
            {
                // Looks up the file currently registered as the in-process server for that CLSID,
                // so its version can be compared rather than the version of the file in the
                // install root.
                string mapxOld = Registry.GetValue(string.Format(@"HKEY_CLASSES_ROOT\CLSID\{0}\InprocServer32", clsid), null, null) as string;

                FileVersionInfo versionInfoOld = FileVersionInfo.GetVersionInfo(mapxOld);

                // Re-registration happens only when the registered server is below
                // MIN_INGEO_VERSION; a newer or equal server stays in place.
                if (IsFileVersionOlder(versionInfoOld, MIN_INGEO_VERSION))
                {
                    RegMapX(mapxPath);
                }
            }

            // The CLSID is read again because RegMapX does not report success; a ProgID that is
            // still missing after registration is treated as failure.
            clsid = Registry.GetValue(@"HKEY_CLASSES_ROOT\IngeoMapX.IngeoMapXControl\Clsid", null, null) as string;
            if (clsid == null)
            {
                throw new InstallException(
                    String.Format("Не удалось зарегистрировать ingeomapx.ocx. Обратитесь к разработчику программы.", MIN_INGEO_VERSION));
            }
        }

        /// <summary>
        /// Runs regsvr32 silently on the given file; the quotes around the path keep folders with
        /// spaces intact.
        /// </summary>
        private void RegMapX(string path)
        {
            if (!File.Exists(path))
            {
                throw new InstallException("Не найден файл ingeomapx.ocx. Переустановите ГИС Ингео.");
            }

            Process p = new Process();
            p.StartInfo.FileName = "regsvr32";
            p.StartInfo.Arguments = "/s \"" + path + "\"";
            p.StartInfo.UseShellExecute = true;
            p.Start();
            // Waits a fixed 5 seconds and does not read the exit code; a process still running by
            // then is closed and killed, and the result is judged only by the registry check in
            // SetupMapx.
            Thread.Sleep(5000);
            if (!p.HasExited)
            {
                p.CloseMainWindow();
                p.Kill();
            }
        }

        /// <summary>
        /// If the registry names an existing config file, finds the value stored after the "NET
        /// DIR" key and changes it from "C:\" to "C:\NET\", creating that folder first.
        /// </summary>
        private void FixConfig()
        {
            string config1path = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Borland\Database Engine", "CONFIGFILE01", null) as string;
            if (config1path != null)
            {
                if (File.Exists(config1path))
                {
                    byte[] buff = File.ReadAllBytes(config1path);
                    string sequence = "NET DIR";
                    int start = IndexOf(buff, sequence, 0);
                    // Skips the seven key characters plus three more bytes to reach the first byte
                    // of the value; the value ends at the next NUL byte.
                    start += sequence.Length + 3;
                    int end = IndexOf(buff, "\0", start);
                    // windows-1251 uses one byte per character, so netdir.Length equals the
                    // value's byte count, and the size arithmetic below works in bytes.
                    Encoding enc = Encoding.GetEncoding("windows-1251");
                    string netdir = enc.GetString(buff, start, (end - start));
                    if (String.Compare(netdir, "C:\\", true) == 0)
                    {
                        string newdir = "C:\\NET\\";
                        Directory.CreateDirectory(newdir);
                        // Example: replacing a 3-character "C:\" with the 7-character "C:\NET\"
                        // makes the new buffer 4 bytes longer than the old one.
                        byte[] newbuff = new byte[buff.Length - netdir.Length + newdir.Length];
                        Array.Copy(buff, 0, newbuff, 0, start);
                        Array.Copy(enc.GetBytes(newdir), 0, newbuff, start, newdir.Length);
                        // Copies the tail starting at the terminating NUL, so the new value is
                        // still NUL-terminated and the bytes after it keep their order.
                        Array.Copy(buff, end, newbuff, start + newdir.Length, buff.Length - end);
                        File.WriteAllBytes(config1path, newbuff);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at once for an empty array, without asking. Otherwise it asks the user;
        /// "No" returns false, and "Yes" kills each process and returns false as soon as one does
        /// not exit within MillisecondsToWait.
        /// </summary>
        private bool CloseProccesses(Process[] processes, string processName)
        {
            if (processes.Length > 0)
            {
                if (MessageBox.Show(String.Format("Найдено {0} запущенных процессов {1}. Закрыть их?\n\nДа - попытаться закрыть\nНет - установка будет прервана", processes.Length, processName), "Вопрос", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    foreach (Process p in processes)
                    {
                        p.Kill();
                        if (!p.WaitForExit(MillisecondsToWait))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each byte is compared with the UTF-16 code of the matching char, so only single-byte
        /// ASCII patterns match. Returns the index of the first byte of the first match at or after
        /// start, or -1. Example: for "xNET DIR" and "NET DIR", the match completes at i = 7,
        /// giving 7 - 7 + 1 = 1.
        /// </summary>
        private int IndexOf(byte[] array, string line, int start)
        {
            int length = line.Length;
            int count = 0;
            for (int i = start; i < array.Length; ++i)
            {
                if (array[i] == line[count])
                {
                    ++count;
                    if (count == length)
                    {
                        return i - length + 1;
                    }
                }
                else
                {
                    count = 0;
                }
            }

            return -1;
        }

        private void UpgradeIngeo()
        {
            // The process name is given without the ".exe" extension; any running instance stops
            // the upgrade before Ingeo.exe is overwritten.
            Process[] processes = Process.GetProcessesByName("InGeo");

            if (processes.Length > 0)
            {
                throw new Exception("Запущена ГИС Ингео. Для продолжения установки закройте все запущенные приложения ГИС Ингео и запустите установку заново.");
            }

            string ingeoPath = Path.Combine(ingeoRoot, "Ingeo.exe");

            // Overwrites the installed executable with the deployed copy; true allows replacing
            // the existing file.
            File.Copy(Path.Combine(source, @"IngeoUpdate\Ingeo.exe.deploy"), ingeoPath, true);
            ingeoUpgradeInfoForm.Add(@"Скопировано Ingeo.exe");

            Process ingeoProcess = new Process();
            ingeoProcess.StartInfo.FileName = ingeoPath;
            ingeoProcess.StartInfo.Arguments = @"/regserver";
            ingeoProcess.StartInfo.UseShellExecute = true;
            // Runs the new executable with /regserver and waits with no timeout for it to finish
            // registering.
            ingeoProcess.Start();
            ingeoProcess.WaitForExit();
            ingeoUpgradeInfoForm.Add(@"Зарегистрировано Ingeo.exe");
        }

        private void UpgradeIngeoMapX()
        {
            // This copy goes to the Windows system directory, not the install root.
            string ingeomapxPath = Path.Combine(Environment.SystemDirectory, @"IngeoMapX.ocx");
            string ingeomapxDeployPath = Path.Combine(source, @"IngeoUpdate\IngeoMapX.ocx.deploy");

            try
            {
                File.Copy(ingeomapxDeployPath, ingeomapxPath, true);
                ingeoUpgradeInfoForm.Add(@"Скопировано IngeoMapX.ocx");
            }
            catch (Exception e)
            {
                ingeoUpgradeInfoForm.Add(@"Ошибка копирования IngeoMapX.ocx");
                // The original exception is rewrapped with both paths and its message, so the user
                // sees where the copy failed.
                throw new Exception(string.Format("Ошибка при копировании ingeomapx.ocx:\nиз {0}\nв {1}.\n\n{2}.\n\nПопробуйте перезагрузить компьютер и установить программу заново.", ingeomapxDeployPath, ingeomapxPath, e.Message));
            }

            try
            {
                // Registers through the imported export, so the library loaded is the one Windows
                // finds by the name "ingeomapx.ocx", not necessarily the file just copied.
                DllRegisterServer();
                ingeoUpgradeInfoForm.Add(@"Зарегистрировано IngeoMapX.ocx");
            }
            catch (Exception e)
            {
                ingeoUpgradeInfoForm.Add(@"Ошибка регистрации IngeoMapX.ocx");
                throw new Exception(string.Format("Ошибка при регистрации ingeomapx.ocx:\n\n{0}", e.Message));
            }
        }

        private void UpgradeIngeoSrvInd()
        {
            // Each of the remaining helpers replaces a component only if it is already installed,
            // so absent server tools stay absent.
            string ingeosrvindPath = Path.Combine(ingeoRoot, @"IngeoSrvInd.exe");

            if (File.Exists(ingeosrvindPath))
            {
                File.Copy(Path.Combine(source, @"IngeoUpdate\IngeoSrvInd.exe.deploy"), ingeosrvindPath, true);
                ingeoUpgradeInfoForm.Add(@"Скопировано IngeoSrvInd.exe");
            }
        }

        private void UpgradeIngeoServerAdmin()
        {
            string file = Path.Combine(ingeoRoot, @"IngeoServerAdmin.exe");

            if (File.Exists(file))
            {
                File.Copy(Path.Combine(source, @"IngeoUpdate\IngeoServerAdmin.exe.deploy"), file, true);
                ingeoUpgradeInfoForm.Add(@"Скопировано IngeoServerAdmin.exe");
            }
        }

        private void UpgradeIngeoSrv()
        {
            string file = Path.Combine(ingeoRoot, @"IngeoSrv.exe");

            if (File.Exists(file))
            {
                File.Copy(Path.Combine(source, @"IngeoUpdate\IngeoSrv.exe.deploy"), file, true);
                ingeoUpgradeInfoForm.Add(@"Скопировано IngeoSrv.exe");
            }
        }

        private void UpgradeIngeoServer()
        {
            string file = Path.Combine(ingeoRoot, @"IngeoServer.exe");

            if (File.Exists(file))
            {
                File.Copy(Path.Combine(source, @"IngeoUpdate\IngeoServer.exe.deploy"), file, true);
                ingeoUpgradeInfoForm.Add(@"Скопировано IngeoServer.exe");
            }
        }
    }
}
