// Stand-in for Dynastream's AutoANT script engine, written from AutoANT_Control's calls.
// It does not interpret the script language: on a thread of its own it reports each non-empty
// line of the script file through progressReport, and keeps the states AutoANT_Control shows.
// Not the real engine.
using System;
using System.IO;
using System.Threading;
using ANT_Managed_Library;

namespace ANT.AutoANT
{
    public enum ScriptState { NotStarted, ExecutingScript, PausedScript, ErrorFinishedExecuting, FinishedScript }

    public class ScriptTask
    {
        public readonly ANT_Device runningDevice;
        public readonly string scriptFile;

        public event Action<ScriptTask, ScriptState, ScriptState> stateChanged;
        public event Action<ScriptTask, string> progressReport;

        private ScriptState state = ScriptState.NotStarted;
        private string lastErrorReport = "";
        private int run = 0;            // each start counts up: a thread whose run has ended stops

        public ScriptTask(ANT_Device device, string scriptPath)
        {
            this.runningDevice = device;
            this.scriptFile = scriptPath;
        }

        public ScriptState getState() { return state; }
        public string getLastErrorReport() { return lastErrorReport; }

        public void StartResume()
        {
            lock (this)
            {
                if (state == ScriptState.ExecutingScript) return;
                if (state != ScriptState.PausedScript)
                {
                    int thisRun = ++run;
                    Thread runner = new Thread(() => execute(thisRun));
                    runner.IsBackground = true;
                    runner.Start();
                }
                changeState(ScriptState.ExecutingScript);
                Monitor.PulseAll(this);
            }
        }

        public void PauseBreak()
        {
            lock (this)
            {
                if (state == ScriptState.ExecutingScript) changeState(ScriptState.PausedScript);
            }
        }

        public void Close()
        {
            lock (this)
            {
                run++;
                changeState(ScriptState.NotStarted);
                Monitor.PulseAll(this);
            }
        }

        private void changeState(ScriptState newState)
        {
            ScriptState oldState = state;
            state = newState;
            if (oldState != newState && stateChanged != null) stateChanged(this, oldState, newState);
        }

        private void execute(int thisRun)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(scriptFile);
            }
            catch (Exception ex)
            {
                lock (this)
                {
                    lastErrorReport = ex.Message;
                    if (run == thisRun) changeState(ScriptState.ErrorFinishedExecuting);
                }
                return;
            }

            foreach (string line in lines)
            {
                lock (this)
                {
                    while (run == thisRun && state == ScriptState.PausedScript) Monitor.Wait(this);
                    if (run != thisRun) return;
                }
                if (line.Trim().Length > 0 && progressReport != null) progressReport(this, line.Trim());
            }

            lock (this)
            {
                if (run == thisRun) changeState(ScriptState.FinishedScript);
            }
        }
    }
}
