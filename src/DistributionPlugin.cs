/*
 * Saves distribution events raised by several logic objects, either at once or through a timed
 * in-memory queue. Load reads a config flag; when set, it creates the queue and a repeating
 * five-second timer, and incoming events are enqueued under a lock instead of saved inline. The
 * timer handler drains the queue while impersonating the Windows identity captured when the first
 * event was queued. Unload stops the timer and runs one final drain.
 */
using System.Threading;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Server.Data;
using SelraNia.Server.Logic;
namespace SelraNia.Plugins.Distribution {
  public class DistributionPlugin : IABServerPlugIn {
    #region IABServerPlugIn Members

    private const double TIMER_INTERVAL = 5000.0;
    private System.Collections.Queue queue;
    private System.Timers.Timer timer;
    private System.Security.Principal.IPrincipal principal;

    private const int RETRY_COUNT = 4;

    public void OnLoad() {
      Load();
    }

    public void OnUnload() {
      Unload();
    }

    #endregion

    protected virtual void Load() {
      // A non-null queue marks buffered mode, which every later method checks; null means each
      // event is saved on the raising thread.
      if (ConfigReader.GetValue("DistributionInMemoryQueue", false)) {
        this.queue = new System.Collections.Queue();
        this.timer = new System.Timers.Timer(TIMER_INTERVAL);
        this.timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
        this.timer.AutoReset = true;
        this.timer.Enabled = true;
        this.timer.Start();
      }
      // subscribe to distribution events.
      RegisterForEntityEvents(GlobalSettings.Logic.StandAloneLogic);
      RegisterForEntityEvents(GlobalSettings.Logic.DocLogic);
      RegisterForEntityEvents(GlobalSettings.Logic.TaskLogic);
      RegisterForEntityEvents(GlobalSettings.Logic.MeetingLogic);
      RegisterForEntityEvents(GlobalSettings.Logic.DecisionLogic);
      RegisterForEntityEvents(GlobalSettings.Logic.TemplateLogic);
    }


    protected virtual void Unload() {
      if (this.queue != null) {
        this.timer.Stop();
        // Flushes whatever is still queued; passing null is harmless because the handler never
        // reads its args.
        timer_Elapsed(this, null);
      }
    }

    private void RegisterForEntityEvents(StandAloneLogic logic) {
      logic.OnDistribution += new DistributionEventHandler(logic_OnDistribution);
    }

    protected virtual void SaveEvent(DistributionEventArgs args) {
      bool saved = false;
      // Breaks on the first success; four failures in a row reach the Fatal entry below.
      for (int i = 0; i < RETRY_COUNT; i++) {
        try {
          DitributionCommands.AddDistribution(args);
          saved = true;
        } catch (System.Exception exp) {
    Log.GetLog().Error(string.Format("Disribution plugin failed saving event in attempt #{0}.", i + 1), exp);
          continue;
        }
        break;
      }
      if(!saved) {
        Log.GetLog().Fatal(string.Format("Distibution plugin failed saving event after {0} attempts.", RETRY_COUNT));
      }
    }

    private void logic_OnDistribution(object sender, DistributionEventArgs e) {
      if (this.queue == null) {
        SaveEvent(e);
      } else {
        if (this.principal == null) {
          // The timer thread does not carry the caller's principal, so the first one seen is kept
          // for impersonation.
          this.principal = System.Threading.Thread.CurrentPrincipal;
        }
        lock (this.queue) {
          this.queue.Enqueue(e);
        }
      }
    }

    private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
      System.Security.Principal.WindowsImpersonationContext context = null;
      try {
        if (this.principal != null) {
          // A non-Windows identity makes this cast throw, so the catch below logs it and nothing
          // is drained.
          System.Security.Principal.WindowsIdentity identity = (System.Security.Principal.WindowsIdentity)this.principal.Identity;
          context = identity.Impersonate();
        }
        lock (this.queue) {
          // New events block while the whole batch, retries included, is saved.
          while (this.queue.Count > 0) {
            SaveEvent((DistributionEventArgs)this.queue.Dequeue());
          }
        }
      } catch (System.Exception exp) {
    Log.GetLog().Error("Unexpected exception caught in distribution plugin in-memory queue's thread.", exp);
      } finally {
        if (context != null) {
          context.Undo();
        }
      }
    }

  }
}
