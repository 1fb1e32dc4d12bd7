// Stand-in for the server that loads the plug-in: only what the plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using SelraNia.Server.Logic;
namespace SelraNia.Common.Config {
  public static class ConfigReader {
    public static bool GetValue(string name, bool defaultValue) {
      string value = Environment.GetEnvironmentVariable(name);
      return value == null ? defaultValue : bool.Parse(value);
    }
  }
}
namespace SelraNia.Common.Logging {
  public class Log {
    private static readonly Log log = new Log();

    public static Log GetLog() {
      return log;
    }

    public void Error(string message, Exception exp) {
      Console.Error.WriteLine("ERROR {0} {1}", message, exp.Message);
    }

    public void Fatal(string message) {
      Console.Error.WriteLine("FATAL {0}", message);
    }
  }
}
namespace SelraNia.Server.Data {
  public static class DitributionCommands {
    public static IList<DistributionEventArgs> Store = new List<DistributionEventArgs>();

    public static void AddDistribution(DistributionEventArgs args) {
      Store.Add(args);
    }
  }
}
namespace SelraNia.Server.Logic {
  public interface IABServerPlugIn {
    void OnLoad();
    void OnUnload();
  }

  public class DistributionEventArgs : EventArgs {
  }

  public delegate void DistributionEventHandler(object sender, DistributionEventArgs e);

  public class StandAloneLogic {
    public event DistributionEventHandler OnDistribution;

    public void RaiseDistribution(DistributionEventArgs e) {
      if (this.OnDistribution != null) {
        this.OnDistribution(this, e);
      }
    }
  }

  public static class GlobalSettings {
    public static class Logic {
      public static StandAloneLogic StandAloneLogic = new StandAloneLogic();
      public static StandAloneLogic DocLogic = new StandAloneLogic();
      public static StandAloneLogic TaskLogic = new StandAloneLogic();
      public static StandAloneLogic MeetingLogic = new StandAloneLogic();
      public static StandAloneLogic DecisionLogic = new StandAloneLogic();
      public static StandAloneLogic TemplateLogic = new StandAloneLogic();
    }
  }
}
