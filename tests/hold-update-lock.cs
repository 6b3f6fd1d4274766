// Test helper: holds the launcher's update mutex while the launcher runs in a second AppDomain of
// this process, since Mono shares named mutexes only within one process. Usage: hold.exe FOLDER
using System;
using System.Threading;

internal static class HoldUpdateLock {
    private static void Main(string[] args) {
        using (new Mutex(true, @"Local\PriroVo860ClientUpdate"))
            AppDomain.CreateDomain("launcher", null, new AppDomainSetup { ApplicationBase = args[0] }).ExecuteAssembly(args[0] + "/DaldeviaLauncher.exe", new[] { "--verificar-atualizacao" });
    }
}
