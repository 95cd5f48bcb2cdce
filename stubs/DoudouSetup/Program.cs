// Stand-in for the Doudou installer that the API stand-in offers for download.
// Given "/S /D=<dir>" it creates dir, writes a placeholder Doudou.exe there and registers the
// app's Uninstall entry under HKEY_LOCAL_MACHINE; without /D= it exits with 1.
using Microsoft.Win32;
using System.IO;

namespace DoudouSetup
{
    static class Program
    {
        static int Main(string[] args)
        {
            string commandLine = string.Join(" ", args);
            int at = commandLine.IndexOf("/D=");
            if (at < 0)
            {
                return 1;
            }
            string dir = commandLine.Substring(at + 3);
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "Doudou.exe");
            File.WriteAllText(exe, "placeholder for the Doudou game companion");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Doudou"))
            {
                key.SetValue("DisplayName", "逗逗游戏伙伴");
                key.SetValue("DisplayIcon", exe);
            }
            return 0;
        }
    }
}
