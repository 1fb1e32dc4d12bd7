/*
 * Loads the distribution plug-in, raises one distribution event for each GlobalSettings.Logic
 * field named in the arguments, prints the saved count after each one, then unloads and prints the
 * count again.
 */
using System;
using System.Security.Principal;
using System.Threading;
using SelraNia.Plugins.Distribution;
using SelraNia.Server.Data;
using SelraNia.Server.Logic;
namespace SelraNia.Example {
  public static class Program {
    public static void Main(string[] args) {
      Thread.CurrentPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
      DistributionPlugin plugin = new DistributionPlugin();
      plugin.OnLoad();
      // An argument that is not an exact field name, such as docLogic, makes GetField return null,
      // and the next call then throws.
      foreach (string name in args) {
        ((StandAloneLogic)typeof(GlobalSettings.Logic).GetField(name).GetValue(null)).RaiseDistribution(new DistributionEventArgs());
        Console.WriteLine("{0}: {1} saved", name, DitributionCommands.Store.Count);
      }
      plugin.OnUnload();
      Console.WriteLine("OnUnload: {0} saved", DitributionCommands.Store.Count);
    }
  }
}
