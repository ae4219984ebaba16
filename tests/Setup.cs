using System.Runtime.CompilerServices;
namespace IxsaTra.Tests;
static class Setup
{
 // Every test's data, settings and engine go to one temporary folder, set before Paths is touched.
 [ModuleInitializer] internal static void TestDir()=>Environment.SetEnvironmentVariable("IXSATRA_TEST_DIR",Path.Combine(Path.GetTempPath(),"ixsatra-tests-"+Environment.ProcessId));
}
