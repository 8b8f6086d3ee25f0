/*
 * Ends every other running process that shares this process's name, along with its child
 * processes. It waits up to three seconds for each one and ignores any failure. It pauses briefly
 * before returning.
 */
using System.Diagnostics;
using System.Threading;

namespace ObtaLia.Client;

internal static class InstanceManager
{
    public static void StopOtherInstances()
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcessesByName(current.ProcessName))
            {
                using (process)
                {
                    // Skips the current process so it does not kill itself.
                    if (process.Id == current.Id) continue;
                    try
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(3000);
                    }
                    catch
                    {
                        // Eski sürecin kendisi kapanmış ya da yönetici yetkisi farklı olabilir.
                    }
                }
            }

            // Adds a short pause after the loop before control returns to the caller.
            Thread.Sleep(350);
        }
        catch
        {
            // Tek örnek yönetimi devam eden ölçümü engellememelidir.
        }
    }
}
