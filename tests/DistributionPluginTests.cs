/*
 * xUnit tests of the distribution plug-in, run against the stub server. Load resets the shared
 * static state and loads the plug-in with or without the in-memory queue. Each test raises events
 * and checks DitributionCommands.Store or the captured error log. Without the queue, the tests
 * expect saves to happen at once and a failed save to be retried. With the queue, they expect
 * saves to happen later, either on a timer or on unload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using SelraNia.Server.Data;
using SelraNia.Server.Logic;
using Xunit;
namespace SelraNia.Plugins.Distribution.Tests {
  public class DistributionPluginTests {
    private readonly StringWriter errors = new StringWriter();
    private readonly DistributionPlugin plugin = new DistributionPlugin();
    private readonly List<DistributionEventArgs> raised = new List<DistributionEventArgs>();

    private void Load(string queue) {
      // Null removes the variable, so the stub reader returns the plug-in's own default.
      Environment.SetEnvironmentVariable("DistributionInMemoryQueue", queue);
      DitributionCommands.Store = new List<DistributionEventArgs>();
      // The fields are static, so fresh instances drop any handlers that loads in earlier tests
      // left on them.
      foreach (FieldInfo field in typeof(GlobalSettings.Logic).GetFields()) {
        field.SetValue(null, new StandAloneLogic());
      }
      Thread.CurrentPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
      Console.SetError(this.errors);
      this.plugin.OnLoad();
    }

    private void Raise(StandAloneLogic logic) {
      this.raised.Add(new DistributionEventArgs());
      logic.RaiseDistribution(this.raised[this.raised.Count - 1]);
    }

    [Fact]
    public void LoadSubscribesToAllSixComponents() {
      Load(null);
      foreach (FieldInfo field in typeof(GlobalSettings.Logic).GetFields()) {
        Raise((StandAloneLogic)field.GetValue(null));
      }
      Assert.Equal(this.raised, DitributionCommands.Store);
    }

    [Fact]
    public void FailedSaveIsTriedFourTimesThenFatal() {
      Load(null);
      // A read-only list throws NotSupportedException on Add, so every save fails. The test
      // expects four logged attempts, one fatal line and nothing stored.
      DitributionCommands.Store = new List<DistributionEventArgs>().AsReadOnly();
      Raise(GlobalSettings.Logic.DocLogic);
      string log = this.errors.ToString();
      Assert.Equal(4, Regex.Matches(log, "ERROR .* attempt #").Count);
      Assert.Single(Regex.Matches(log, "FATAL .* 4 attempts"));
      Assert.Empty(DitributionCommands.Store);
    }

    [Fact]
    public void QueuedEventsAreSavedByTheTimer() {
      Load("true");
      Raise(GlobalSettings.Logic.TaskLogic);
      Assert.Empty(DitributionCommands.Store);
      // Polls for up to 30 seconds (300 × 100 ms) and stops as soon as the timer has saved
      // something.
      for (int i = 0; i < 300 && DitributionCommands.Store.Count == 0; i++) {
        Thread.Sleep(100);
      }
      Assert.Equal(this.raised, DitributionCommands.Store);
      this.plugin.OnUnload();
    }

    [Fact]
    public void UnloadDrainsTheQueue() {
      Load("true");
      Raise(GlobalSettings.Logic.MeetingLogic);
      this.plugin.OnUnload();
      Assert.Equal(this.raised, DitributionCommands.Store);
    }

    [Fact]
    public void NonWindowsPrincipalIsLoggedAndItsEventsStayQueued() {
      Load("true");
      // The principal is swapped after loading, so the event is raised under a GenericPrincipal.
      // The test expects the queue thread to log an error and store nothing.
      Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("user"), null);
      Raise(GlobalSettings.Logic.DecisionLogic);
      this.plugin.OnUnload();
      Assert.Contains("ERROR Unexpected exception caught in distribution plugin in-memory queue's thread.", this.errors.ToString());
      Assert.Empty(DitributionCommands.Store);
    }
  }
}
